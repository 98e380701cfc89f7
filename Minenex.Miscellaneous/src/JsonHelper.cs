#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Minenex.Tools.Extensions;

#endregion

namespace Minenex.Miscellaneous
{
  /// <summary>
  /// Thin wrappers over Newtonsoft.Json that turn every library failure into JsonException.
  /// </summary>
  public static class JsonHelper
  {

    #region Public Methods

    /// <summary>
    /// Serialize an object to JSON.
    /// </summary>
    /// <returns>The JSON data.</returns>
    /// <param name="pObject">The object to serialize.</param>
    /// <param name="bIndent">If set to <c>true</c>, indent resulting JSON string (default: <c>false</c>).</param>
    /// <exception cref="JsonException">Thrown if the JSON serialization failed for some reason.</exception>
    public static string Serialize( object pObject, bool bIndent = false )
    {
      // Null input yields null instead of the string "null".
      if( pObject == null )
        return null;
      try
      {
        JsonSerializerSettings pSettings = new JsonSerializerSettings();
        if( bIndent )
          pSettings.Formatting = Formatting.Indented;
        return JsonConvert.SerializeObject( pObject, pSettings );
      }
      catch( Exception pEx )
      {
        throw new JsonException( "Failed to JSON serialize object", pEx );
      }
    }

    /// <summary>
    /// Deserialize an JSON data as an object.
    /// </summary>
    /// <returns>The deserialized object.</returns>
    /// <param name="sJson">The JSON data to deserialize.</param>
    /// <exception cref="JsonException">Thrown if the JSON deserialization failed, or the object type is unknown.</exception>
    public static object Deserialize( string sJson )
    {
      try
      {
        return JsonConvert.DeserializeObject( sJson );
      }
      catch( Exception e )
      {
        throw new JsonException( "Failed to deserialize JSON string", e, sJson );
      }
    }
    /// <summary>
    /// Deserialize an JSON data as an object.
    /// <typeparam name="T">The object type.</typeparam>
    /// </summary>
    /// <returns>The deserialized object.</returns>
    /// <param name="sJson">The JSON data to deserialize.</param>
    /// <exception cref="JsonException">Thrown if the JSON deserialization failed.</exception>
    public static T Deserialize<T>( string sJson )
    {
      // Writes the whole input to standard output on every call.
      Console.WriteLine( "Deserialize: "+sJson );
      try
      {
        return JsonConvert.DeserializeObject<T>( sJson );
      }
      catch( Exception e )
      {
        throw new JsonException( "Failed to deserialize JSON string", e, sJson );
      }
    }

    /// <summary>
    /// Deserialize JSON data as a dictionary.
    /// </summary>
    /// <returns>The deserialized dictionary.</returns>
    /// <param name="sJson">The JSON data to deserialize.</param>
    /// <param name="bRecursive">If set to <c>true</c>, dictionary values will be converted into JSON object type, otherwise stay as JToken (default: <c>false</c>).</param>
    /// <exception cref="JsonException">Thrown if the JSON deserialization failed.</exception>
    public static Dictionary<string, object> DeserializeDictionary( string sJson, bool bRecursive = false )
    {
      try
      {
        // Throws if the top-level JSON is not an object; the catch reports it as JsonException
        // with the input attached.
        JObject pJsonObject = JsonConvert.DeserializeObject<JObject>( sJson );
        if( bRecursive )
          return DeserializeDictionaryRecursively( pJsonObject );
        return DeserializeDictionaryPartially<object>( pJsonObject );
      }
      catch( Exception e )
      {
        throw new JsonException( "Failed to deserialize JSON string", e, sJson );
      }
    }
    /// <summary>
    /// Deserialize JSON data as a dictionary.
    /// </summary>
    /// <returns>The deserialized dictionary.</returns>
    /// <param name="sJson">The JSON data to deserialize.</param>
    /// <exception cref="JsonException">Thrown if the JSON deserialization failed.</exception>
    public static Dictionary<string, T> DeserializeDictionary<T>( string sJson )
    {
      try
      {
        JObject pJsonObject = JsonConvert.DeserializeObject<JObject>( sJson );
        return DeserializeDictionaryPartially<T>( pJsonObject );
      }
      catch( Exception e )
      {
        throw new JsonException( "Failed to deserialize JSON string", e, sJson );
      }
    }

    /// <summary>
    /// Top-level values only: nested objects go through ConvertObject, so with V as object they
    /// come back as deserialized objects, not dictionaries.
    /// </summary>
    private static Dictionary<string, V> DeserializeDictionaryPartially<V>( JObject pJsonObject )
    {
      Dictionary<string, V> pDictionary = new Dictionary<string, V>();

      foreach( KeyValuePair<string, JToken> pKVP in pJsonObject )
      {
        V pValue = ConvertObject<V>( pKVP.Value );
        pDictionary[ pKVP.Key ] = pValue;
      }

      return pDictionary;
    }

