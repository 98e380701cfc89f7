/*
 * Checks the extension methods of the tools library, one fact per area: hex, BCD and bit helpers;
 * string conversion and CSV; collections; dates and time-zone mappings; assembly and exception
 * helpers; SQL text rendering; IP and pointer conversion; value dumping; and sample statistics.
 * Each fact calls the extensions directly on literals and compares the result with xUnit
 * assertions, so the expected strings and numbers also define the output formats. The private
 * flags enum gives the enum helpers a composite member to test against. The facts share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Minenex.Tools;
using Minenex.Tools.Extensions;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class ExtensionTests
	{
		/// <summary>
		/// AB equals A|B, so it is the only member other than None that is not a single bit, and
		/// several enum helpers below are checked against that case.
		/// </summary>
		[Flags]
		private enum TFlags { None = 0, A = 1, B = 2, C = 4, AB = 3 }

		[Fact]
		public void HexBcdAndBits()
		{
			// Scalars get a 0x prefix and two hex digits per byte of their type, so a byte gives
			// two digits and an int gives eight; passing false drops the prefix.
			Assert.Equal("0x0A", ((byte)10).ToHexString());
			Assert.Equal("00FF", ((ushort)255).ToHexString(false));
			Assert.Equal("0x0000002A", 42.ToHexString());
			// With the last flag set, the printable 0x41 is shown as a quoted character while 1
			// and 0xFF stay hex.
			Assert.Equal("0x01 'A' 0xFF", new byte[] { 1, 0x41, 0xFF }.ToHexString(" ", true, true));
			// Parsing accepts the prefix, lower case and spaces; the lone trailing digit c fills
			// the high nibble and becomes 0xC0.
			Assert.Equal(new byte[] { 0x01, 0xAB, 0xC0 }, "0x01 ab c".FromHexString());
			Assert.True("0x1F aa".IsHexString());
			Assert.False("1G".IsHexString());

			// BCD puts each decimal digit in its own nibble, so 42 becomes 0x42; a nibble above 9
			// (0x4A) or a value above 99 is out of range.
			Assert.Equal(0x42, 42.BCDEncode());
			Assert.Equal(42, ((byte)0x42).BCDDecode());
			Assert.Throws<ArgumentOutOfRangeException>(() => ((byte)0x4A).BCDDecode());
			Assert.Throws<ArgumentOutOfRangeException>(() => 100.BCDEncode());
			// Array encoding packs pairs of digit bytes, turning {1,2,3,4} into {0x12,0x34}; with
			// an odd count the last digit has no partner and the call throws.
			Assert.Equal(new byte[] { 0x12, 0x34 }, new byte[] { 1, 2, 3, 4 }.BCDEncode());
			Assert.Throws<InvalidOperationException>(() => new byte[] { 1, 2, 3 }.BCDEncode());
			Assert.Equal("1234", "1234".BCDEncode().BCDDecode());

			// Exactly one bit must be set: 8 is 1000 and passes, 12 is 1100 with two bits, and 0
			// has none.
			Assert.True(((byte)8).HasOneBitSet() && !12.HasOneBitSet() && !0L.HasOneBitSet());
			// The index counts from bit 0, so 8 is bit 3; long and char inputs work up to their
			// top bit.
			Assert.Equal(3, ((byte)8).GetIndexOfBit());
			Assert.Equal(40, (1L << 40).GetIndexOfBit());
			Assert.Equal(2, TFlags.C.GetIndexOfBit());
			// AB has two bits set, so it has no single index.
			Assert.Throws<ArgumentException>(() => TFlags.AB.GetIndexOfBit());
			// 0x200 is 2 to the 9th power; int.MinValue has only the sign bit set, which is index
			// 31.
			Assert.Equal((9, 31), (((char)0x200).GetIndexOfBit(), int.MinValue.GetIndexOfBit()));
		}

		[Fact]
		public void StringsArraysAndCsv()
		{
			// Either separator ends a part, so both '::' and ';' split the string.
			Assert.Equal(new[] { "a", "b", "c" }, "a::b;c".Split("::", ";"));
			Assert.Equal("a\\\\b\\\"", "a\\b\"".DoubleEscape());
			Assert.Equal("a\r\nb\r\nc", "a\nb\rc".ToWindowsNewlines());
			Assert.Equal("a\nb\nc", "a\r\nb\rc".ToUnixNewlines());
			// Slashes become backslashes, and the result keeps no trailing separator.
			Assert.Equal("c:\\dir", "c:/dir//".ToWindowsPath(true));
			// The space becomes an underscore while the directory slash is kept.
			Assert.Equal("dir/a_b.txt", "dir\\a b.txt".ToUnixPath().ToUnixSafeFilename(true));
			// ToType reads '1' as true, reads integers in hex when they carry a 0x prefix, and
			// matches an enum name in any case.
			Assert.Equal((true, (byte)0x1F, 2.5, TFlags.B), ("1".ToType<bool>(), "0x1f".ToType<byte>(), "2.5".ToType<double>(), "b".ToType<TFlags>()));
			// A string that cannot be converted gives the supplied default instead of throwing.
			Assert.Equal(7, "x".ToType(7));
			Assert.Equal(new Version(1, 2), "1.2".ToType<Version>());
			// Commas inside parentheses, quotes or brackets do not split the text, and the quotes
			// stay in the result.
			Assert.Equal(new[] { "f(a, b)", "\"x, y\"", "[1, 2]" }, "f(a, b), \"x, y\", [1, 2]".ParseArguments());
			// A closing parenthesis with no opening one is rejected.
			Assert.Throws<InvalidOperationException>(() => "a)".ParseArguments());
			// With the default argument, a comma decimal separator counts as numeric; with false,
			// '1,5' is not accepted.
			Assert.True("1,5".IsNumeric() && !"1,5".IsNumeric(false));
			// At width 8, 'one two' is 7 characters and adding ' three' would pass 8, so the line
			// breaks before 'three'.
			Assert.Equal("one two" + Environment.NewLine + "three", "one two three".WordWrap(8));
			Assert.Equal("AQI=", new byte[] { 1, 2 }.Base64Encode());
			Assert.Equal(new byte[] { 1, 2 }, "AQI=".Base64Decode());
			TFlags eFlag;
			// Name matching ignores case and finds the composite member AB.
			Assert.True(StringExtensions.EnumTryParse("ab", out eFlag) && eFlag == TFlags.AB);

			int[] pArray = { 1, 2, 3, 4, 5 };
			// Slice takes a start and a count; a negative start counts from the end, so -2 gives
			// the last two items and -5 on five items gives all of them.
			Assert.Equal(new[] { 2, 3 }, pArray.Slice(1, 2));
			Assert.Equal(new[] { 4, 5 }, pArray.Slice(-2));
			Assert.Equal(pArray, pArray.Slice(-5));
			// A negative start on an empty array yields an empty result rather than throwing.
			Assert.Empty(new int[0].Slice(-1));
			// Padding fills to the given length, using the default value at the front or a given
			// value at the back.
			Assert.Equal(new[] { 0, 0, 1 }, new[] { 1 }.PadFirst(3));
			Assert.Equal(new[] { 1, 9 }, new[] { 1 }.PadLast(2, 9));
			Assert.Equal(new[] { 1, 2, 3 }, new[] { 1 }.Append(2).Append(new[] { 3 }));
			// The first argument is an optional per-item formatter; null prints the plain value.
			Assert.Equal("1;2;3", new[] { 1, 2, 3 }.ToCSV(null, ";"));
			Assert.Equal("x1,x2", new[] { 1, 2 }.ToCSV(i => "x" + i));
			// An empty first value keeps its place, so the output starts with the separator.
			Assert.Equal(",b,c", new[] { "", "b", "c" }.ToCSV());
			string sCsv = "1,a,true" + Environment.NewLine + "2,b,false";
			Assert.Equal(new[] { "1", "a", "true" }, sCsv.FromCSV().First());
			// Typed parsing converts the columns in order to the type parameters, giving one tuple
			// per line.
			Assert.Equal(new[] { Tuple.Create(1, "a", true), Tuple.Create(2, "b", false) }, sCsv.FromCSV<int, string, bool>());
			// The index array maps columns to type parameters: column 2 goes to the bool and
			// column 0 to the int.
			Assert.Equal(new[] { Tuple.Create(true, 1), Tuple.Create(false, 2) }, sCsv.FromCSV<bool, int>(new[] { 2, 0 }));
			// A row with two fields for three types fails only when enumerated, which is why
			// ToList is called.
			Assert.Throws<IndexOutOfRangeException>(() => "1,a".FromCSV<int, string, bool>().ToList());
			// An empty field becomes an empty string.
			Assert.Equal(new[] { Tuple.Create("", 3) }, "1,,3".FromCSV<string, int>(new[] { 1, 2 }));
			Assert.Equal(new[] { 1, 2 }, "1,2".ToTypeList<int>());
		}

		[Fact]
		public void DictionariesEnumsQueuesListsSets()
		{
			var pDictionary = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } };
			// A missing key returns the supplied fallback.
			Assert.Equal(9, pDictionary.TryGetValue("x", 9));
			Assert.True(pDictionary.ContainsAndEquals("a", 1) && pDictionary.ContainsAndEquals("a", v => v < 2));
			// Both Contains variants are false when the key is missing; NotEquals compares only a
			// value that is present.
			Assert.True(pDictionary.ContainsAndNotEquals("a", 2) && !pDictionary.ContainsAndNotEquals("x", 2));
			// The predicate form is true when the key exists and the predicate fails for its
			// value.
			Assert.True(pDictionary.ContainsAndNotEquals("a", v => v == 2));
			Assert.False(pDictionary.ContainsAndNotEquals("a", v => v == 1));
			Assert.True(pDictionary.ContainsAnyKey(new[] { "x", "b" }) && !pDictionary.ContainsAllKeys(new[] { "a", "x" }));
			// Pairs print as key=value, joined by spaces in enumeration order.
			Assert.Equal("a=1 b=2", pDictionary.ToKeyValueString());
			// The factory runs for the absent key c and its result is stored, which is why
			// RemoveRange then finds c.
			Assert.Equal(3, pDictionary.GetOrAddValue("c", () => 3));
			Assert.True(pDictionary.RemoveRange(new[] { "c" }));
			int iValue;
			// Popping returns the value and also removes the key.
			Assert.True(pDictionary.TryPopValue("b", out iValue) && iValue == 2 && !pDictionary.ContainsKey("b"));
			var pNested = new Dictionary<string, Dictionary<string, int>> { { "o", new Dictionary<string, int> { { "i", 5 } } } };
			// The two-key forms look up through an inner dictionary; a missing outer key yields
			// the default.
			Assert.Equal(5, pNested.TryGetValue("o", "i", 0));
			Assert.Equal(0, pNested.TryGetValue("x", "i", 0));
			Assert.True(pNested.ContainsAndEquals("o", "i", 5) && pNested.ContainsAndNotEquals("o", "i", v => v == 4));
			// Items are grouped into lists by their first character, so 'a1' and 'a3' put 1 and 3
			// under 'a', while 'b' maps to 0.
			Assert.Equal(new[] { 1, 3 }, new[] { "a1", "b", "a3" }.ToDictionaryList(s => s[0], s => s.Length > 1 ? s[1] - '0' : 0)['a']);

			var eValue = TFlags.A | TFlags.C;
			// A|C is 5, which splits into its single-bit members A and C.
			Assert.Equal(new[] { TFlags.A, TFlags.C }, eValue.GetFlags<TFlags>());
			Assert.Equal("A, C", eValue.FlagsToString());
			// With false, the composite AB is listed along with its parts.
			Assert.Equal("A, B, AB", TFlags.AB.FlagsToString(false));
			// AreAllFlagsSet asks for every defined bit: A|C lacks B, while AB|C is 7 and covers
			// them all.
			Assert.False(eValue.AreAllFlagsSet<TFlags>());
			Assert.True((TFlags.AB | TFlags.C).AreAllFlagsSet<TFlags>());
			Assert.Equal(5L, eValue.ToInt64());

			var pQueue = new Queue<int>();
			pQueue.EnqueueRange(new[] { 1, 2, 3 });
			// Dequeue(2) takes the oldest two items and DequeueAll drains the rest.
			Assert.Equal(new[] { 1, 2 }, pQueue.Dequeue(2));
			Assert.Equal(new[] { 3 }, pQueue.DequeueAll());
			var pList = new List<int> { 1, 2, 3, 4 };
			// PopValues removes and returns the matching items; without a predicate it takes
			// everything and leaves the list empty.
			Assert.Equal(new[] { 2, 4 }, pList.PopValues(i => i % 2 == 0));
			Assert.Equal(new[] { 1, 3 }, pList.PopValues());
			Assert.Empty(pList);
			var pSet = new HashSet<int>();
			// The set ignores the duplicate 2, so {1,2} remains after 3 is removed.
			pSet.AddRange(new[] { 1, 2, 3, 2 });
			pSet.RemoveRange(new[] { 3 });
			Assert.Equal(new[] { 2 }, pSet.PopValues(i => i > 1));
			Assert.Equal(new[] { 1 }, pSet.PopValues());
			var pLinked = new LinkedList<int>(new[] { 3 });
			// Each item is added to the front in turn, so 2 and then 1 give 1,2,3; after 4 and 5
			// are appended, dropping one item from the front and two from the back leaves 2,3.
			pLinked.AddFirstRange(new[] { 2, 1 });
			pLinked.AddLastRange(new[] { 4, 5 });
			pLinked.RemoveFirst(1);
			pLinked.RemoveLast(2);
			Assert.Equal(new[] { 2, 3 }, pLinked);
			// Dividing three items with 2 gives one part of two items and one part of one.
			Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3 } }, new[] { 1, 2, 3 }.DivideIntoParts(2).Select(p => p.ToArray()));
		}

		[Fact]
		public void DatesAndTimeZones()
		{
			var dtTime = new DateTime(2021, 3, 4, 5, 6, 7, 890);
			// The 890 ms are dropped because the timestamp counts whole seconds.
			Assert.Equal(1614834367, dtTime.ToUnixTimestamp());
			Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7), 1614834367.FromUnixTimestamp());
			// Zero gives DateTime.MinValue, and a date before 1970 gives timestamp 0.
			Assert.Equal(DateTime.MinValue, 0.FromUnixTimestamp());
			Assert.Equal(0, new DateTime(1960, 1, 1).ToUnixTimestamp());
			Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7), 1614834367L.FromUnixTimestamp().ToUniversalTime());
			// The double form keeps the fraction, so .5 becomes 500 ms; the long form round-trips
			// to the same seconds.
			Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, 500), 1614834367.5.FromUnixTimestamp().ToUniversalTime());
			Assert.Equal(1614834367, 1614834367L.FromUnixTimestamp().ToUnixTimestamp());
			// The default form uses a space and no fraction; passing 'T' and true gives a T
			// separator and four fraction digits.
			Assert.Equal("2021-03-04 05:06:07", dtTime.ToISO8601());
			Assert.Equal("2021-03-04T05:06:07.8900", dtTime.ToISO8601('T', true));
			Assert.Equal(DateTimeKind.Utc, dtTime.AsUTC().Kind);
			// AsLocal changes only the kind and leaves the ticks unchanged.
			Assert.Equal(dtTime.Ticks, dtTime.AsLocal().Ticks);
			// The ranges allow for the time that passes between the two clock reads.
			Assert.InRange(DateTime.UtcNow.AddMinutes(-2).UtcNowDiffMinutes(), 1.9, 2.1);
			Assert.InRange(DateTime.UtcNow.AddSeconds(30).UtcNowDiffTimeSpan().TotalSeconds, 29, 31);

			// Mappings link IANA IDs, Windows names and regions; an unknown ID finds nothing, and
			// TimeZoneInfo.Utc maps with offset 0.
			Assert.Contains(TimeZoneExtensions.GetAllMappings(), m => m.TZID == "Europe/Berlin" && m.Region == "DE");
			Assert.Contains("Europe/Berlin".GetMappingsByTZID(), m => m.WindowsName == "W. Europe Standard Time");
			Assert.Contains("W. Europe Standard Time".GetMappingsByWindowsName(), m => m.TZID == "Europe/Berlin");
			Assert.Empty("Nowhere/None".GetMappingsByTZID());
			Assert.Contains(TimeZoneInfo.Utc.GetMappingsByTZID(), m => m.Offset == 0);
			Assert.Contains("UTC", TimeZoneMapping.GetAllTZIDs());
			Assert.Contains("UTC", TimeZoneMapping.GetAllWindowsNames());
		}

		[Fact]
		public void AssemblyInfoAndExceptions()
		{
			Assembly pAssembly = typeof(SoftwareVersion).Assembly;
			// Name, version and directory come from the library's own assembly; it has no
			// description, so that value is null.
			Assert.Equal("Minenex.Tools", pAssembly.GetApplicationName());
			Assert.Equal(pAssembly.GetName().Version, pAssembly.GetApplicationVersion());
			Assert.Equal(Path.GetDirectoryName(pAssembly.Location), pAssembly.GetApplicationPath());
			Assert.Null(pAssembly.GetApplicationDescription());
			// The PE header time of a non-deterministic build is the build time
			Assert.InRange((pAssembly.GetLinkerTimestamp() - File.GetLastWriteTime(pAssembly.Location)).TotalHours, -24, 24);
			// Loading a library that sits next to the assembly succeeds, while a missing file
			// throws FileNotFoundException.
			pAssembly.PreLoadLibrary("Minenex.Tools.dll");
			Assert.Throws<FileNotFoundException>(() => pAssembly.PreLoadLibrary("Missing.dll"));

			// Three exceptions are nested; the innermost is the TimeoutException, and the chain
			// message joins type and message with arrows from outer to inner.
			var xEx = new InvalidOperationException("outer", new ArgumentException("middle", new TimeoutException("inner")));
			Assert.Equal("inner", xEx.GetInnermostException().Message);
			Assert.Equal("InvalidOperationException: outer -> ArgumentException: middle -> TimeoutException: inner", xEx.GetExceptionChainMessage());
			Exception xThrown;
			// The exception is thrown and caught first so that it carries a stack trace; the
			// rethrown exception must still name this test method.
			try { throw new TimeoutException("t"); }
			catch (Exception xCaught) { xThrown = xCaught; }
			var xRethrown = Assert.Throws<TimeoutException>(() => xThrown.ThrowWithPreservedStackTrace());
			Assert.Contains(nameof(AssemblyInfoAndExceptions), xRethrown.StackTrace);
		}

		[Fact]
		public void DbCommandGetQuery()
		{
			using var pCommand = new SqliteCommand("SELECT * FROM t WHERE a = @p1 AND b = @p10 AND c = @p2");
			pCommand.Parameters.AddWithValue("p1", 1);
			pCommand.Parameters.AddWithValue("p10", "x");
			pCommand.Parameters.AddWithValue("p3", 3);
			Func<object, string> pQuote = o => o is string ? "'" + o + "'" : o.ToString();
			// @p1 and @p10 get their values without @p1 matching inside @p10; @p2 has no parameter
			// and stays as written, and the unused p3 and the absent p2 are listed after the
			// query.
			Assert.Equal("SELECT * FROM t WHERE a = 1 AND b = 'x' AND c = @p2 (superflous: @p3, missing: @p2)", pCommand.GetQuery(pQuote));
		}

		[Fact]
		public void IPAddressIntPtrAndUri()
		{
			var pAddress = IPAddress.Parse("1.2.3.4");
			// The four address bytes are read little-endian, so 1,2,3,4 gives 0x04030201.
			Assert.Equal(0x04030201, pAddress.ToInt32());
			Assert.Equal(0x04030201L, pAddress.ToInt64());
			// For IPv6, the leading bytes 0x20 and 0x01 read the same way give 0x0120.
			Assert.Equal(0x0000000000000120L, IPAddress.Parse("2001::").ToInt64());

			// A zero pointer gives an empty string.
			Assert.Equal(string.Empty, IntPtr.Zero.GetConstString());
			// The unmanaged copy is freed in finally, even if the assertion fails.
			IntPtr pText = Marshal.StringToHGlobalAnsi("const");
			try { Assert.Equal("const", pText.GetConstString()); }
			finally { Marshal.FreeHGlobal(pText); }

			// A scheme is required, and a space in the host is refused.
			Assert.True("http://example.com/a?b=1".IsValidUri());
			Assert.False("example.com/a".IsValidUri());
			Assert.False("http://exa mple.com".IsValidUri());
		}

		[Fact]
		public void DumpToString_FormsNestedValues()
		{
			// Null and empty collections print as markers, a lone string or a string in an object
			// list is quoted, and bytes show as hex; enum and string arrays are comma-joined
			// without quotes, while lists and dictionaries use braces with quoted keys.
			Assert.Equal("<null>", ((object)null).DumpToString());
			Assert.Equal("\"s\"", ((object)"s").DumpToString());
			Assert.Equal("<empty>", new int[0].DumpToString());
			Assert.Equal("0x01 0x02", ((object)new byte[] { 1, 2 }).DumpToString());
			Assert.Equal("A, C", ((object)new[] { TFlags.A, TFlags.C }).DumpToString());
			Assert.Equal("a, b", ((object)new[] { "a", "b" }).DumpToString());
			Assert.Equal("{ \"k\": { 1, 2 } }", ((IDictionary<string, List<int>>)new Dictionary<string, List<int>> { { "k", new List<int> { 1, 2 } } }).DumpToString());
			Assert.Equal("{ 1, \"x\" }", new List<object> { 1, "x" }.DumpToString());
			Assert.Equal("{ \"k\": 1 }", ((object)new Dictionary<string, int> { { "k", 1 } }).DumpToString());
		}

		[Fact]
		public void Statistics_DescribeSample()
		{
			// The eight values sum to 40, so the mean is 5; the median is (4+5)/2 = 4.5 and the
			// mode is 4, seen three times. The squared deviations 9,1,1,1,0,0,4,16 sum to 32, and
			// dividing by 8 gives variance 4 and deviation 2.
			var pStatistics = new[] { 2, 4, 4, 4, 5, 5, 7, 9 }.GetStatistics();
			Assert.Equal((8, 2, 9, 7), (pStatistics.SampleSize, pStatistics.Minimum, pStatistics.Maximum, pStatistics.Range));
			Assert.Equal(new[] { 4 }, pStatistics.Mode);
			Assert.Equal((5.0, 4.5, 4.0, 2.0), (pStatistics.Mean, pStatistics.Median, pStatistics.Variance, pStatistics.StandardDeviation));
			// The standard error is the deviation over the square root of the sample size, 2/√8;
			// the relative form divides that by the mean 5 and scales it to percent.
			Assert.Equal(2 / Math.Sqrt(8), pStatistics.StandardError, 9);
			Assert.Equal(2 / Math.Sqrt(8) / 5 * 100, pStatistics.RelativeStandardError, 9);
			// The lengths 1, 3 and 2 have median and mean 2; no value repeats, so there is no
			// mode.
			var pByLength = new[] { "a", "bbb", "cc" }.GetStatistics(s => (double)s.Length);
			Assert.Equal((2.0, 2.0), (pByLength.Median, pByLength.Mean));
			Assert.Empty(pByLength.Mode);
			// An empty sample gives size 0, and a DateTime has no numeric value, so it is refused.
			Assert.Equal(0, new int[0].GetStatistics().SampleSize);
			Assert.Throws<ArgumentException>(() => new[] { DateTime.Now }.GetStatistics());
		}
	}
}
