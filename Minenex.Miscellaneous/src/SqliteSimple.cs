/*
 * Wraps one SqliteConnection to a database file that must already exist. Open must be called
 * before any execute method and Close afterwards. Each execute method creates a command, runs it,
 * and disposes the command and any reader in finally; the catch blocks rethrow unchanged. The
 * ExecuteQuery overloads return the first column of the first row as a string, a single row parsed
 * to T, or hand the whole reader to a query object.
 */
#region Using Directives

using System;
using System.Data;
using System.IO;

using Community.CsharpSqlite.SQLiteClient;

#endregion

namespace Minenex.Miscellaneous
{
  public class SqliteSimple
  {

    #region Members

    private SqliteConnection m_pConnection;

    #endregion

    #region Constructors

    /// <summary>
    /// The file's existence is checked before the connection is built. iTimeoutMs becomes the
    /// connection's BusyTimeout.
    /// </summary>
    public SqliteSimple( string sDatabaseFile, int iTimeoutMs = 10000 )
    {
      if( !File.Exists( sDatabaseFile ) )
        throw new FileNotFoundException( $"Failed to locate SQLite file: {sDatabaseFile}" );

      string sConn = string.Format( "Version=3,uri=file:{0}", sDatabaseFile);
      m_pConnection = new SqliteConnection( sConn );
      m_pConnection.BusyTimeout = iTimeoutMs;
    }

    #endregion

    #region Public Methods

    public void Open()
    {
      m_pConnection.Open();
    }

    public void Close()
    {
      m_pConnection.Close();
    }

    public int ExecuteNonQuery( string sSQL )
    {
      IDbCommand pDBCmd = null;
      try
      {
        pDBCmd = m_pConnection.CreateCommand();
        //Execute Querry
        m_pConnection.CreateCommand();
        pDBCmd.CommandText = sSQL;
        // Returns the count reported by the command's ExecuteNonQuery.
        return pDBCmd.ExecuteNonQuery();
      }
      catch( Exception )
      {
        throw;
      }
      finally
      {
        if( pDBCmd != null )
        {
          pDBCmd.Dispose();
          pDBCmd = null;
        }
      }
    }

    public string ExecuteQuery( string sQuery )
    {
      IDbCommand pDBCmd = null;
      IDataReader pResult = null;
      try
      {
        pDBCmd = m_pConnection.CreateCommand();
        pDBCmd.CommandText = sQuery;
        //ExecuteReader
        pResult = pDBCmd.ExecuteReader();

        // Returns null when there are no rows. Otherwise only column 0 of the first row is read,
        // as a string.
        bool validRow = pResult.Read();
        if( !validRow )
          return null;

        return pResult.GetString( 0 );
      }
      catch( Exception )
      {
        throw;
      }
      finally
      {
        if( pDBCmd != null )
        {
          pDBCmd.Dispose();
          pDBCmd = null;
        }
        if( pResult != null )
        {
          pResult.Dispose();
          pResult = null;
        }
      }
    }

    public T ExecuteQuery<T>( Func<IDataReader, T> pParser, string sQuery, string sWhere = "" )
    {
      IDbCommand pDBCmd = null;
      IDataReader pReader = null;
      // The query and where validation happen here, before the try, so a stray semicolon throws
      // before any command is created.
      SqliteQuerySingleObject<T> pData = new SqliteQuerySingleObject<T>( pParser, sQuery, sWhere );
      try
      {
        pDBCmd = m_pConnection.CreateCommand();
        pDBCmd.CommandText = pData.Query;
        //ExecuteReader
        pReader = pDBCmd.ExecuteReader();

        bool validRow = pReader.Read();
        if( !validRow )
          return default( T );

        pData.Load( pReader );

        // Exactly one row is required: both no row and a second row yield default(T), which cannot
        // be told apart from a row parsed to default(T).
        validRow = pReader.Read();
        if( validRow )
          return default( T );

        return pData.Object;
      }
      catch( Exception )
      {
        throw;
      }
      finally
      {
        if( pDBCmd != null )
        {
          pDBCmd.Dispose();
          pDBCmd = null;
        }
        if( pReader != null )
        {
          pReader.Dispose();
          pReader = null;
        }
      }
    }

    public bool ExecuteQuery<T>( SqliteQueryObject<T> pObject )
    {
      IDbCommand pDBCmd = null;
      IDataReader pReader = null;
      try
      {
        pDBCmd = m_pConnection.CreateCommand();
        pDBCmd.CommandText = pObject.Query;
        //ExecuteReader
        pReader = pDBCmd.ExecuteReader();

        // The reader is passed unread, so the query object's Load must call Read itself. Failures
        // surface as exceptions, so the method returns only true.
        pObject.Load( pReader );

        return true;
      }
      catch( Exception )
      {
        throw;
      }
      finally
      {
        if( pDBCmd != null )
        {
          pDBCmd.Dispose();
          pDBCmd = null;
        }
        if( pReader != null )
        {
          pReader.Dispose();
          pReader = null;
        }
      }
    }

    public void CreateTableIfNotExists( string sTableName, params string[] pColumns )
    {
      IDbCommand pDBCmd = null;
      IDataReader pResult = null;
      try
      {
        pDBCmd = m_pConnection.CreateCommand();
        // Example: ("t", "id INTEGER", "name TEXT") gives "CREATE TABLE  IF NOT EXISTS t(id
        // INTEGER, name TEXT)".
        pDBCmd.CommandText = string.Format( "CREATE TABLE  IF NOT EXISTS {0}({1})", sTableName, string.Join( ", ", pColumns ) );
        pResult = pDBCmd.ExecuteReader();
      }
      finally
      {
        if( pDBCmd != null )
          pDBCmd.Dispose();
        if( pResult != null )
          pResult.Dispose();
      }
    }

    public int LastInsertRowId()
    {
      IDbCommand pDBCmd = null;
      IDataReader pResult = null;
      try
      {
        pDBCmd = m_pConnection.CreateCommand();
        // The last inserted row id on this connection, read as Int32; -1 is returned only when the
        // reader yields no row.
        pDBCmd.CommandText = string.Format( "SELECT last_insert_rowid()" );
        pResult = pDBCmd.ExecuteReader();
        if( pResult.Read() )
        {
          return pResult.GetInt32( 0 );
        }
      }
      finally
      {
        if( pDBCmd != null )
          pDBCmd.Dispose();
        if( pResult != null )
          pResult.Dispose();
      }
      return -1;
    }

    /// <summary>
    /// The caller receives the command and must dispose it.
    /// </summary>
    public IDbCommand CreateCommand()
    {
      return m_pConnection.CreateCommand();
    }

    #endregion

  }
}
