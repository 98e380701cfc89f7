/*
 * Resolves working directories by platform and creates unique temporary files and directories.
 * TempDirectory chooses between a RAM-disk-style location and a plain temp location, and caches
 * each result in its own static field, so the choice is made once per process. RunDirectory and
 * LockDirectory fall back to that temp location on Windows. GetDirectory builds on all three and
 * creates any requested subdirectories. GenerateTempFile and GenerateTempDirectory pick a name
 * that does not exist yet, then create it through the touch helpers.
 */
using System;
using System.IO;

namespace Minenex.Tools
{
    public static class FileSystem
    {
        private const String TEMP_DIRECTORY_FALLBACK = @"/tmp";
        private const String ENV_VAR_KEY_TMPDIR = @"TMPDIR";

        /// <summary>
        /// Cached result of TempDirectory(false); while it is null or empty, the lookup runs again.
        /// </summary>
        private static String m_sTempDirectory = null;
        /// <summary>
        /// Cached result of TempDirectory(true); on Linux it is stored even if creating the
        /// directory failed.
        /// </summary>
        private static String m_sTempRamDisk = null;

        /// <summary>
        /// Each subdirectory is appended and created in turn. For example, Temp with "a" and "b" on
        /// Linux without TMPDIR gives /tmp/a, then /tmp/a/b.
        /// </summary>
        public static string GetDirectory(FileSystemDirectory eType, params string[] pSubDirectories)
        {
            var sPath = String.Empty;
            switch (eType)
            {
                case FileSystemDirectory.Temp:
                {
                    sPath = TempDirectory(true);
                    break;
                }
                case FileSystemDirectory.Run:
                {
                    sPath = RunDirectory();
                    break;
                }
                case FileSystemDirectory.Lock:
                {
                    sPath = LockDirectory();
                    break;
                }
                default:
                    throw new NotImplementedException(String.Format("Unhandled directory type: {0}", eType));
            }

            // Guards the base path before subdirectories are appended to it.
            if (String.IsNullOrEmpty(sPath)) throw new InvalidProgramException(String.Format("No path found of directory type: {0}", eType));

            foreach (var sSubDirectory in pSubDirectories)
            {
                if (String.IsNullOrEmpty(sSubDirectory)) throw new ArgumentNullException("Sub directories are not allowed to be null or empty string");
                // Path.Combine drops the path built so far if sSubDirectory is rooted, so a rooted
                // entry restarts the path.
                sPath = Path.Combine(sPath, sSubDirectory);
                if (!Directory.Exists(sPath)) Directory.CreateDirectory(sPath);
            }
            return sPath;
        }

        /// <summary>
        /// Returns /var/run on non-Windows systems without checking that it exists or is writable.
        /// </summary>
        public static String RunDirectory()
        {
            if (Platform.IsWindows)
                return TempDirectory(true); // malformed on windows - use temp
            else
                return @"/var/run"; // under linux 
        }

        public static String LockDirectory()
        {
            if (Platform.IsWindows)
                return TempDirectory(true); // malformed on windows - use temp
            else
                return @"/var/lock"; // under linux
        }

