/*
 * Parses a free-form version string into a numeric Version, a release type, a generation number
 * and the trimmed source. Values are ordered by version, then type, then generation, then build
 * date. Load does the parsing, and both the constructor and Parse depend on it; TryParse wraps
 * Parse and turns any exception into false. All comparison operators between two instances and
 * Equals go through the private Comparison method, while the overloads against a plain Version
 * compare only the numeric part. ToString rebuilds text from the parsed parts and falls back to
 * the source string for development builds.
 */
using System;
using Minenex.Tools.Extensions;
using System.Text.RegularExpressions;

namespace Minenex.Tools
{
public class SoftwareVersion
{
    /// <summary>
    /// The trimmed string last given to Load; ToString prints it for development builds and
    /// whenever no Version is set.
    /// </summary>
    private string m_sSource;
    private VersionType m_eType;
    private Version m_pVersion;
    private int m_iGeneration;
    private string m_sChangeSet;
    private DateTime? m_pBuildDate;

    public SoftwareVersion()
    {
        // A default-constructed instance has a null Version and counts as a development build
        // until Load or the setters change it.
        m_eType = VersionType.Development;
    }

    public SoftwareVersion(string sVersionString, string sChangeSet = null, DateTime? pBuildDate = null) : this()
    {
        // Null and empty both throw here. A whitespace-only string passes this check but makes
        // Load return false, which throws the InvalidProgramException below.
        if (String.IsNullOrEmpty(sVersionString))
            throw new ArgumentNullException("sVersionString");

        if (!Load(sVersionString))
            throw new System.InvalidProgramException(String.Format("Unable to parse software version from string: \"{0}\"", sVersionString));

        // ChangeSet and BuildDate are applied after Load, since Load never touches them.
        if (sChangeSet != null)
            m_sChangeSet = sChangeSet.Trim();
        m_pBuildDate = pBuildDate;
    }


    #region Operators

        public static explicit operator Version(SoftwareVersion pSoftwareVersion)
        {
            return pSoftwareVersion.Version;
        }

        public static bool operator <(SoftwareVersion pSoftwareVersion1, SoftwareVersion pSoftwareVersion2)
        {
            return Comparison(pSoftwareVersion1, pSoftwareVersion2) < 0;
        }

        /// <summary>
        /// Against a plain Version, a missing Version counts as lower than any value across these
        /// overloads: &lt; and &lt;= return true, &gt; and &gt;= return false, == returns false and
        /// != returns true.
        /// </summary>
        public static bool operator <(SoftwareVersion pSoftwareVersion, Version pVersion)
        {
            if (pSoftwareVersion.Version == null)
                return true;

            return pSoftwareVersion.Version < pVersion;
        }

        public static bool operator >(SoftwareVersion pSoftwareVersion1, SoftwareVersion pSoftwareVersion2)
        {
            return Comparison(pSoftwareVersion1, pSoftwareVersion2) > 0;
        }

        public static bool operator >(SoftwareVersion pSoftwareVersion, Version pVersion)
        {
            if (pSoftwareVersion.Version == null)
                return false;

            return pSoftwareVersion.Version > pVersion;
        }

        public static bool operator ==(SoftwareVersion pSoftwareVersion1, SoftwareVersion pSoftwareVersion2)
        {
            return Comparison(pSoftwareVersion1, pSoftwareVersion2) == 0;
        }

        public static bool operator ==(SoftwareVersion pSoftwareVersion, Version pVersion)
        {
            if (pSoftwareVersion.Version == null)
                return false;

            return pSoftwareVersion.Version == pVersion;
        }

        public static bool operator !=(SoftwareVersion pSoftwareVersion1, SoftwareVersion pSoftwareVersion2)
        {
            return Comparison(pSoftwareVersion1, pSoftwareVersion2) != 0;
        }

        public static bool operator !=(SoftwareVersion pSoftwareVersion, Version pVersion)
        {
            if (pSoftwareVersion.Version == null)
                return true;

            return pSoftwareVersion.Version != pVersion;
        }

        public static bool operator <=(SoftwareVersion pSoftwareVersion1, SoftwareVersion pSoftwareVersion2)
        {
            return Comparison(pSoftwareVersion1, pSoftwareVersion2) <= 0;
        }

        public static bool operator <=(SoftwareVersion pSoftwareVersion, Version pVersion)
        {
            if (pSoftwareVersion.Version == null)
                return true;

            return pSoftwareVersion.Version <= pVersion;
        }

        public static bool operator >=(SoftwareVersion pSoftwareVersion1, SoftwareVersion pSoftwareVersion2)
        {
            return Comparison(pSoftwareVersion1, pSoftwareVersion2) >= 0;
        }

