/*
 * Tests the config file parser and the XML helpers, then the Linux file system helpers for
 * standard directories, temporary files and touching files. The temporary files and directories
 * made here are removed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Minenex.Tools;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class ConfigFileSystemTests
	{
		[Fact]
		public void ConfigFile_ParseAndVerify_XmlTools_GetNodeContents()
		{
			String sFile = Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N") + ".conf");
			try
			{
				// Comment and blank lines are skipped, spaces around the colon are trimmed, values
				// split at the first colon only, a line with no colon is skipped, and a repeated
				// key keeps its last value.
				File.WriteAllLines(sFile, new[] { "; comment: no entry", "", "host : example.org", "url: http://x:81/", "no separator", "host: last.example.org" });
				Dictionary<String, String> pConfig = ConfigFile.Parse(sFile);
				Assert.Equal(2, pConfig.Count);
				Assert.Equal("last.example.org", pConfig["host"]);
				Assert.Equal("http://x:81/", pConfig["url"]);

				// With defaults: exactly the default keys, taken from the file where it has them
				Dictionary<String, String> pMerged = ConfigFile.Parse(sFile, new Dictionary<String, String> { { "host", "localhost" }, { "port", "25" } });
				// "url" is dropped because it is not a default key, and "port" falls back to its
				// default.
				Assert.Equal(new Dictionary<String, String> { { "host", "last.example.org" }, { "port", "25" } }, pMerged);
				Assert.Throws<FileNotFoundException>(() => ConfigFile.Parse(sFile + ".missing"));
			}
			finally
			{
				File.Delete(sFile);
			}

			Assert.Equal("root", XmlTools.GetXmlDocument("<root><a>1</a></root>").DocumentElement.Name);
			// Malformed or empty XML gives null rather than an exception.
			Assert.Null(XmlTools.GetXmlDocument("<root>"));
			Assert.Null(XmlTools.GetXmlDocument(""));
			// The node's inner text joins nested text and decodes entities.
			Assert.Equal("1 & 2", XmlTools.GetNodeContents("<root><a>1 &amp; <b>2</b></a></root>", "a"));
			// Several matching nodes or none throw ArgumentException; malformed XML throws
			// InvalidCastException instead.
			Assert.Throws<ArgumentException>(() => XmlTools.GetNodeContents("<root><a/><a/></root>", "a"));
			Assert.Throws<ArgumentException>(() => XmlTools.GetNodeContents("<root/>", "a"));
			Assert.Throws<InvalidCastException>(() => XmlTools.GetNodeContents("<root>", "a"));
		}

		[Fact]
		public void FileSystem_DirectoriesAndTempFiles()
		{
			Assert.True(OperatingSystem.IsLinux(), "these expectations are Linux ones");
			String sTmpDir = Environment.GetEnvironmentVariable("TMPDIR");
			// TMPDIR is used without trailing slashes, and /tmp is used when it is unset or empty.
			Assert.Equal(String.IsNullOrEmpty(sTmpDir) ? "/tmp" : sTmpDir.TrimEnd('/'), FileSystem.TempDirectory());
			Assert.Equal("/var/tmp", FileSystem.TempDirectory(false));
			Assert.Equal("/var/run", FileSystem.RunDirectory());
			Assert.Equal("/var/lock", FileSystem.LockDirectory());

			// With true, the file is created at once; its name is the prefix, 8 letters or digits,
			// then the suffix.
			String sFile = FileSystem.GenerateTempFile(true, "tools-", ".x");
			String sDir = FileSystem.GetDirectory(FileSystemDirectory.Temp, "tools-" + Guid.NewGuid().ToString("N"));
			try
			{
				Assert.True(File.Exists(sFile));
				Assert.Equal(FileSystem.TempDirectory(), Path.GetDirectoryName(sFile));
				Assert.Matches("^tools-[A-Za-z0-9]{8}\\.x$", Path.GetFileName(sFile));

				// TouchFile makes the parents with bMakeParents and moves the write time forward
				String sNested = Path.Combine(sDir, "one", "two.txt");
				// Without bMakeParents, touching a file whose directory does not exist fails and
				// returns false.
				Assert.False(FileSystem.TryTouchFile(sNested));
				FileSystem.TouchFile(sNested, true);
				Assert.True(File.Exists(sNested));
				// An old write time is set first, so that the second touch can be seen to move it
				// forward.
				File.SetLastWriteTimeUtc(sNested, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
				FileSystem.TouchFile(sNested);
				Assert.True(File.GetLastWriteTimeUtc(sNested) > DateTime.UtcNow.AddMinutes(-5));
			}
			finally
			{
				File.Delete(sFile);
				Directory.Delete(sDir, true);
			}
		}
	}
}
