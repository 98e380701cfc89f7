/*
 * Detects the host's hardware and process architecture, its operating system family and name, and
 * the Windows release, and turns those enums into display strings. Each result is computed on
 * first request and kept in a static field, so later calls return the first answer.
 * GetOperatingSystemType and GetOperatingSystemName call each other. The type is stored in a
 * coarse form, taken from the runtime platform number, before the name is asked for, so the nested
 * type call returns from the cache instead of recursing. The name, which comes from the Windows
 * version table, a fixed string or /bin/uname, then refines the type.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Minenex.Tools
{
    public static class Platform
    {
        #region --- Methods --------------------------------------------

        /// <summary>
        /// Gets the hardware architecture of the environment.
        /// </summary>
        public static PlatformArchitecture GetHardwareArchitecture()
        {
            // A cached value is returned as is; the checks below run once per process.
            if ( m_eHardwareArchitecture.HasValue == true )
                return m_eHardwareArchitecture.Value;
            
            // Only the operating system's bitness is consulted, so the result is x64 or x86 and
            // never Undefined.
            if ( Environment.Is64BitOperatingSystem == true )
                m_eHardwareArchitecture = PlatformArchitecture.x64;
            else
                m_eHardwareArchitecture = PlatformArchitecture.x86;
            
            return m_eHardwareArchitecture.Value;
        }
        
        /// <summary>
        /// Gets the software architecture of the current process.
        /// </summary>
        public static PlatformArchitecture GetSoftwareArchitecture()
        {
            if ( m_eSoftwareArchitecture.HasValue == true )
                return m_eSoftwareArchitecture.Value;
            
            // The runtime flag is tried first; pointer size is the fallback, where 4 bytes means a
            // 32-bit process.
            if ( Environment.Is64BitProcess == true )
                m_eSoftwareArchitecture = PlatformArchitecture.x64;
            else if ( IntPtr.Size == 4 )
                m_eSoftwareArchitecture = PlatformArchitecture.x86;
            else if ( IntPtr.Size == 8 )
                m_eSoftwareArchitecture = PlatformArchitecture.x64;
            else
                m_eSoftwareArchitecture = PlatformArchitecture.Undefined;
            
            return m_eSoftwareArchitecture.Value;
        }
        
        /// <summary>
        /// Maps to the platform numbers:
        /// 
        /// Windows 95       1 (win32)
        /// Windows 98       1 (win32)
        /// Windows Me       1 (win32)
        /// Windows NT 3.51  2 (winnt)
        /// Windows NT 4.0   2 (winnt)
        /// Windows 2000     2 (winnt)
        /// Windows XP       2 (winnt)
        /// Windows CE       3 (wince)
        /// Unix / Linux     4 (unix)
        /// Mac OS X         6 (mac)
        /// </summary>
        public static int GetPlatformVersion()
        {
            // The PlatformID enum is cast to its integer value, which is what the switch in
            // GetOperatingSystemType matches on.
            return (int)Environment.OSVersion.Platform;
        }
        
        /// <summary>
        /// Returns the operating system type. It is derived from the platform number and
        /// refined by the operating system name.
        /// 
        /// The following values are supported (not tested on real hardware..):
        /// 
        /// OperatingSystemType.Linux
        /// OperatingSystemType.TLabOS
        /// OperatingSystemType.BSD
        /// OperatingSystemType.Cygwin
        /// OperatingSystemType.MacOSX
        /// OperatingSystemType.Solaris
        /// </summary>
        public static OperatingSystemType GetOperatingSystemType()
        {
            if ( m_eOperatingSystemType.HasValue == true )
                return m_eOperatingSystemType.Value;
            
            // Sets the coarse family first; it must be cached before GetOperatingSystemName is
            // called below.
            switch ( GetPlatformVersion() )
            {
                // Values 0 through 3 all count as the Windows family.
                case 0:
                case 1:
                case 2:
                case 3:
                    m_eOperatingSystemType = OperatingSystemType.Windows;
                    break;
                case 4:
                    m_eOperatingSystemType = OperatingSystemType.Unix;
                    break;
                case 6:
                    m_eOperatingSystemType = OperatingSystemType.MacOSX;
                    break;
                // 128 is treated the same as 4.
                case 128:
                    m_eOperatingSystemType = OperatingSystemType.Unix;
                    break;
                // Any other number, such as 5, gives Undefined; the name then becomes "Undefined",
                // which matches none of the refinements below.
                default:
                    m_eOperatingSystemType = OperatingSystemType.Undefined;
                    break;
            }
            
            // The nested call finds the coarse type already cached and uses it to pick how the
            // name is found.
            string sOSName = GetOperatingSystemName();
            if ( string.IsNullOrEmpty( sOSName ) == true )
                return m_eOperatingSystemType.Value;
            
            // Matching is case-sensitive except for the Cygwin test, and the first match wins. For
            // example, "FreeBSD" gives BSD and "CYGWIN_NT-10.0" lowercases to a Cygwin match. A
            // name that matches nothing, such as "Windows 7", keeps the coarse type.
            if ( sOSName.Contains( "Linux") == true )
                m_eOperatingSystemType = OperatingSystemType.Linux;
            else if ( sOSName.Contains( "TLabOS" ) == true )
                m_eOperatingSystemType = OperatingSystemType.TLabOS;
            else if ( sOSName.Contains( "BSD" ) == true || sOSName.Contains( "DragonFly"  ) == true )
                m_eOperatingSystemType = OperatingSystemType.BSD;
            else if ( sOSName.ToLower( ).Contains( "cygwin" ) == true )
                m_eOperatingSystemType = OperatingSystemType.Cygwin;
            else if ( sOSName.Contains( "Darwin" ) == true )
                m_eOperatingSystemType = OperatingSystemType.MacOSX;
            else if ( sOSName.Contains( "SunOS" ) == true )
                m_eOperatingSystemType = OperatingSystemType.Solaris;
            
            return m_eOperatingSystemType.Value;
        }
        
        /// <summary>
        /// Figure out the actual OS name.
        /// </summary>
        public static string GetOperatingSystemName()
        {
            // A null or empty name counts as not yet computed.
            if ( string.IsNullOrEmpty(m_sOperatingSystemName) == false )
                return m_sOperatingSystemName;
            
            // When the name is requested before the type, this call computes the type, and that
            // nested computation stores the name. For non-Windows families eOS then holds the
            // refined type, such as Linux, so no branch below overwrites the stored name.
            OperatingSystemType eOS = GetOperatingSystemType();
            if ( eOS == OperatingSystemType.Windows )
                m_sOperatingSystemName = GetWindowsName( );
            else if ( eOS == OperatingSystemType.MacOSX )
                m_sOperatingSystemName = "Mac OS X";
            else if ( eOS == OperatingSystemType.Undefined )
                m_sOperatingSystemName = "Undefined";
            else
            {
                // uname runs only when the coarse type is Unix and the binary exists. The -s flag
                // prints the kernel name, which is trimmed, so "Linux\n" becomes "Linux".
                if ( eOS == OperatingSystemType.Unix && File.Exists( "/bin/uname" ) == true )
                {
                    using ( Process pUname = Process.Start( new ProcessStartInfo( "/bin/uname", "-s" ) { RedirectStandardOutput = true } ) )
                        m_sOperatingSystemName = pUname.StandardOutput.ReadToEnd().Trim();
                    // A Linux system whose /etc/build starts with "TLabOS" is renamed; if the file
                    // can't be read the error is swallowed and the name stays "Linux".
                    if ( m_sOperatingSystemName == "Linux" && File.Exists(@"/etc/build") == true )
                    {
                        try
                        {
                            string s = File.ReadAllText(@"/etc/build");
                            if ( s.StartsWith("TLabOS") == true )
                                m_sOperatingSystemName = "TLabOS";
                        }
                        catch ( Exception )
                        {
                        }
                    }
                }
            }
            // Fallback when no step produced a name, such as "Unix/Unknown" when /bin/uname is
            // absent or prints nothing.
            if ( string.IsNullOrEmpty( m_sOperatingSystemName ) )
                m_sOperatingSystemName = string.Format( "{0}/Unknown", eOS.ToString() );
            
            return m_sOperatingSystemName;
        }
        
        /// <summary>
        /// Compares against the refined type, so it is true only when the OS name did not
        /// reclassify the system.
        /// </summary>
        public static bool IsWindows
        {
            get { return GetOperatingSystemType() == OperatingSystemType.Windows; }
        }
        
        
        /// <summary>
        /// Returns the Windows version based on the environment's version.
        /// </summary>
        public static WindowsVersion GetWindowsVersion()
        {
            // Derives the release from the platform ID plus version numbers without caching; each
            // call re-reads Environment.OSVersion.
            switch ( Environment.OSVersion.Platform )
            {
                case PlatformID.Win32Windows :
                    // The Windows 9x family is told apart by minor version: 0, 10 and 90.
                    switch ( Environment.OSVersion.Version.Minor )
                    {
                        case 0 : return WindowsVersion.Windows95;
                        case 10 :
                            if ( Environment.OSVersion.Version.Revision.ToString() == "2222A" )
                                return WindowsVersion.Windows98SecondEdition;
                            return WindowsVersion.Windows98;
                        case 90: return WindowsVersion.WindowsME;
                        default : return WindowsVersion.UndefinedWin32;
                    }
                
                case PlatformID.Win32NT :
                    // The NT family is told apart by major and then minor version. For example,
                    // 6.1 gives Windows7, 5.2 gives the XP 64-bit edition, and 6 with minor 3 or
                    // above gives Windows 8.1.
                    switch ( Environment.OSVersion.Version.Major )
                    {
                        case 3: return WindowsVersion.WindowsNT351;
                        case 4: return WindowsVersion.WindowsNT40;
                        case 5:
                            if ( Environment.OSVersion.Version.Minor == 0 )
                                return WindowsVersion.Windows2000;
                            if ( Environment.OSVersion.Version.Minor == 1 )
                                return WindowsVersion.WindowsXP;
                            return WindowsVersion.WindowsXP64BitEdition;
                        
                        case 6:
                            if ( Environment.OSVersion.Version.Minor == 0 )
                                return WindowsVersion.WindowsVista;
                            if ( Environment.OSVersion.Version.Minor == 1 )
                                return WindowsVersion.Windows7;
                            if ( Environment.OSVersion.Version.Minor == 2 )
                                return WindowsVersion.Windows8;
                            return WindowsVersion.Windows81;
                        case 10: return WindowsVersion.Windows10;
                        default: return WindowsVersion.UndefinedWinNT;
                    }
                    
                case PlatformID.WinCE: return WindowsVersion.WindowsCE;
                
                // Non-Windows platforms give UndefinedOS, which GetWindowsName renders as "Windows
                // ?".
                default: return WindowsVersion.UndefinedOS;
            }
        }
        /// <summary>
        /// Figures out the windows version and returns a string corrensponding to the windows version, e.g "Windows XP (64-bit)" or "Windows Vista".
        /// </summary>
        public static string GetWindowsName( )
        {
            WindowsVersion eWindowsVersion = GetWindowsVersion();
            // For example, WindowsVersion.UndefinedWinNT produces "Windows WinNT".
            return string.Format("Windows {0}", eWindowsVersion.GetPresentationText() );
        }
        
        /// <summary>
        /// Extension method; Undefined and any value not listed fall through to "Undefined".
        /// </summary>
        public static string GetPresentationText( this OperatingSystemType eEnum )
        {
            switch ( eEnum )
            {
                case OperatingSystemType.Windows: return "Windows";
                case OperatingSystemType.Linux: return "Linux";
                case OperatingSystemType.Unix: return "Unix";
                case OperatingSystemType.MacOSX: return "Mac OS X";
                case OperatingSystemType.BSD: return "BSD";
                case OperatingSystemType.Cygwin: return "Cygwin";
                case OperatingSystemType.Solaris: return "Solaris";
                case OperatingSystemType.TLabOS: return "TLabOS";

                case OperatingSystemType.Undefined: break;
            }
            return "Undefined";
        }
        
        /// <summary>
        /// Extension method; anything other than x86 or x64 renders as "Undefined".
        /// </summary>
        public static string GetPresentationText( this PlatformArchitecture eEnum )
        {
            switch ( eEnum )
            {
                case PlatformArchitecture.x86: return "x86";
                case PlatformArchitecture.x64: return "x64";

                case PlatformArchitecture.Undefined : break;                
            }
            return "Undefined";
        }
        
        /// <summary>
        /// UndefinedOS and any value not listed render as "?".
        /// </summary>
        public static string GetPresentationText( this WindowsVersion eEnum )
        {
            switch ( eEnum )
            {
                case WindowsVersion.Windows95: return "95";
                case WindowsVersion.Windows98: return "98";
                case WindowsVersion.Windows98SecondEdition: return "98 (2nd edition)";
                case WindowsVersion.WindowsCE: return "CE";
                case WindowsVersion.WindowsME: return "ME";
                case WindowsVersion.WindowsNT351: return "NT 3.5.1";
                case WindowsVersion.WindowsNT40: return "NT 4.0";
                case WindowsVersion.Windows2000: return "2000";
                case WindowsVersion.WindowsXP: return "XP";
                case WindowsVersion.WindowsXP64BitEdition: return "XP (64-bit)";
                case WindowsVersion.WindowsVista: return "Vista";
                case WindowsVersion.Windows7: return "7";
                case WindowsVersion.Windows8: return "8";
                case WindowsVersion.Windows81: return "8.1";
                case WindowsVersion.Windows10: return "10";
                case WindowsVersion.UndefinedWin32: return "Win32";
                case WindowsVersion.UndefinedWinNT: return "WinNT";

                case WindowsVersion.UndefinedOS: break;
            }
            return "?";
        }

        private static string FMT(string sMessage)
        {
            return string.Format( "[Platform] {0}", sMessage );
        }

        #endregion

        #region --- Variables --------------------------------------------

        /// <summary>
        /// Null means not yet computed; nothing resets these fields, so each value lasts for the
        /// life of the process.
        /// </summary>
        private static PlatformArchitecture? m_eHardwareArchitecture = null;
        private static PlatformArchitecture? m_eSoftwareArchitecture = null;
        /// <summary>
        /// Holds the coarse family while GetOperatingSystemType runs and the refined type
        /// afterwards.
        /// </summary>
        private static OperatingSystemType? m_eOperatingSystemType = null;
        private static string m_sOperatingSystemName = null;

        #endregion
    }
}
