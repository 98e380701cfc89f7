/*
 * Builds and parses bootloader command messages: one command byte, optionally followed by a
 * parameter block that fills the rest of the payload. HasParameters decides for each command
 * whether parameters belong to it. Both serialization and deserialization enforce that decision
 * and throw BootloaderDataMessageException on a mismatch. The constructor leaves the address out
 * of the CRC for this message type.
 */
using System;
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    [Serializable()]
    public class BootloaderDataMessageException : DssMessageException
    {
        /// <summary>
        /// The text begins by quoting the command, so sMessage must read as a continuation of it,
        /// as in " requires parameters." with its leading space.
        /// </summary>
        public BootloaderDataMessageException(BootloaderDataMessage pSource, string sMessage) : base(pSource, string.Format("Bootloader command \"{0}\" {1}", pSource.Command, sMessage))
        {
        }
    }

    public class BootloaderDataMessage : DssMessage
    {
        public TDssBootloaderCommand Command {get;set;}
        public byte[] MessageData;
    
        internal BootloaderDataMessage(TDssAddress? eAddress = null) : base(TDssMessageType.BootloaderData, eAddress)
        {
            AddressIncludedInCRC = false;
            Command = TDssBootloaderCommand.Undefined;
        }

        /// <summary>
        /// Only the commands listed here take no parameters. Every other value, Undefined included,
        /// is treated as requiring them.
        /// </summary>
        private bool HasParameters()
        {
            switch (Command)
            {
                case TDssBootloaderCommand.AbortStartup:
                case TDssBootloaderCommand.StartApplication:
                case TDssBootloaderCommand.EraseApplication:
                case TDssBootloaderCommand.ReadFlashChecksum:
                case TDssBootloaderCommand.ReadApplicationVersion:
                case TDssBootloaderCommand.BootloaderVersion:
                case TDssBootloaderCommand.FinalizeWrite:
                case TDssBootloaderCommand.EraseSecureSettings:
                case TDssBootloaderCommand.GetHardwareType:
                    return false;
                default:
                    return true;
            }
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Command"] = Command;
            pProperties["Data"] = MessageData;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // This check runs before anything is written, so an unset command never reaches the
            // writer.
            if (Command == TDssBootloaderCommand.Undefined)
                throw new DssMessageMissingRequiredFields(this, "Command cannot be undefined");

            pWriter.WriteByte((byte)Command);

            // The parameter rules are checked only after the command byte has been written, so a
            // throw here leaves that byte already in the writer.
            bool bHasParams = HasParameters();
            if(!bHasParams && MessageData != null)
                throw new BootloaderDataMessageException(this, " can't contain parameters.");
            if (bHasParams && MessageData == null)
                throw new BootloaderDataMessageException(this, " requires parameters.");
            if(bHasParams)
                pWriter.WriteBytes(MessageData);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            Command = pReader.ReadByteEnum<TDssBootloaderCommand>();

            // When a command takes parameters but nothing follows it, MessageData is left as it
            // was rather than cleared.
            int iDataLeft = pReader.UnreadBytes();
            if (!HasParameters())
            {
                if (iDataLeft > 0)
                    throw new BootloaderDataMessageException(this, string.Format(" can't contain parameters ({0} bytes)", iDataLeft));
            }
            else
            {
                if (iDataLeft > 0)
                    MessageData = pReader.ReadByteArray(-1);
            }
        }
    }
}