    /// <summary>
    /// Nested objects become dictionaries and arrays become lists; other token kinds are stored as
    /// the raw JToken.
    /// </summary>
    private static Dictionary<string, object> DeserializeDictionaryRecursively( JObject pJsonObject )
    {
      Dictionary<string, object> pDictionary = new Dictionary<string, object>();

      foreach( KeyValuePair<string, JToken> pKVP in pJsonObject )
      {
        // Keys with a null value are left out of the result rather than stored as null.
        if( pKVP.Value == null || pKVP.Value.Type == JTokenType.Null )
          continue;
        Type pType = pKVP.Value.GetType();
        if( pType == typeof( JObject ) )
          pDictionary[ pKVP.Key ] = DeserializeDictionaryRecursively( pKVP.Value as JObject );
        else if( pType == typeof( JArray ) )
          pDictionary[ pKVP.Key ] = DeserializeListRecursively( pKVP.Value as JArray );
        else if( pType == typeof( JToken ) || pType == typeof( JValue ) )
        {
          pDictionary[ pKVP.Key ] = ConvertJToken( pKVP.Value );
        }
        else
        {
          pDictionary[ pKVP.Key ] = pKVP.Value;
        }
      }

      return pDictionary;
    }

    /// <summary>
    /// Deserialize JSON data as a list.
    /// </summary>
    /// <returns>The deserialized list.</returns>
    /// <param name="sJson">The JSON data to deserialize.</param>
    /// <param name="bRecursive">If set to <c>true</c>, list values will be converted into JSON object type, otherwise stay as JToken (default: <c>false</c>).</param>
    /// <exception cref="JsonException">Thrown if the JSON deserialization failed.</exception>
    public static List<object> DeserializeList( string sJson, bool bRecursive )
    {
      try
      {
        JArray pJsonArray = JsonConvert.DeserializeObject<JArray>( sJson );
        if( bRecursive )
          return DeserializeListRecursively( pJsonArray );
        return DeserializeListPartially<object>( pJsonArray );
      }
      catch( Exception e )
      {
        throw new JsonException( "Failed to deserialize JSON string", e, sJson );
      }
    }
    /// <summary>
    /// Deserialize JSON data as a list.
    /// </summary>
    /// <returns>The deserialized list.</returns>
    /// <param name="sJson">The JSON data to deserialize.</param>
    /// <exception cref="JsonException">Thrown if the JSON deserialization failed.</exception>
    public static List<T> DeserializeList<T>( string sJson )
    {
      try
      {
        JArray pJsonArray = JsonConvert.DeserializeObject<JArray>( sJson );
        return DeserializeListPartially<T>( pJsonArray );
      }
      catch( Exception e )
      {
        throw new JsonException( "Failed to deserialize JSON string", e, sJson );
      }
    }

    private static List<T> DeserializeListPartially<T>( JArray pJsonArray )
    {
      // Round-trips through a string so every element is an object the switch below can
      // type-check.
      IEnumerable<object> pJsonList = JsonConvert.DeserializeObject<IEnumerable<object>>( pJsonArray.ToString() );
      List<T> pList = new List<T>( pJsonList.Count() );

      foreach( object pJsonObject in pJsonList )
      {
        T value = ConvertObject<T>( pJsonObject );
        pList.Add( value );
      }

      return pList;
    }

    private static List<object> DeserializeListRecursively( JArray pJsonArray )
    {
      IEnumerable<object> pJsonList = JsonConvert.DeserializeObject<IEnumerable<object>>( pJsonArray.ToString() );
      List<object> pList = new List<object>( pJsonList.Count() );

      foreach( object pJsonObject in pJsonList )
      {
        Type pType = pJsonObject?.GetType();
        if( pType == typeof( JObject ) )
        {
          pList.Add( DeserializeDictionaryRecursively( pJsonObject as JObject ) );
        }
        else if( pType == typeof( JArray ) )
        {
          pList.Add( DeserializeListRecursively( pJsonObject as JArray ) );
        }
        else if( pType == typeof( JToken ) || pType == typeof( JValue ) )
        {
          pList.Add( ConvertJToken( pJsonObject as JToken ) );
        }
        else
        {
          pList.Add( pJsonObject );
        }

      }

      return pList;
    }
    
