/*
 * Converts markdown to HTML in two passes. ParseElements first splits the text into rows and hands
 * each row, together with the row after it, to the custom element parsers; the only one,
 * MarkdownTable, turns runs of pipe-separated rows into HTML table tags. MarkdownSharp then
 * transforms the result. The table parser keeps its stage between calls, so the whole pre-pass
 * runs under a lock on the parser array. FormatText, EscapeText and UnescapeText handle inline
 * emphasis and backslash escapes in table cells and for callers.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using MarkdownSharp;

using Minenex.Tools.Extensions;

#endregion

namespace Minenex.Miscellaneous
{
  public static class MarkdownHelper
  {

    #region Members

    /// <summary>The characters to be escaped in markdown</summary>
    private static readonly char[] MARKDOWN_CONTROL_CHARS = new[] { '\\', '`', '*', '_', '{', '}', '[', ']', '(', ')', '#', '+', '-', '.', '!' };

    /// <summary>Our added markdown parsing rules</summary>
    private static readonly MarkdownElement[] MARKDOWN_ELEMENT_PARSERS = new MarkdownElement[]
    {
      new MarkdownTable()
    };

    #endregion

    #region Public Methods

    /// <summary>
    /// Convert markdown string to HTML. This is really just a convenient wrapper around <see cref="MarkdownSharp"/>.
    /// </summary>
    /// <returns>The HTML result.</returns>
    /// <param name="sMarkdown">The markdown.</param>
    public static string ToHTML( string sMarkdown )
    {
      // A null input yields null rather than an exception.
      if( sMarkdown == null )
        return null;
      // Tables are turned into HTML before MarkdownSharp runs, so it passes the table tags
      // through. The parsers keep their stage between rows, so one call at a time uses them.
      lock( MARKDOWN_ELEMENT_PARSERS )
        sMarkdown = ParseElements( sMarkdown );
      try
      {
        Markdown pConverter = new Markdown();
        return pConverter.Transform( sMarkdown );
      }
      catch( Exception e )
      {
        // The markdown attached to the exception is the text after the table pre-pass, not the
        // caller's original input.
        throw new MarkdownException( "Failed to convert markdown into HTML.", e, sMarkdown );
      }
    }

    private static string ParseElements( string sMarkdown )
    {
      // Splitting on both separators lets CRLF and LF input be handled alike. Split always returns
      // at least one element, so pRows[0] exists even for an empty string.
      string[] pRows = sMarkdown.Split( new[] { Environment.NewLine, "\n" }, StringSplitOptions.None );
      List<string> pLines = new List<string>();
      string sPreviousRow = pRows[ 0 ];
      string sCurrentRow = pRows[ 0 ];
      // Each row is parsed with the following row as lookahead. For ["a", "b"], this loop calls
      // ParseRow("a", "b"), and the call after the loop handles ParseRow("b", "").
      for( int i = 1; i < pRows.Length; ++i )
      {
        sCurrentRow = pRows[ i ];
        pLines.AddRange( ParseRow( sPreviousRow, sCurrentRow ) );
        sPreviousRow = ( i < pRows.Length - 1 ) ? sCurrentRow : string.Empty;
      }
      pLines.AddRange( ParseRow( sCurrentRow, string.Empty ) );
      return string.Join( Environment.NewLine, pLines );
    }

    /// <summary>
    /// The first parser that returns non-null decides the output lines for this row. If every
    /// parser returns null, the row passes through unchanged.
    /// </summary>
    private static IEnumerable<string> ParseRow( string sCurrentRow, string sNextRow )
    {
      foreach( MarkdownElement pElement in MARKDOWN_ELEMENT_PARSERS )
      {
        IEnumerable<string> pRet = pElement.Parse( sCurrentRow, sNextRow );
        if( pRet == null )
          continue;
        return pRet;
      }
      return sCurrentRow.ToEnumerable();
    }

    public static string FormatText( string sContent )
    {
      // Content may not contain whitespace, a backslash or the delimiter, so "_a b_" stays as it
      // is. "**" is replaced before "*"; otherwise "**b**" would become empty em pairs around b.
      sContent = Regex.Replace( sContent, @"_([^_\s\\]*)_", @"<em>$1</em>" );
      sContent = Regex.Replace( sContent, @"\*\*([^\*\s\\]*)\*\*", @"<strong>$1</strong>" );
      sContent = Regex.Replace( sContent, @"\*([^\*\s\\]*)\*", @"<em>$1</em>" );
      sContent = Regex.Replace( sContent, @"`([^`\s\\]*)`", @"<code>$1</code>" );
      return UnescapeText( sContent );
    }

    public static string UnescapeText( string sMarkdown )
    {
      foreach( char c in MARKDOWN_CONTROL_CHARS )
        sMarkdown = sMarkdown.Replace( $"\\{c}", c.ToString() );
      return sMarkdown;
    }

    /// <summary>
    /// The backslash is first in MARKDOWN_CONTROL_CHARS, so backslashes added for later characters
    /// are not escaped again. For example, "a.b" becomes "a\.b".
    /// </summary>
    public static string EscapeText( string sMarkdown )
    {
      foreach( char c in MARKDOWN_CONTROL_CHARS )
        sMarkdown = sMarkdown.Replace( c.ToString(), $"\\{c}" );
      return sMarkdown;
    }


    #endregion

    #region Markdown Elements

    private abstract class MarkdownElement
    {

      #region Public Abstract Methods

      public abstract IEnumerable<string> Parse( string sCurrentRow, string sNextRow );

      #endregion

    }

    private class MarkdownTable : MarkdownElement
    {

      #region Members

      /// <summary>
      /// Persists across Parse calls while a table is open, and is reset to None only when the
      /// table closes.
      /// </summary>
      private TStage m_eStage = TStage.None;

      private enum TStage
      {
        None,
        InHeader,
        InBody
      }

      #endregion

      #region Public Overrides

      /// <summary>
      /// A row belongs to a table when it has pipes and the next row has the same pipe count. Trace
      /// for "|a|b|", "|---|---|", "|1|2|", "": the first call emits "",
      /// "&lt;table&gt;&lt;thead&gt;", a th row and "&lt;/thead&gt;&lt;tbody&gt;". The separator
      /// row gives an empty line. The last table row fails the lookahead, so it is emitted as a td
      /// row, followed by "&lt;/tbody&gt;&lt;/table&gt;" and "". Rows outside a table return null.
      /// </summary>
      public override IEnumerable<string> Parse( string sCurrentRow, string sNextRow )
      {
        List<string> pLines = new List<string>();
        int iCurPipeCount = sCurrentRow.Count( c => c == '|' );
        if( iCurPipeCount > 0 && iCurPipeCount == sNextRow.Count( c => c == '|' ) )
        {
          if( m_eStage == TStage.None )
          {
            m_eStage = TStage.InHeader;
            pLines.Add( "" );
            pLines.Add( "<table><thead>" );
          }
        }
        else if( m_eStage != TStage.None )
        {
          // The stage is still InBody here, so the closing row is rendered as a body row before
          // the stage is reset.
          if( iCurPipeCount > 0 )
            pLines.Add( ParseCells( sCurrentRow ) );
          switch( m_eStage )
          {
            case TStage.InHeader:
              pLines.Add( "</thead></table>" );
              break;
            case TStage.InBody:
              pLines.Add( "</tbody></table>" );
              break;
          }
          m_eStage = TStage.None;
          pLines.Add( "" );
        }

        if( m_eStage == TStage.None )
          return pLines.Count > 0 ? pLines : null;
        pLines.Add( ParseCells( sCurrentRow ) );
        if( m_eStage == TStage.InHeader )
        {
          m_eStage = TStage.InBody;
          pLines.Add( "</thead><tbody>" );
        }
        return pLines;
      }

      #endregion

      #region Private Methods

      private string ParseCells( string sRow )
      {
        IEnumerable<string> pCells = sRow.Split( new[] { '|' } ).Select( x => x.Trim() );
        // The row is checked untrimmed. For "|a|b|", the split gives ["", "a", "b", ""], and
        // dropping the first and last pieces leaves ["a", "b"].
        if( sRow.StartsWith( "|" ) && sRow.EndsWith( "|" ) )
          pCells = pCells.Skip( 1 ).Take( pCells.Count() - 2 );

        // A separator row is recognised only when every cell is exactly "---", and it renders as
        // an empty line.
        if( pCells.All( x => x == "---" ) )
          return string.Empty;

        pCells = pCells.Select( x => FormatText( x ) );

        string ret;
        switch( m_eStage )
        {
          case TStage.InHeader:
            ret = "<tr><th>" + string.Join( "</th><th>", pCells ) + "</th></tr>";
            break;
          case TStage.InBody:
            ret = "<tr><td>" + string.Join( "</td><td>", pCells ) + "</td></tr>";
            break;
          default:
            throw new NotImplementedException( $"Unhandled stage: {m_eStage}" );
        }

        return ret;
      }

      #endregion

    }

    #endregion

  }
}
