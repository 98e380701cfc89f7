/*
 * Checks how version strings are parsed, formatted and ordered, and how the CRC helpers compare
 * with standard check values. Parsing takes an optional leading "v", surrounding spaces, and stage
 * words or letter suffixes with an optional generation number. Ordering compares the version
 * number first and the stage second. Text without a version number counts as a development version
 * above every release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Minenex.Tools;
using Minenex.Tools.Algorithms;
using Minenex.Tools.Extensions;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class VersionChecksumTests
	{
		[Fact]
		public void SoftwareVersion_ParsesStagesAndOrdersThem()
		{
			// Surrounding spaces are trimmed before parsing.
			SoftwareVersion pFinal = SoftwareVersion.Parse(" 1.2.3 ");
			SoftwareVersion pRc = SoftwareVersion.Parse("1.2.3 rc2");
			SoftwareVersion pBeta = SoftwareVersion.Parse("v1.2.3 beta 1");
			// A bare "a" suffix is alpha with no generation, shown as "Alpha X" below.
			SoftwareVersion pAlpha = SoftwareVersion.Parse("1.2.3a");
			SoftwareVersion pNext = SoftwareVersion.Parse("1.2.4 alpha 1");

			Assert.Equal((VersionType.Final, new Version(1, 2, 3)), (pFinal.Type, pFinal.Version));
			Assert.Equal((VersionType.ReleaseCandidate, 2), (pRc.Type, pRc.Generation));
			Assert.Equal((VersionType.Beta, 1), (pBeta.Type, pBeta.Generation));
			Assert.Equal(VersionType.Alpha, pAlpha.Type);
			Assert.Equal("1.2.3", pFinal.ToString());
			Assert.Equal("1.2.3 Release Candidate 2", pRc.ToString());
			Assert.Equal("1.2.3 Beta 1", pBeta.ToString());
			Assert.Equal("1.2.3 Alpha X", pAlpha.ToString());

			// Stage decides only within one number: an alpha of 1.2.4 still ranks above the final
			// 1.2.3.
			Assert.True(pAlpha < pBeta && pBeta < pRc && pRc < pFinal && pFinal < pNext);
			Assert.True(pNext > pFinal && pFinal >= pRc && pRc <= pFinal && pFinal != pRc);
			Assert.True(pFinal == SoftwareVersion.Parse("1.2.3 final") && pFinal.Equals(new Version(1, 2, 3)));
			// Comparison with System.Version follows its rules: 1.2 has no build part, so it sorts
			// below 1.2.3.
			Assert.True(pFinal == new Version(1, 2, 3) && pFinal > new Version(1, 2) && pFinal < new Version(1, 3));
			// Equality and hashing ignore the revision and build date; a version built with both
			// still matches pFinal in a HashSet.
			Assert.Contains(new SoftwareVersion("1.2.3", "abc", new DateTime(2020, 1, 2)), new HashSet<SoftwareVersion> { pFinal });

			// No version number: a development version above every release, shown as written
			SoftwareVersion pTrunk = SoftwareVersion.Parse("trunk");
			Assert.Equal(VersionType.Development, pTrunk.Type);
			Assert.True(pTrunk > pNext);
			Assert.Equal("trunk (rev.abc)", new SoftwareVersion("trunk", "abc").ToString());
			// A release shows its build date in year-month-day form instead of the revision.
			Assert.Equal("1.2.3 (2020-01-02)", new SoftwareVersion("1.2.3", "abc", new DateTime(2020, 1, 2)).ToString());

			SoftwareVersion pParsed;
			Assert.True(SoftwareVersion.TryParse("2.0", out pParsed) && pParsed.Version == new Version(2, 0));
			Assert.False(SoftwareVersion.TryParse("  ", out pParsed));
			// A failed TryParse leaves the out value null.
			Assert.Null(pParsed);
			Assert.False(SoftwareVersion.TryParse(null, out pParsed));

			Assert.Equal(new Version(4, 5), "release-4.5 candidate".FindVersion());
			// An "x" component becomes int.MaxValue, so "4.5.x" ranks above any 4.5 build.
			Assert.Equal(new Version(4, 5, int.MaxValue), "4.5.x".FindVersion());
			Assert.Null("none".FindVersion());
			Assert.True("v1.2".IsVersionStable());
			Assert.False("1.2b".IsVersionStable());
			// Letters inside a word do not mark a stage
			Assert.Equal(VersionType.Development, SoftwareVersion.Parse("1.2.3 patch 1").Type);
			Version pVersion;
			VersionType eType;
#pragma warning disable CS0618
			Assert.True("1.2.3 patch".TryParseVersion(out pVersion, out eType) && eType == VersionType.Development);
#pragma warning restore CS0618
			// A fourth component is shown as a build number.
			Assert.Equal("1.2.3 build 4", new Version(1, 2, 3, 4).GetVersionString(VersionType.Final));
			Assert.Equal("1.2 Beta 7", new Version(1, 2).GetVersionString(VersionType.Beta, 7));
		}

		[Fact]
		public void Crc_MatchesCheckValues()
		{
			// The ASCII string "123456789" is the usual input for CRC check values.
			byte[] pCheck = Encoding.ASCII.GetBytes("123456789");
			// CRC-8/MAXIM-DOW
			Assert.Equal(0xA1, CRC8.DallasMaxim.Checksum(pCheck));
			// CRC-8 (polynomial 0x07, not reflected, initial value 0)
			Assert.Equal(0xF4, CRC8.CCITT.Checksum(pCheck));
			// The offset/count overload must match the same slice taken with LINQ: bytes "3456".
			Assert.Equal(CRC8.CCITT.Checksum(pCheck.Skip(2).Take(4)), CRC8.CCITT.Checksum(pCheck, 2, 4));
			Assert.Equal(CRC8.DallasMaxim.Checksum(pCheck.Skip(2).Take(4)), CRC8.DallasMaxim.Checksum(pCheck, 2, 4));
			// CRC-16/CCITT-FALSE
			Assert.Equal(0x29B1, CRC16.CCITT.Checksum(pCheck));
			// ChecksumBytes puts the low byte first: 0x29B1 becomes B1, 29.
			Assert.Equal(new byte[] { 0xB1, 0x29 }, CRC16.CCITT.ChecksumBytes(pCheck));
		}
	}
}