    /// <summary>
    /// JSON objects are deserialized to T; scalar tokens are converted with ConvertJToken, and a
    /// value that is not a T, e.g. Int32 for an Int64 T, is converted to T.
    /// </summary>
    private static T ConvertObject<T>( object pValue ) {
      T ret = default( T );
      if( pValue == null )
        return ret;

      Type pValueType = pValue.GetType();
      // A JArray is not in this list, so it falls to the direct cast below.
      if( pValueType == typeof( JToken ) || pValueType == typeof( JValue ) || pValueType == typeof( JObject ) )
      {
        JToken pToken = pValue as JToken;

        if( pToken.Type == JTokenType.Object )
          ret = JsonConvert.DeserializeObject<T>( pToken.ToString() );
        else
        {
          object pConverted = ConvertJToken( pToken );
          ret = pConverted is T ? ( T )pConverted : ( T )Convert.ChangeType( pConverted, typeof( T ) );
        }
      }
      else
      {
        ret = pValue is T ? ( T )pValue : ( T )Convert.ChangeType( pValue, typeof( T ) );
      }

      return ret;
    }

    /// <summary>
    /// Converts a JToken into a base CLR value.
    /// </summary>
    /// <returns>The JToken converted into a base CLR value.</returns>
    /// <param name="pJsonToken">The JToken to convert.</param>
    private static object ConvertJToken( JToken pJsonToken )
    {
      // Values are converted from their text form: floats become Double, integers Int32, or Int64
      // when outside the range of Int32; dates keep their DateTime value.
      Type pTargetType;
      switch( pJsonToken.Type )
      {
        case JTokenType.Boolean:
          pTargetType = typeof( Boolean );
          break;
        case JTokenType.Float:
          pTargetType = typeof( Double );
          break;
        case JTokenType.Integer:
          pTargetType = ( long )pJsonToken >= Int32.MinValue && ( long )pJsonToken <= Int32.MaxValue ? typeof( Int32 ) : typeof( Int64 );
          break;
        case JTokenType.Date:
          return ( ( JValue )pJsonToken ).Value;
        case JTokenType.None:
        case JTokenType.Null:
          // Null-like and unlisted token kinds, e.g. Guid, all yield null.
          return null;
        case JTokenType.String:
          pTargetType = typeof( String );
          break;
        case JTokenType.TimeSpan:
          pTargetType = typeof( TimeSpan );
          break;
        case JTokenType.Undefined:
          return null;
        default:
          return null;
      }

      // Uses the current culture, so parsing a float such as "1.5" depends on its decimal
      // separator.
      return Convert.ChangeType( pJsonToken.ToString(), pTargetType );
    }

    #endregion

    #region Validation

    /// <summary>
    /// Determines whether the specified JSON is valid.
    /// </summary>
    /// <returns><c>true</c> if the JSON is valid; otherwise, <c>false</c>.</returns>
    /// <param name="sJson">The JSON data.</param>
    /// <param name="bAllowEmpty">If set to <c>true</c>, allow empty data.</param>
    public static bool IsValid( string sJson, bool bAllowEmpty = false )
    {
      // Null is always invalid; whitespace only is valid only when bAllowEmpty is set.
      if( !IsValidEmptyString( sJson, bAllowEmpty ) )
        return false;
      if( bAllowEmpty && sJson != null && sJson.Trim() == string.Empty )
        return true;
      // Only arrays and objects pass; a bare scalar such as "42" is reported invalid.
      if( !IsList( sJson, bAllowEmpty ) && !IsObject( sJson, bAllowEmpty ) )
        return false;
      if( !HasValidStructure( sJson, bAllowEmpty ) )
        return false;
      return true;
    }

    /// <summary>
    /// A rough check: brackets are counted as one pool, so "[}" counts as balanced; only quoting
    /// and nesting depth are checked.
    /// </summary>
    private static bool HasValidStructure( string sJson, bool bAllowEmpty )
    {
      if( !IsValidEmptyString( sJson, bAllowEmpty ) )
        return false;

      bool bInString = false;
      bool bEscaped = false;
      int iOpenObjectBraceCount = 0;
      foreach( char c in sJson )
      {
        switch( c )
        {
          case '"':
            // A quote preceded by a backslash keeps the string open; a doubled backslash before a
            // quote is still seen as an escape.
            bInString = bInString == false || bEscaped;
            break;
          case '{':
          case '[':
            if( !bInString )
              ++iOpenObjectBraceCount;
            break;
          case ']':
          case '}':
            if( !bInString )
            {
              --iOpenObjectBraceCount;
              // A closer before any opener means the nesting can never balance, so stop early.
              if( iOpenObjectBraceCount < 0 )
                return false;
            }
            break;
        }
        bEscaped = c == '\\';
      }

      if( bInString )
        return false;
      // A trailing backslash counts as an unfinished escape.
      if( bEscaped )
        return false;
      if( iOpenObjectBraceCount != 0 )
        return false;

      return true;
    }

