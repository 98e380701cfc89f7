/*
 * Shared enumerations and constants. The ones marked [Flags] give each member its own bit so that
 * values combine with |. For example, TDebugLogOutput.Console | TDebugLogOutput.File is 9. The
 * others are plain named values.
 */
using System;

namespace Minenex.Tools
{
	[Flags]
	public enum TDebugLogOutput
	{
		None = 0,   //< no logging
        Console = 1,   //< logging to console
        Network = 2,   //< logging to network
        Callback = 4,   //< callbacks for each new log
        File = 8,   //< logging to file
    }

	[Flags]
	public enum TDebugLevel
	{
		None = 0,
		Error = 1<<0,
		Warning = 1<<1,
		Info = 1<<2,
		Debug = 1<<3,
        /// <summary>
        /// 0xFF sets the four defined level bits plus four more.
        /// </summary>
        All = 0xFF
    }

    public enum PlatformArchitecture
    {
        Undefined = 0,
        x86 = 1,
        x64 = 2,
    }

    public enum WindowsVersion
    {
        Windows95,
        Windows98,
        Windows98SecondEdition,
        WindowsCE,
        WindowsME,
        WindowsNT351,
        WindowsNT40,
        Windows2000,
        WindowsXP,
        WindowsXP64BitEdition,
        WindowsVista,
        Windows7,
        Windows8,
        Windows81,
        Windows10,
        UndefinedWin32,
        UndefinedWinNT,
        UndefinedOS,
    }

    public enum FileSystemDirectory
    {
        Temp,
        Run,
        Lock
    }

    [Flags]
    public enum TPasswordContent
    {
        None = 0,
        UppercaseLetters = 1,
        LowercaseLetters = 2,
        Numbers = 4,
        Symbols = 8,
        /// <summary>
        /// 0xFFFF sets the four defined content bits plus twelve more, so it is not equal to their
        /// plain union, 15.
        /// </summary>
        All = 0xFFFF,
    }

    public enum TPasswordStrength
    {
        Invalid = 0,
        Weak = 1,
        Medium = 2,
        Strong = 3,
    }

    public static class ForkExecExitCode
    {
        public const int Success = 0;
        /// <summary>
        /// All three failure codes are negative, so none of them equals Success.
        /// </summary>
        public const int Disabled = -1024;
        public const int ForkFailed = -1025;
        public const int WaitFailed = -1026;
    }

    public enum OperatingSystemType
    {
        Undefined = 0,
        Windows = 1,
        Linux = 2,
        Unix = 3,
        MacOSX = 4,
        BSD = 5,
        Cygwin = 6,
        Solaris = 7,
        TLabOS = 8,
    }

    public enum TOutputStream
    {
        StdOut,
        StdErr,
    }

    public enum VersionType
    {
        Alpha = 0,
        Beta = 1,
        ReleaseCandidate = 2,
        Final = 3,
        /// <summary>
        /// 255 rather than 4, so Development sorts after Final when values are compared
        /// numerically.
        /// </summary>
        Development = 255,
    }
} //namespace Tools
