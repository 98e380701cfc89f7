/*
 * Base for query objects. The constructor normalises the SQL into Query and optionally appends a
 * WHERE clause. A subclass's Load fills Items from a reader, and enumeration goes straight to
 * Items, so Load must have set it before the object is enumerated.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

#endregion

namespace Minenex.Miscellaneous
{
  public abstract class SqliteQueryObject<T> : IEnumerable<T>
  {

    #region Properties

    public string Query { get; private set; }

    public IEnumerable<T> Items { get; protected set; }

    #endregion

    #region Constructors

    public SqliteQueryObject( string sQuery, string sWhere = "" )
    {
      if( string.IsNullOrEmpty( sQuery ) )
        throw new ArgumentNullException( "sQuery" );

      Query = FixSql( sQuery, sWhere );
    }

    #endregion

    #region Public Methods

    public abstract void Load( IDataReader pReader );

    #endregion

    #region Helpers

    private string FixSql( string sQuery, string sWhere )
    {
      sQuery = VerifySql( sQuery );

      if( !string.IsNullOrEmpty( sWhere ) )
      {
        sWhere = VerifySql( sWhere );
        // Example: FixSql("SELECT x FROM t;", "id = 1") gives "SELECT x FROM t WHERE id = 1;".
        return string.Format( "{0} WHERE {1};", sQuery, sWhere );
      }
      else
        return sQuery;
    }

    private string VerifySql( string sQuery )
    {
      // One trailing semicolon is dropped; any semicolon that remains makes this throw, for both
      // the query and the where part.
      sQuery = sQuery.Trim();
      if( sQuery.EndsWith( ";" ) )
        sQuery = sQuery.Substring( 0, sQuery.Length - 1 );

      if( sQuery.Contains( ";" ) )
        throw new Exception( string.Format( "Invalid colon in SQL query, on position {0}", sQuery.IndexOf( ";" ) ) );

      return sQuery;
    }

    #endregion

    #region IEnumerable ints

    public IEnumerator<T> GetEnumerator()
    {
      return Items.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return Items.GetEnumerator();
    }

    #endregion

  }
}
