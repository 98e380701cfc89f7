using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Minenex.Miscellaneous;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Xunit;

namespace Proofs.Tests.Miscellaneous
{
    public class HelperTests : IDisposable
    {
        private readonly string m_sDir = Directory.CreateTempSubdirectory("misc").FullName;

        public void Dispose()
        {
            Directory.Delete(m_sDir, true);
        }

        [Fact]
        public void Json_ReadsAndWritesLiteralJson()
        {
            Assert.Equal("{\"a\":1,\"b\":[true,\"x\"]}", JsonHelper.Serialize(new { a = 1, b = new object[] { true, "x" } }));
            Assert.Contains(Environment.NewLine, JsonHelper.Serialize(new { a = 1 }, true));
            Assert.Null(JsonHelper.Serialize(null));
            Assert.Equal(new[] { 1, 2 }, JsonHelper.Deserialize<int[]>("[1,2]"));
            var pDict = JsonHelper.DeserializeDictionary("{\"n\":3,\"s\":\"t\",\"o\":{\"f\":false},\"l\":[1,{\"k\":null}],\"z\":null}", true);
            Assert.Equal(3, pDict["n"]);
            Assert.Equal("t", pDict["s"]);
            Assert.Equal(false, ((Dictionary<string, object>)pDict["o"])["f"]);
            var pList = (List<object>)pDict["l"];
            Assert.Equal(1L, pList[0]);
            Assert.Empty((Dictionary<string, object>)pList[1]);
            Assert.False(pDict.ContainsKey("z"));
            Assert.Equal(new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 }, JsonHelper.DeserializeDictionary<int>("{\"a\":1,\"b\":2}"));
            Assert.Equal(new Dictionary<string, long> { ["a"] = 1 }, JsonHelper.DeserializeDictionary<long>("{\"a\":1}"));
            Assert.Equal(new List<string> { "x", "y" }, JsonHelper.DeserializeList<string>("[\"x\",\"y\"]"));
            Assert.Equal(new List<object> { 5L, "q", null }, JsonHelper.DeserializeList("[5,\"q\",null]", true));
            Assert.Equal(new List<int> { 1, 2 }, JsonHelper.DeserializeList<int>("[1,2]"));
            // Large integers, full double precision and ISO dates come through.
            var pValues = JsonHelper.DeserializeDictionary("{\"t\":1700000000000,\"f\":0.1,\"d\":\"2024-05-06T07:08:09.123\"}", true);
            Assert.Equal(new object[] { 1700000000000L, 0.1, new DateTime(2024, 5, 6, 7, 8, 9, 123) }, pValues.Values);
            Assert.Throws<JsonException>(() => JsonHelper.DeserializeDictionary("[1]"));
            Assert.True(JsonHelper.IsValid("{\"a\":\"}\"}"));
            Assert.True(JsonHelper.IsValid(" ", true));
            Assert.False(JsonHelper.IsValid("42"));
            Assert.False(JsonHelper.IsValid("{\"a\":[1}"));
            Assert.False(JsonHelper.IsValid(null, true));
        }

        [Fact]
        public void Markdown_BecomesHtmlWithTables()
        {
            string sHtml = MarkdownHelper.ToHTML("# Title\n\n| Name | Value |\n|---|---|\n| a | **b** |\n\nText *c*");
            Assert.Contains("<h1>Title</h1>", sHtml);
            Assert.Contains("<table><thead>\r\n<tr><th>Name</th><th>Value</th></tr>".Replace("\r\n", Environment.NewLine), sHtml);
            Assert.Contains("<tr><td>a</td><td><strong>b</strong></td></tr>", sHtml);
            Assert.Contains("</tbody></table>", sHtml);
            Assert.Contains("<p>Text <em>c</em></p>", sHtml);
            Assert.Null(MarkdownHelper.ToHTML(null));
        }

        [Fact]
        public void SshKeys_AreAcceptedBySshKeygen()
        {
            var pPair = SSHEncryption.RSA.Generate("AES-256-CBC", null, "me@host");
            Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", pPair.PrivatePEM);
            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", pPair.PublicPEM);
            string sFile = Path.Combine(m_sDir, "id_rsa.pub");
            File.WriteAllText(sFile, pPair.PublicSSH + "\n");
            var pInfo = new ProcessStartInfo("ssh-keygen", new[] { "-l", "-f", sFile }) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (var pProcess = Process.Start(pInfo))
            {
                string sOut = pProcess.StandardOutput.ReadToEnd() + pProcess.StandardError.ReadToEnd();
                pProcess.WaitForExit();
                Assert.True(pProcess.ExitCode == 0, sOut);
                Assert.Matches(@"^2048 SHA256:\S+ me@host \(RSA\)", sOut);
            }
            // With a password the private key is encrypted with the named cipher.
            var pLocked = SSHEncryption.RSA.Generate("AES-256-CBC", "secret", "");
            Assert.Contains("DEK-Info: AES-256-CBC", pLocked.PrivatePEM);
            var pKey = (Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)new PemReader(new StringReader(pLocked.PrivatePEM), new Password()).ReadObject();
            var pPublic = (RsaKeyParameters)new PemReader(new StringReader(pLocked.PublicPEM)).ReadObject();
            Assert.Equal(pPublic.Modulus, ((RsaKeyParameters)pKey.Public).Modulus);
            Assert.Equal(65537, pPublic.Exponent.IntValue);
        }

