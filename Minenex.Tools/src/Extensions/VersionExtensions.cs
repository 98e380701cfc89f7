#if NET4 || NET45

using System;
using System.Reflection;
using System.Text.RegularExpressions;



namespace Minenex.Tools.Extensions
{
    /// <summary>
    ///     Static class of useful <c>System.Version</c> extension methods.
    /// </summary>
    public static class VersionExtensions
    {


        #region Version & String


        /// <summary>
        ///     Attempts to parse the version string from an arbitrary string.
        /// </summary>
        /// <param name="sText">String to parse.</param>
        /// <param name="pVersion">Output version.</param>
        /// <param name="eType">Output version type.</param>
        /// <returns><c>true</c> if the string contains a valid version string, <c>false</c> otherwise.</returns>
        [Obsolete("Use SoftwareVersion class instead")]
        public static bool TryParseVersion(this string sText, out Version pVersion, out VersionType eType)
        {
            pVersion = sText.FindVersion();

            if (pVersion == null)
            {
                eType = VersionType.Development;

                return false;
            }

            if (sText.IsVersionStable())
            {
                eType = VersionType.Final;

                return true;
            }

            // eg. 1.2.3 alpha
            //     1.2.3 b1

            string sExpr = "^[0-9]+(\\.[0-9]+)+ *([^\\.].*)$";

            Match lMatch = Regex.Match(sText, sExpr);

            if (!lMatch.Success)
            {
                eType = VersionType.Development;

                return false;
            }

            string sType = lMatch.Groups[2].Value;

            if (string.IsNullOrEmpty(sType))
            {
                eType = VersionType.Final;

                return true;
            }

            sType = sType.Trim().ToLower();

            if (sType.Contains("rc")) eType = VersionType.ReleaseCandidate; else
            if (Regex.IsMatch(sType, "(?<![a-z])b(?![a-z])") || sType.Contains("beta")) eType = VersionType.Beta; else
            if (Regex.IsMatch(sType, "(?<![a-z])a(?![a-z])") || sType.Contains("alpha")) eType = VersionType.Alpha; else 

            eType = VersionType.Development; 

            return true;
        }



        /// <summary>
        ///     Gets a pretty-printed string of the version.
        /// </summary>
        /// <param name="pVersion">Version to print.</param>
        /// <param name="eType">Type of version</param>
        /// <param name="iGeneration">Generation number</param>
        /// <returns>Pretty-printed version string.</returns>
        public static string GetVersionString(this Version pVersion, VersionType eType, int iGeneration = 0)
        {
            string sVersion;

            if (pVersion.Major  < 0) sVersion = "?"; else
            if (pVersion.Minor  < 0) sVersion = string.Format("{0}", pVersion.Major); else
            if (pVersion.Build < 0) sVersion = string.Format("{0}.{1}", pVersion.Major, pVersion.Minor); else

            sVersion = string.Format("{0}.{1}.{2}", pVersion.Major, pVersion.Minor, pVersion.Build);

            string sDescr = null;

            switch (eType)
            {
                case VersionType.Final:
                    if (iGeneration > 0) sDescr = string.Format("build {0}", iGeneration); else 
                    if (pVersion.Revision > 0) sDescr = string.Format("build {0}", pVersion.Revision);
                    break;
                
                case VersionType.ReleaseCandidate:
                    if (iGeneration > 0) sDescr = string.Format("Release Candidate {0}", iGeneration); else
                                           sDescr = "Release Candidate";
                    break;

                case VersionType.Beta:
                    if (iGeneration > 0) sDescr = string.Format("Beta {0}", iGeneration); else
                                           sDescr = string.Format("Beta {0}", "X"); 
                    break;

                case VersionType.Alpha:
                    if (iGeneration > 0) sDescr = string.Format("Alpha {0}", iGeneration); else
                                           sDescr = string.Format("Alpha {0}", "X"); 
                    break;

                case VersionType.Development:
                    if (pVersion.Revision > 0) sDescr = string.Format("development, build {0} ({1})", pVersion.Revision, Assembly.GetCallingAssembly().GetLinkerTimestamp().ToISO8601()); else
                                               sDescr = string.Format("development, ({0})", Assembly.GetCallingAssembly().GetLinkerTimestamp().ToISO8601());
                    break;
                default:
                    return sVersion;
            }

            if (string.IsNullOrEmpty(sDescr)) return sVersion;

            return string.Format("{0} {1}", sVersion, sDescr);
        }