        public static bool operator >=(SoftwareVersion pSoftwareVersion, Version pVersion)
        {
            if (pSoftwareVersion.Version == null)
                return false;

            return pSoftwareVersion.Version >= pVersion;
        }

        /// <summary>
        /// A Version argument is matched on the numeric part alone. A SoftwareVersion goes through
        /// Comparison, so ChangeSet never affects equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Version)
                return (Version != null) && Version.Equals(obj as Version);

            if (!(obj is SoftwareVersion))
                return false;

            return this == (SoftwareVersion) obj;
        }
        
        public override int GetHashCode()
        {
            // Hashes only Type and Generation: Equals ignores ChangeSet, a BuildDate missing on one
            // side, and the Version when one side has none.
            return m_eType.GetHashCode() ^ m_iGeneration;
        }

    #endregion



    /// <summary>
    /// Orders null before any instance. It then compares Version only when both sides have one,
    /// then Type by its enum order, then Generation, then BuildDate only when both are set.
    /// Example: two 2.1.0 betas with generations 1 and 3 return a negative value; with equal
    /// generations and a BuildDate on only one side, the result is 0.
    /// </summary>
    private static int Comparison(SoftwareVersion pSoftwareVersion1, SoftwareVersion pSoftwareVersion2)
    {
        if (ReferenceEquals(pSoftwareVersion1, pSoftwareVersion2))
            return 0;

        if (ReferenceEquals(pSoftwareVersion1, null))
            return -1;

        if (ReferenceEquals(pSoftwareVersion2, null))
            return 1;

        int iComparison;

        if (pSoftwareVersion1.Version != null && pSoftwareVersion2.Version != null)
        {
            iComparison = pSoftwareVersion1.Version.CompareTo(pSoftwareVersion2.Version);
            if (iComparison != 0) return iComparison;
        }

        iComparison = pSoftwareVersion1.Type.CompareTo(pSoftwareVersion2.Type);
        if (iComparison != 0) return iComparison;

        iComparison = pSoftwareVersion1.Generation.CompareTo(pSoftwareVersion2.Generation);
        if (iComparison != 0) return iComparison;

        if (pSoftwareVersion1.BuildDate != null && pSoftwareVersion2.BuildDate != null)
        {
            var pBuildDate1 = pSoftwareVersion1.BuildDate.Value;
            iComparison = pBuildDate1.CompareTo(pSoftwareVersion2.BuildDate.Value);
            if (iComparison != 0) return iComparison;
        }

        return 0;
    }
    


    #region Properties
        
        public string Source
        {
            get { return m_sSource; }
        }

        public VersionType Type
        {
            get { return m_eType; }
            set { m_eType = value; }
        }

        public Version Version
        {
            get { return m_pVersion; }
            set { m_pVersion = value; }
        }

        public int Generation
        {
            get { return m_iGeneration; }
            set { m_iGeneration = value; }
        }

        public string ChangeSet
        {
            get { return m_sChangeSet; }
            set { m_sChangeSet = value; }
        }

        public DateTime? BuildDate
        {
            get { return m_pBuildDate; }
            set { m_pBuildDate = value; }
        }

    #endregion