        private class Password : IPasswordFinder
        {
            public char[] GetPassword() { return "secret".ToCharArray(); }
        }

        private class NameList : SqliteQueryObject<string>
        {
            public NameList() : base("SELECT name FROM person;", "id > 1") { }

            public override void Load(IDataReader pReader)
            {
                var pNames = new List<string>();
                while (pReader.Read())
                    pNames.Add(pReader.GetString(0));
                Items = pNames;
            }
        }

        [Fact]
        public void Sqlite_QueriesAFile()
        {
            string sFile = Path.Combine(m_sDir, "test.db");
            Assert.Throws<FileNotFoundException>(() => new SqliteSimple(sFile));
            File.WriteAllBytes(sFile, new byte[0]);
            var pDb = new SqliteSimple(sFile, 500);
            pDb.Open();
            pDb.CreateTableIfNotExists("person", "id INTEGER PRIMARY KEY", "name TEXT");
            Assert.Equal(1, pDb.ExecuteNonQuery("INSERT INTO person (name) VALUES ('ann')"));
            Assert.Equal(1, pDb.LastInsertRowId());
            Assert.Equal(2, pDb.ExecuteNonQuery("INSERT INTO person (name) VALUES ('bo'), ('cy')"));
            Assert.Equal(3, pDb.LastInsertRowId());
            Assert.Equal("ann", pDb.ExecuteQuery("SELECT name FROM person ORDER BY id"));
            Assert.Null(pDb.ExecuteQuery("SELECT name FROM person WHERE id = 9"));
            Func<IDataReader, string> pParser = r => r.GetString(0).ToUpper();
            Assert.Equal("BO", pDb.ExecuteQuery(pParser, "SELECT name FROM person", "id = 2;"));
            // More than one row is ambiguous and gives the default.
            Assert.Null(pDb.ExecuteQuery(pParser, "SELECT name FROM person"));
            var pNames = new NameList();
            Assert.Equal("SELECT name FROM person WHERE id > 1;", pNames.Query);
            Assert.True(pDb.ExecuteQuery(pNames));
            Assert.Equal(new[] { "bo", "cy" }, pNames);
            // Only one statement is taken.
            Assert.Throws<Exception>(() => pDb.ExecuteQuery(pParser, "SELECT 1; DROP TABLE person"));
            using (IDbCommand pCommand = pDb.CreateCommand())
            {
                pCommand.CommandText = "SELECT count(*) FROM person";
                Assert.Equal(3L, pCommand.ExecuteScalar());
            }
            pDb.Close();
            Assert.ThrowsAny<Exception>(() => pDb.ExecuteQuery("SELECT 1"));
        }

        [Fact]
        public void Compression_RoundTrips()
        {
            string sSource = Path.Combine(m_sDir, "src");
            Directory.CreateDirectory(Path.Combine(sSource, "sub"));
            File.WriteAllText(Path.Combine(sSource, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(sSource, "sub", "b.txt"), "beta");

            // Tar + gzip: compress, find, read one file, extract all.
            string sTgz = Path.Combine(m_sDir, "x.tgz");
            FileCompression.TGZ.Compress(sTgz, sSource);
            Assert.True(FileCompression.TGZ.IsValid(sTgz));
            Assert.True(FileCompression.TGZ.ContainsFile(sTgz, "a.txt", "sub\\b.txt"));
            Assert.False(FileCompression.TGZ.ContainsFile(sTgz, "a.txt", "c.txt"));
            string sOne = Path.Combine(m_sDir, "one.txt");
            FileCompression.TGZ.ReadFile(sTgz, "sub\\b.txt", sOne);
            Assert.Equal("beta", File.ReadAllText(sOne));
            Assert.False(FileCompression.TGZ.TryReadFile(sTgz, "c.txt", sOne));
            string sOut = Path.Combine(m_sDir, "tgz");
            Assert.True(FileCompression.TGZ.TryExtract(sTgz, sOut));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(sOut, "sub", "b.txt")));
            Assert.False(FileCompression.TGZ.IsValid(Path.Combine(sSource, "a.txt")));

            // Zip: read one entry, extract all; entries leaving the target are refused.
            string sZip = Path.Combine(m_sDir, "x.zip");
            ZipFile.CreateFromDirectory(sSource, sZip);
            Assert.True(FileCompression.Zip.IsValid(sZip));
            FileCompression.Zip.ReadFile(sZip, "sub/b.txt", sOne);
            Assert.Equal("beta", File.ReadAllText(sOne));
            Assert.False(FileCompression.Zip.TryReadFile(sZip, "c.txt", sOne));
            sOut = Path.Combine(m_sDir, "zip");
            FileCompression.Zip.Extract(sZip, sOut);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(sOut, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(sOut, "sub", "b.txt")));
            string sEvil = Path.Combine(m_sDir, "evil.zip");
            using (var pArchive = ZipFile.Open(sEvil, ZipArchiveMode.Create))
                using (var pWriter = new StreamWriter(pArchive.CreateEntry("../evil.txt").Open()))
                    pWriter.Write("x");
            Assert.False(FileCompression.Zip.TryExtract(sEvil, sOut));
            Assert.False(File.Exists(Path.Combine(m_sDir, "evil.txt")));
            Assert.False(FileCompression.Zip.IsValid(sTgz));
        }
    }
}
