/*
 * Base for messages that pack a queue of inner messages into one body. Each inner message is
 * written as a one-byte length followed by the bytes from SerializeSingleMessage. Reading repeats
 * length-then-bytes until the body is used up and hands each slice to DeserializeSingleMessage.
 * Subclasses set the byte form and the accepted messages through the virtual hooks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Algorithms;
using Minenex.Tools.Extensions;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	[Serializable]
	public class InvalidDssMergedMessageException : DssMessageException
	{
		public InvalidDssMergedMessageException(DssMessage pSource, string sMessage) : base(pSource, sMessage, null)
		{
		}
	}

	public abstract class MergedMessageBase<T> : DssMessage where T : DssMessage
	{
		private Queue<T> m_pMessages = new Queue<T>();

		protected MergedMessageBase(TDssMessageType eType, TDssAddress? eAddress = null) : base(eType, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			string sMessages;

			if(m_pMessages.Count == 0)
			{
				sMessages = "<none>";
			}
			else
			{
				var pMessages = new List<string>();

				foreach(var pMessage in m_pMessages)
					pMessages.Add(pMessage.ToString());

				sMessages = string.Join(", ", pMessages.ToArray());
			}

			pProperties["Messages"] = sMessages;
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			foreach(var pMessage in m_pMessages)
			{
				byte[] pData = SerializeSingleMessage(pMessage);
				int iLength = pData.Length;

				// The length takes a single byte, so each inner record must be 255 bytes or fewer
				// to be described by it. Example: inner records of 3 and 5 bytes give 03, the
				// three bytes, 05, then the five bytes.
				pWriter.WriteByte(iLength);
				pWriter.WriteBytes(pData);
			}
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			while(pReader.UnreadBytes() > 0)
			{
				var iMessageDataLength = pReader.ReadByte();
				var pMessageData = (pReader.ReadByteArray(iMessageDataLength));
				var pMessage = DeserializeSingleMessage(pMessageData);

				// The default DeserializeSingleMessage returns null when the factory result is not
				// a T, and such records are skipped.
				if(pMessage != null)
				{
					m_pMessages.Enqueue(pMessage);
				}
			}
		}

		public void AddMessage(T pMessage)
		{
			// Null or rejected messages throw before anything is queued; MessageAdded runs only
			// after the message is in the queue.
			if(pMessage == null || !IsValidMessage(pMessage))
				throw new InvalidDssMergedMessageException(this, string.Format("Message type not supported to be merged: {0}", pMessage));

			m_pMessages.Enqueue(pMessage);
			MessageAdded(pMessage);
		}

		public void SetMessages(IEnumerable<T> pMessages)
		{
			// If a later message is rejected, the messages added before it stay queued.
			m_pMessages.Clear();

			foreach(var pMessage in pMessages)
				AddMessage(pMessage);
		}

		protected virtual bool IsValidMessage(T pMessage)
		{
			return true;
		}

		protected virtual void MessageAdded(T pMessage)
		{
		}

		protected virtual byte[] SerializeSingleMessage(T pMessage)
		{
			return pMessage.Serialize();
		}

		protected virtual T DeserializeSingleMessage(byte[] pData)
		{
			return DssMessageFactory.Deserialize(pData) as T;
		}

		public IEnumerable<T> Messages{get{return m_pMessages;}}
	}
}
