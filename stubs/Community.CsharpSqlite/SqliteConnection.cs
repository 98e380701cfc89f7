// Stand-in for Community.CsharpSqlite's ADO.NET client (Community.CsharpSqlite.SQLiteClient
// .SqliteConnection), which no registry serves. It hands on to the served Microsoft.Data.Sqlite and
// takes the forms Minenex.Miscellaneous' SqliteSimple uses: the connection string
// "Version=3,uri=file:<path>" and BusyTimeout in milliseconds. Only the members SqliteSimple calls.
using System;
using System.Data;
using System.Linq;

namespace Community.CsharpSqlite.SQLiteClient
{
    public class SqliteConnection
    {
        private readonly Microsoft.Data.Sqlite.SqliteConnection m_pConnection;

        /// <summary>
        /// Comma-separated key=value pairs; "uri=file:<path>" names the database file.
        /// </summary>
        public SqliteConnection(string sConnectionString)
        {
            string sUri = sConnectionString.Split(',')
                .Select(s => s.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2 && p[0].Trim().Equals("uri", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim())
                .FirstOrDefault();
            if (sUri == null || !sUri.StartsWith("file:"))
                throw new ArgumentException("Connection string has no uri=file:<path>: " + sConnectionString);

            var pBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = sUri.Substring("file:".Length) };
            m_pConnection = new Microsoft.Data.Sqlite.SqliteConnection(pBuilder.ToString());
        }

        /// <summary>
        /// Milliseconds to wait on a locked database (rounded up to whole seconds underneath).
        /// </summary>
        public int BusyTimeout
        {
            set { m_pConnection.DefaultTimeout = (value + 999) / 1000; }
        }

        public void Open()
        {
            m_pConnection.Open();
        }

        public void Close()
        {
            m_pConnection.Close();
        }

        public IDbCommand CreateCommand()
        {
            return m_pConnection.CreateCommand();
        }
    }
}