        /// <summary>
        /// On Windows the RAM disk choice is tried in order: an existing TMPDIR, then the root of
        /// X:, Y: or Z: if it contains a file named ramdisk, then the system temp path. On Linux
        /// the non-RAM-disk choice is always /var/tmp.
        /// </summary>
        public static String TempDirectory(Boolean bRamDisk = true)
        {
            if (bRamDisk) // we need a ramdisk
            {
                // A cached value is returned before any platform check, so later changes to TMPDIR
                // have no effect.
                if (!String.IsNullOrEmpty(m_sTempRamDisk)) return m_sTempRamDisk;
            }
            else // we don't need a ramdisk
            {
                if (!String.IsNullOrEmpty(m_sTempDirectory)) return m_sTempDirectory;
            }

            if (Platform.IsWindows)
            {
                if (bRamDisk) // we need a ramdisk
                {
                    // check for TMPDIR
                    var tmpdir = Environment.GetEnvironmentVariable(ENV_VAR_KEY_TMPDIR);
                    // TMPDIR is used on Windows only if the directory already exists; it is never
                    // created here.
                    if (!String.IsNullOrEmpty(tmpdir) && Directory.Exists(tmpdir))
                    {
                        m_sTempRamDisk = tmpdir;
                        return m_sTempRamDisk;
                    }

                    // check for ramdisk marker file on all drives between X and Z
                    foreach (var sDrive in new[] { "X", "Y", "Z" })
                    {
                        // Builds a drive root such as X:\; only the marker file's presence is
                        // checked, and the drive root itself becomes the result.
                        var sDriveSpec = String.Format(@"{0}:\", sDrive);
                        var sMarker = Path.Combine(sDriveSpec, @"ramdisk");
                        if (File.Exists(sMarker))
                        {
                            m_sTempRamDisk = sDriveSpec;
                            return m_sTempRamDisk;
                        }
                    }

                    // find temp dir on windows
                    m_sTempRamDisk = Path.GetTempPath();
                    // Path.GetTempPath is the final fallback when neither TMPDIR nor a marked
                    // drive is found.
                    return m_sTempRamDisk;
                }
                else
                {
                    // find temp dir on windows
                    m_sTempDirectory = Path.GetTempPath();
                    return m_sTempDirectory;
                }
            }
            else // running under linux
            {
                if (!bRamDisk) // we do not need a ramdisk
                {
                    m_sTempDirectory = @"/var/tmp"; // hard coded on linux
                    return m_sTempDirectory;
                }
                else // we need a ramdisk
                {
                    var pTMPDIR = Environment.GetEnvironmentVariable(ENV_VAR_KEY_TMPDIR);
                    // Trailing slashes are removed, so "/scratch//" becomes "/scratch".
                    if (!String.IsNullOrEmpty(pTMPDIR))
                    {
                        while (pTMPDIR.EndsWith("/")) pTMPDIR = pTMPDIR.Substring(0, pTMPDIR.Length - 1);
                        m_sTempRamDisk = pTMPDIR; // TMPDIR found
                    }
                    else
                    {
                        m_sTempRamDisk = TEMP_DIRECTORY_FALLBACK; // just use /tmp
                    }

                    // A failed creation is only logged; the path is still returned and stays
                    // cached.
                    if (!Directory.Exists(m_sTempRamDisk))
                    {
                        try
                        {
                            Directory.CreateDirectory(m_sTempRamDisk);
                        }
                        catch (Exception ex)
                        {
                            DebugLog.Error(FMT, "Failed to create temp directory {0}: {1}", m_sTempRamDisk, ex.Message);
                        }
                    }

                    return m_sTempRamDisk;
                }
            }
        }

        /// <summary>
        /// Unlike GenerateTempFile, this defaults to no extension and creates a directory.
        /// </summary>
        public static String GenerateTempDirectory(Boolean bRamDisk = true, String sPrefix = null, String sExtension = null)
        {
            var result = GetUniquePath(bRamDisk, sPrefix, sExtension);
            TouchDirectory(result);
            return result;
        }

        public static String GenerateTempFile(Boolean bRamDisk = true, String sPrefix = null, String sExtension = ".tmp")
        {
            var result = GetUniquePath(bRamDisk, sPrefix, sExtension);
            TouchFile(result, false);
            return result;
        }

        /// <summary>
        /// The name is prefix + 8 random characters + extension. For example, prefix "job_" and
        /// extension ".tmp" give something like job_ab12cd34.tmp inside the chosen temp directory.
        /// </summary>
        private static String GetUniquePath(Boolean bRamDisk, String sPrefix, String sExtension)
        {
            var tmpdir = TempDirectory(bRamDisk);
           
            while (true)
            {
                var rnd = Randomize.GetString(8, false);
                if (!String.IsNullOrEmpty(sPrefix)) rnd = String.Format("{0}{1}", sPrefix, rnd);
                if (!String.IsNullOrEmpty(sExtension)) rnd = String.Format("{0}{1}", rnd, sExtension);

                var pathname = Path.Combine(tmpdir, rnd);
                // A name already used by a file or a directory is rejected, and a new random name
                // is drawn.
                if (File.Exists(pathname)) continue;
                if (Directory.Exists(pathname)) continue;

                return pathname;
            }
        }

        /// <summary>
        /// Returns false instead of throwing, for example when the parent directory is missing and
        /// bMakeParents is false.
        /// </summary>
        public static Boolean TryTouchFile(String sFilename, Boolean bMakeParents = false)
        {
            try
            {
                TouchFile(sFilename, bMakeParents);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void TouchFile(String sFilename, Boolean bMakeParents = false)
        {
            if (bMakeParents)
            {
                var sParent = Path.GetDirectoryName(sFilename); 
                var sRoot = Path.GetPathRoot(sParent);
                // For /tmp/a/b.txt the parent /tmp/a is created if needed. For /b.txt the parent
                // equals the root /, so nothing is created.
                if (sParent != sRoot) TouchDirectory(sParent);
            }
            
            if (!File.Exists(sFilename))
            {
                // OpenOrCreate with an immediately disposed handle creates an empty file without
                // truncating anything.
                using (File.Open(sFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                }

                if (!File.Exists(sFilename)) throw new InvalidOperationException(String.Format("Failed to create file: {0}", sFilename));
            }
            // The timestamp is updated whether the file was just created or already existed.
            File.SetLastWriteTimeUtc(sFilename, DateTime.UtcNow);
        }

        public static Boolean TryTouchDirectory(String sPath)
        {
            try
            {
                TouchDirectory(sPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void TouchDirectory(String sPath)
        {
            // CreateDirectory also creates missing intermediate directories.
            if (!Directory.Exists(sPath)) Directory.CreateDirectory(sPath);
            Directory.SetLastWriteTimeUtc(sPath, DateTime.UtcNow);
        }

        /// <summary>
        /// Prefixes log messages; it is passed to DebugLog.Error when creating the temp directory
        /// fails.
        /// </summary>
        private static String FMT(String sMessage)
        {
            return String.Format("FileSystem: {0}", sMessage);
        }
    }
}
