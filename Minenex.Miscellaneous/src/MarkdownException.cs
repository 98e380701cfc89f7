#region Using Directives

using System;
using System.Runtime.Serialization;

#endregion

namespace Minenex.Miscellaneous
{
  /// <summary>
  /// Carries the offending Markdown, when known, besides the message; the Markdown is also embedded
  /// in Message.
  /// </summary>
  [Serializable]
  public class MarkdownException : Exception
  {

    #region Properties

    /// <summary>
    /// Gets the Markdown that failed to parse
    /// </summary>
    /// <value>The Markdown data that failed to parse.</value>
    public string Markdown { get; private set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="Minenex.Miscellaneous.MarkdownException"/> class.
    /// </summary>
    /// <param name="sMessage">The exception message.</param>
    /// <param name="sMarkdown">The erroneous markdown.</param>
    public MarkdownException( string sMessage, string sMarkdown ) : base( string.Format( "{0} (\"{1}\")", sMessage, sMarkdown ) )
    {
      Markdown = sMarkdown;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Minenex.Miscellaneous.MarkdownException"/> class.
    /// </summary>
    /// <param name="sMessage">The exception message.</param>
    /// <param name="pInnerException">The inner exception.</param>
    public MarkdownException( string sMessage, Exception pInnerException ) : base( pInnerException != null ? string.Format( "{0}: {1}", sMessage, pInnerException.Message ) : sMessage, pInnerException )
    {
      // No Markdown text is known for this form, so the property stays null.
      Markdown = null;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Minenex.Miscellaneous.MarkdownException"/> class.
    /// </summary>
    /// <param name="sMessage">The exception message.</param>
    /// <param name="pInnerException">The inner exception.</param>
    /// <param name="sMarkdown">The erroneous markdown.</param>
    public MarkdownException( string sMessage, Exception pInnerException, string sMarkdown ) : base( string.Format( "{0} (\"{1}\")", sMessage, sMarkdown ), pInnerException )
    {
      Markdown = sMarkdown;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Minenex.Miscellaneous.MarkdownException"/> class.
    /// </summary>
    /// <param name="info">Serialization info.</param>
    /// <param name="context">Serialization context.</param>
    protected MarkdownException( SerializationInfo info, StreamingContext context ) : base( info, context )
    {
    }

    #endregion

  }
}