        #endregion


        #region Version


        /// <summary>
        ///     Compares partial portions of the version to another version.
        /// </summary>
        /// <param name="pVersion">Version</param>
        /// <param name="iMajor">Major revision</param>
        /// <param name="iMinor">Minor revision</param>
        /// <returns>Result of comparison.</returns>
        public static int CompareTo(this Version pVersion, int iMajor, int iMinor)
        {
            return (pVersion.CompareTo(new Version(iMajor, iMinor)));
        }

        /// <summary>
        ///     Compares partial portions of the version to another version.
        /// </summary>
        /// <param name="pVersion">Version</param>
        /// <param name="iMajor">Major revision</param>
        /// <param name="iMinor">Minor revision</param>
        /// <param name="iBuild">Release or build number</param>
        /// <returns>Result of comparison.</returns>
        public static int CompareTo(this Version pVersion, int iMajor, int iMinor, int iBuild)
        {
            return (pVersion.CompareTo(new Version(iMajor, iMinor, iBuild)));
        }

        /// <summary>
        ///     Compares partial portions of the version to another version.
        /// </summary>
        /// <param name="pVersion">Version</param>
        /// <param name="iMajor">Major revision</param>
        /// <param name="iMinor">Minor revision</param>
        /// <param name="iBuild">Release or build number</param>
        /// <param name="iRevision">Bugfix or hotfix number</param>
        /// <returns>Result of comparison.</returns>
        public static int CompareTo(this Version pVersion, int iMajor, int iMinor, int iBuild, int iRevision)
        {
            return (pVersion.CompareTo(new Version(iMajor, iMinor, iBuild, iRevision)));
        }


        /// <summary>
        ///     Compares partial portions of the version to another version.
        /// </summary>
        /// <param name="pVersion">Version</param>
        /// <param name="sVersion">Version String</param>
        /// <returns>Result of comparison.</returns>
        public static int CompareTo(this Version pVersion, string sVersion)
        {
            return (pVersion.CompareTo(new Version(sVersion)));
        }

        #endregion


        #region String


        /// <summary>
        ///     Finds a pattern that describes a software version (ie. 1.2.34) in the supplied string.
        /// </summary>
        /// <param name="sText">Text</param>
        /// <returns>A Version; <c>null</c> if the string doesn't describe a version.</returns>
        public static Version FindVersion(this string sText)
        {
            if (string.IsNullOrEmpty(sText)) return null;

            string sExpr = "\\d+(\\.\\d+)+"; 
            
            if (!Regex.IsMatch(sText, sExpr)) return null;

            Match lMatch = Regex.Match(sText, sExpr);

            string sVersion = lMatch.Value;

            if (sText.ToLower().StartsWith(sVersion + ".x")) sVersion = string.Format("{0}.{1}", sVersion, int.MaxValue);

            return new Version(sVersion);
        }


        /// <summary>
        ///     Determines if the string is a recognized version tag. 
        /// </summary>
        /// <param name="sText">String to check.</param>
        /// <returns><c>true</c> if the string is a version tag, <c>false</c> otherwise.</returns>
        public static bool IsVersionTag(this string sText)
        {
            if (string.IsNullOrEmpty(sText)) return false;

            string sExpr = "^[vV]?[0-9]+(\\.[0-9]+)+([^\\.].*)?$";

            return Regex.IsMatch(sText, sExpr);
        }

        /// <summary>
        ///     Determines if the string is a recognized version branch. 
        /// </summary>
        /// <param name="sText">String to check.</param>
        /// <returns><c>true</c> if the string is a version branch, <c>false</c> otherwise.</returns>
        public static bool IsVersionBranch(this string sText)
        {
            if (string.IsNullOrEmpty(sText)) return false;

            string sExpr = "^[vV]?[0-9]+(\\.[0-9]+)+([^\\.].*)?$";

            return !Regex.IsMatch(sText, sExpr);
        }



        /// <summary>
        ///     Determines if the string defines a stable version.
        /// </summary>
        /// <param name="sText">Text</param>
        /// <returns><c>true</c> if the version is stable, <c>false</c> otherwise.</returns>
        public static bool IsVersionStable(this string sText)
        {
            if (string.IsNullOrEmpty(sText)) return false;

            string sExpr = "^[vV]?[0-9]+(\\.[0-9]+)+$";

            return Regex.IsMatch(sText, sExpr);
        }

        #endregion
    }
}
#endif
