/*
 * Wraps a delegate that turns the reader's current row into one T. Load stores the result both as
 * Object and as the single element of Items. Object stays default(T) until Load runs.
 */
#region Using Directives

using System;
using System.Data;

#endregion

namespace Minenex.Miscellaneous
{
  internal class SqliteQuerySingleObject<T> : SqliteQueryObject<T>
  {

    #region Members

    private Func<IDataReader, T> m_pParser;
    private T m_pObject;

    #endregion

    #region Constructors

    public SqliteQuerySingleObject( Func<IDataReader, T> pParser, string sQuery, string sWhere = "" ) : base( sQuery, sWhere )
    {
      if( pParser == null )
        throw new ArgumentNullException( "pParser" );

      m_pParser = pParser;
      m_pObject = default( T );
    }

    #endregion

    #region Public Overrides

    /// <summary>
    /// The reader must already be positioned on a row; Load does not call Read itself.
    /// </summary>
    public override void Load( IDataReader pReader )
    {
      m_pObject = m_pParser( pReader );
      Items = new[] { m_pObject };
    }

    #endregion

    #region Generic Implementation

    public T Object
    {
      get
      {
        return m_pObject;
      }
    }

    #endregion

  }
}