    /// <summary>
    /// Fills Source, Version, Type and Generation and returns false only when the trimmed input is
    /// empty; every other path returns true. ChangeSet and BuildDate keep their earlier values.
    /// </summary>
    public bool Load(string sVersionString)
    {
        // NOTE: sVersionString is a reference type so we create a new string from it.
        //       sVersionString will not "defile" caller's string value
        sVersionString = sVersionString.Trim();

        if (String.IsNullOrEmpty(sVersionString))
            return false;

        // Set source verion string
        m_sSource = sVersionString;
        // Reset so a reused instance does not keep the previous string's number; only the
        // trailing-number step below sets it again.
        m_iGeneration = 0;

        // Get version number, and check if it is malformed
        m_pVersion = sVersionString.FindVersion();
        if (m_pVersion == null)
        {
            // Because Comparison compares Version before Type, a string with no recognizable
            // number sorts after any parsed numeric version below the maximum.
            m_eType = VersionType.Development;
            
            // An unrecognized version is treated as the highest possible version
            m_pVersion = new Version(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue);
            return true;
        }

        // Check if version is stable
        if (sVersionString.IsVersionStable())
        {
            m_eType = VersionType.Final;
            return true;
        }

        // Parse trail of string after the version
        string Pattern = @"^[vV]?[0-9]+(\.[0-9]+)+ *([^\.].*)$";
        // The pattern takes an optional v or V, a dotted number with at least two parts, optional
        // spaces, and then a remainder that must not begin with a dot; for "v1.4 beta2", group 2
        // is "beta2". A string with a leading word before the number does not match and stays
        // Development.
        Match pMatch = Regex.Match(sVersionString, Pattern);
        if (!pMatch.Success)
        {
            m_eType = VersionType.Development;
            return true;
        }

        // Get version ending
        String sEnding = pMatch.Groups[2].Value;
        if (String.IsNullOrEmpty(sEnding))
        {
            // Without an ending it is a final version
            m_eType = VersionType.Final;
            return true;
        }

        // Convert version ending to lowercase for simplification use
        sEnding = sEnding.Trim().ToLower();

        // Check if ending contains release candidate token
        if (sEnding.Contains("rc") ||
            sEnding.Contains("release candidate"))
        {
            // The tokens are tested in this order, so an ending holding several is decided by the
            // first one found: "rc1 beta" is a ReleaseCandidate, and "final" outranks beta or
            // alpha.
            m_eType = VersionType.ReleaseCandidate;
        }
        // Check if ending contains stable token
        else if (sEnding.Contains("final") ||
                 sEnding.Contains("stable"))
        {
            m_eType = VersionType.Final;
        }
        // Check if ending contains beta token
        else if (Regex.IsMatch(sEnding, "(?<![a-z])b(?![a-z])") ||
                 sEnding.Contains("beta"))
        {
            // The lookarounds accept a lone b that touches no other letter, so "b2" or "2 b" is
            // Beta while "web" is not; the same rule for a marks alpha below.
            m_eType = VersionType.Beta;
        }
        // Check if ending contains alpha token
        else if (Regex.IsMatch(sEnding, "(?<![a-z])a(?![a-z])") ||
                 sEnding.Contains("alpha"))
        {
            m_eType = VersionType.Alpha;
        }
        // Then set it as development version
        else
        {
            // An ending with no recognized token, such as "preview", is Development, yet its
            // trailing number is still read below.
            m_eType = VersionType.Development;
        }

        // Get release number
        Pattern = @"^[^0-9]*([0-9]+)$";
        // The ending must be non-digits followed by digits up to its end: "beta 12" gives 12,
        // while "rc1.5" does not match and Generation stays 0.
        pMatch = Regex.Match(sEnding, Pattern);
        if (pMatch.Success)
        {
            string sGenerationString = pMatch.Groups[1].Value;
            // A digit run beyond Int32 range, such as "rc99999999999", fails TryParse and leaves
            // 0.
            if (!Int32.TryParse(sGenerationString, out m_iGeneration))
                m_iGeneration = 0;
        }

        return true;
    }

	/// <summary>
	/// Catches any exception from Parse, including the constructor's errors for empty or
	/// unparseable strings, and reports it as false with a null result.
	/// </summary>
	public static bool TryParse(string sVersionString, out SoftwareVersion pSoftwareVersion)
	{
		try {
            pSoftwareVersion = Parse(sVersionString);
		    return true;
		}
		catch (Exception) {
			pSoftwareVersion = null;
			return false;
		}
	}

	public static SoftwareVersion Parse(string sVersionString)
	{
	    return new SoftwareVersion(sVersionString);
	}

    public override string ToString()
    {
        string sVersion;

        // Development builds, including strings with no recognizable number, print their trimmed
        // source. Other types are rebuilt from Version, Type and Generation by the
        // GetVersionString extension.
        if ((m_eType == VersionType.Development) || (m_pVersion == null))
            sVersion = m_sSource;
        else sVersion = m_pVersion.GetVersionString(m_eType, m_iGeneration);

        if (String.IsNullOrEmpty(sVersion))
            return "<null>";

        // ChangeSet is shown only for Development builds that have one; otherwise only the build
        // date may be appended. Example: a Development build with source "2.0-dev", a BuildDate
        // and ChangeSet "abc" prints "2.0-dev (date, rev.abc)".
        if (String.IsNullOrEmpty(m_sChangeSet) || (m_eType != VersionType.Development))
        {
            if (m_pBuildDate == null)
                return sVersion;

            return String.Format("{0} ({1})", sVersion, m_pBuildDate.Value.ToDateISO8601());
        }
        
        if (m_pBuildDate == null)
            return String.Format("{0} (rev.{1})", sVersion, m_sChangeSet);

        return String.Format("{0} ({1}, rev.{2})", sVersion, m_pBuildDate.Value.ToDateISO8601(), m_sChangeSet);
    }
}

}
