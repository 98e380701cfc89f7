#region Using Directives

using System;
using System.Runtime.Serialization;

#endregion

namespace Minenex.Miscellaneous
{
  /// <summary>
  /// Carries the offending JSON text, when known, besides the message; the JSON is also embedded in
  /// Message.
  /// </summary>
  [Serializable]
  public class JsonException : Exception
  {

    #region Properties

    /// <summary>
    /// Gets the JSON that failed to parse
    /// </summary>
    /// <value>The JSON data that failed to parse.</value>
    public string Json { get; private set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="Minenex.Miscellaneous.JsonException"/> class.
    /// </summary>
    /// <param name="sMessage">The exception message.</param>
    /// <param name="sJson">The invalid JSON.</param>
    public JsonException( string sMessage, string sJson ) : base( string.Format( "{0} (\"{1}\")", sMessage, sJson ) )
    {
      Json = sJson;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Minenex.Miscellaneous.JsonException"/> class.
    /// </summary>
    /// <param name="sMessage">The exception message.</param>
    /// <param name="pInnerException">The inner exception.</param>
    public JsonException( string sMessage, Exception pInnerException ) : base( pInnerException != null ? string.Format( "{0}: {1}", sMessage, pInnerException.Message ) : sMessage, pInnerException )
    {
      // No JSON text is known for this form, so Json stays null.
      Json = null;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Minenex.Miscellaneous.JsonException"/> class.
    /// </summary>
    /// <param name="sMessage">The exception message.</param>
    /// <param name="pInnerException">The inner exception.</param>
    /// <param name="sJson">The invalid JSON.</param>
    public JsonException( string sMessage, Exception pInnerException, string sJson ) : base( string.Format( "{0} (\"{1}\")", sMessage, sJson ), pInnerException )
    {
      Json = sJson;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Minenex.Miscellaneous.JsonException"/> class.
    /// </summary>
    /// <param name="info">Serialization info.</param>
    /// <param name="context">Serialization context.</param>
    protected JsonException( SerializationInfo info, StreamingContext context ) : base( info, context )
    {
    }

    #endregion

  }
}