    /// <summary>
    /// Determines whether the specified JSON is a list.
    /// </summary>
    /// <returns><c>true</c> if the JSON is a list; otherwise, <c>false</c>.</returns>
    /// <param name="sJson">The JSON data.</param>
    /// <param name="bAllowEmpty">If set to <c>true</c>, allow empty data.</param>
    public static bool IsList( string sJson, bool bAllowEmpty = false )
    {
      if( !IsValidEmptyString( sJson, bAllowEmpty ) )
        return false;
      sJson = sJson.Trim();
      return sJson.StartsWith( "[" ) && sJson.EndsWith( "]" );
    }

    /// <summary>
    /// Determines whether the specified JSON is an object.
    /// </summary>
    /// <returns><c>true</c> if the JSON is an object; otherwise, <c>false</c>.</returns>
    /// <param name="sJson">The JSON data.</param>
    /// <param name="bAllowEmpty">If set to <c>true</c>, allow empty data.</param>
    public static bool IsObject( string sJson, bool bAllowEmpty = false )
    {
      if( !IsValidEmptyString( sJson, bAllowEmpty ) )
        return false;
      sJson = sJson.Trim();
      return sJson.StartsWith( "{" ) && sJson.EndsWith( "}" );
    }

    /// <summary>
    /// Determines whether the specified JSON is empty or not.
    /// </summary>
    /// <returns><c>true</c> if the JSON is empty; otherwise, <c>false</c>.</returns>
    /// <param name="sJson">The JSON data.</param>
    /// <param name="bAllowNull">If set to <c>true</c>, consider the data empty even if <c>null</c>.</param>
    public static bool IsEmpty( string sJson, bool bAllowNull = false )
    {
      if( sJson == null )
        return bAllowNull;
      sJson = sJson.Trim();
      return sJson == string.Empty;
    }

    /// <summary>
    /// Returns true when the text may be examined further: not null, and not blank unless blanks
    /// are allowed.
    /// </summary>
    private static bool IsValidEmptyString( string sJson, bool bAllowEmpty )
    {
      if( sJson == null )
        return false;
      sJson = sJson.Trim();
      if( !bAllowEmpty && sJson == string.Empty )
        return false;
      return true;
    }

    #endregion

    #region String Manipulation

    /// <summary>
    /// Indent specified JSON string, so it becomes "pretty" and readable again.
    /// </summary>
    /// <returns>The indented JSON string.</returns>
    /// <param name="sJson">The JSON data.</param>
    /// <param name="iIndentSize">The size of the indent in number of spaces (default: 2).</param>
    public static string Indent( string sJson, int iIndentSize = 2 )
    {
      System.Text.StringBuilder pBuilder = new System.Text.StringBuilder();

      bool bInString = false;
      bool bEscaped = false;
      int iIndentLevel = 0;
      for( int i = 0; i < sJson.Length; i++ )
      {
        char c = sJson[ i ];

        switch( c )
        {
          case '"':
            // Same escape rule as HasValidStructure, so the two agree on where strings end.
            bInString = !bInString | bEscaped;
            pBuilder.Append( c );
            break;
          case ',':
            pBuilder.Append( c );
            if( !bInString )
            {
              pBuilder.Append( Environment.NewLine );
              pBuilder.Append( new string( ' ', iIndentSize * iIndentLevel ) );
            }
            break;
          case '[':
          case '{':
            pBuilder.Append( c );
            if( !bInString )
            {
              ++iIndentLevel;
              pBuilder.Append( Environment.NewLine );
              pBuilder.Append( new string( ' ', iIndentSize * iIndentLevel ) );
            }
            break;
          case ']':
          case '}':
            if( !bInString )
            {
              // Closers dedent before the line break so they line up with the line that opened
              // them; e.g. with size 2, "{"a":1}" becomes "{", "  "a" : 1", "}".
              --iIndentLevel;
              if( iIndentLevel < 0 )
                throw new Exception( string.Format( "Invalid (not openend) close brace in JSON data: position {0}", i + 1 ) );
              pBuilder.Append( Environment.NewLine );
              pBuilder.Append( new string( ' ', iIndentSize * iIndentLevel ) );
            }
            pBuilder.Append( c );
            break;
          case ':':
            if( bInString )
              pBuilder.Append( c );
            else
            {
              pBuilder.Append( ' ' );
              pBuilder.Append( c );
              pBuilder.Append( ' ' );
            }
            break;
          case ' ':
            if( bInString )
              pBuilder.Append( c );
            break;
          case '\r':
          case '\n':
            break;
          default:
            pBuilder.Append( c );
            break;
        }

        bEscaped = c == '\\';
      }

      if( iIndentLevel != 0 )
        throw new JsonException( "Invalid (not closed) braces in JSON data", sJson );

      return pBuilder.ToString();
    }

    #endregion

  }
}
