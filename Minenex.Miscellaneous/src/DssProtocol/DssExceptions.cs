using System;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous.DssProtocol {
  /// <summary>
  /// Base for errors tied to one message; it holds either the parsed message or the raw bytes,
  /// never both.
  /// </summary>
  [Serializable]
  public abstract class DssMessageException: DssProtocolException {
    public readonly DssMessage SourceMessage;
    public readonly byte[ ] SourceData;


    /// <summary>
    /// The message text embeds the source's ToString, so a subclass's data formatting runs while
    /// the exception is being built.
    /// </summary>
    protected DssMessageException(DssMessage pSource, string sMessage, Exception pInnerException = null): base(string.Format("{0}. Source: {1}.", sMessage, pSource != null ? pSource.ToString( ) : "<null>"), pInnerException) {
      SourceMessage = pSource;
      SourceData = null;
    }


    /// <summary>
    /// The raw-bytes form is for input that could not yet be turned into a message object.
    /// </summary>
    protected DssMessageException(byte[ ] pSource, string sMessage, Exception pInnerException): base(string.Format("{0}. Source: {1}.", sMessage, pSource != null ? pSource.ToHexString( ) : "<null>"), pInnerException) {
      SourceMessage = null;
      SourceData = pSource;
    } // End of ctor

  } // End of DssMessageException class


  [Serializable]
  public class InvalidMessageTypeException: DssMessageException {
    public InvalidMessageTypeException(DssMessage pSource, string sMessage = ""): base(pSource, sMessage, null) {

    } // End of ctor

  } // End if InvalidMessageTypeException class


  [Serializable]
  public class InvalidMessageAddressException: DssMessageException {
    public InvalidMessageAddressException(DssMessage pSource, string sMessage = ""): base(pSource, sMessage, null) {

    } // End of ctor

  } // End of InvalidMessageAddressException class


  [Serializable]
  public class UnhandledDssMessageException: DssMessageException {
    /// <summary>
    /// The inner exception's text is appended to the message, and the exception itself is still
    /// kept as InnerException.
    /// </summary>
    public UnhandledDssMessageException(DssMessage pSource, string sMessage = "", Exception pInnerException = null): base(pSource, string.Format("{0}: {1}", sMessage, pInnerException != null ? pInnerException.Message : ""), pInnerException) {
    } // End of ctor

  } // End of UnhandledDssMessageException class


  [Serializable]
  public class InvalidDssMessageLengthException: DssMessageException {
    public InvalidDssMessageLengthException(DssMessage pSource, string sMessage = "", Exception pInnerException = null): base(pSource, sMessage, pInnerException) {

    } // End of ctor

  } // End of InvalidDssMessageLengthException class


  [Serializable]
  public class DssMessageMissingRequiredFields: DssMessageException {
    public DssMessageMissingRequiredFields(DssMessage pSource, string sMessage = "", Exception pInnerException = null): base(pSource, sMessage, pInnerException) {

    } // End of ctor

  } // End of DssMessageMissingRequiredFields class


  [Serializable]
  public class DssMessageInvalidValue: DssMessageException {
    public DssMessageInvalidValue(DssMessage pSource, string sMessage = "", Exception pInnerException = null): base(pSource, sMessage, pInnerException) {

    } // End of ctor

  } // End of DssMessageInvalidValue class


  [Serializable]
  public class DssSerializationException: DssMessageException {
    public DssSerializationException(DssMessage pSource, string sMessage, Exception pInnerException = null): base(pSource, sMessage, pInnerException) {
    } // End of ctor

  } // End of DssSerializationException class


  [Serializable]
  public class DssDeserializationException: DssMessageException {
    /// <summary>
    /// This is the only subclass built from raw bytes; all the others carry a DssMessage.
    /// </summary>
    public DssDeserializationException(byte[ ] pData, string sMessage, Exception pInnerException = null): base(pData, sMessage, pInnerException) {
    } // End of ctor

  } // End of DssDeserializationException class

} // End of Minenex.Miscellaneous.DssProtocol namespace
