using System;

using Minenex.Tools;
using Minenex.Tools.Extensions;

namespace Minenex.Tools
{
    /// <summary>
    /// Logs the current platform; nothing here rejects one platform for another.
    /// </summary>
    public static class RequirePlatform
    {
        /// <summary>
        /// Tries to determine if the current platform is supported or not. See <see cref="Check(string)"/>.
        /// </summary>
        public static bool TryCheck( string sRequiredVersion = null )
        {
            // Check only logs, so this returns true unless a PlatformNotSupportedException reaches
            // it from the calls inside Check; any other exception is not caught and propagates.
            try
            {
                Check( sRequiredVersion );
                return true;
            }
            catch ( System.PlatformNotSupportedException )
            {
                return false;
            }
        }

        /// <summary>
        /// Logs the current operating system type and, if specified, the expected platform name.
        /// </summary>
        public static void Check( string sRequiredVersion = null )
        {
            // The required name is only logged and never compared with the current platform.
            if ( string.IsNullOrEmpty( sRequiredVersion ) )
                DebugLog.Debug( "[RequirePlatform] Current platform: {0}.", Platform.GetOperatingSystemType() );
            else
                DebugLog.Debug(
                    "[RequirePlatform] Current platform: {0}, expected platform name: \"{1}\".",
                    Platform.GetOperatingSystemType(), sRequiredVersion );
        }
    }
}
