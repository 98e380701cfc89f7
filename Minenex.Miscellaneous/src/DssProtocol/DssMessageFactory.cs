/*
 * Builds and parses DSS protocol messages. Deserialize reads the command byte of a raw frame and
 * creates an empty object of the matching message class. That object then parses the bytes itself,
 * and the factory stamps it with the CRC the caller received. Serialize hands encoding back to the
 * message object, and PackMessage wraps a message in nested routed messages, one layer for each
 * address/channel pair along a unit path. The nested static classes are thin constructors, grouped
 * as master commands, slave replies, common messages, control panel messages and a test helper.
 * They hold no state, so they can be called in any order and from any thread that owns its own
 * message objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Miscellaneous.DssProtocol.Messages;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Algorithms;
using Minenex.Miscellaneous.DssProtocol;
using System.Diagnostics;

namespace Minenex.Miscellaneous.DssProtocol
{
    /// <summary>
    /// Stateless entry point for the protocol: its only member data is a compile-time constant, so
    /// every method works purely on its arguments and the message objects it creates or receives.
    /// </summary>
    public static class DssMessageFactory
    {
        /// <summary>
        /// Minimum Depth a unit path needs before PackMessage adds a routing layer. Any shallower
        /// path gets the message back unwrapped, and it is also the stop condition of the recursion
        /// in PackMessage.
        /// </summary>
        private const int RootPathDepth = 2;


        /// <summary>
        /// Encoding is delegated entirely to the message instance, so the byte layout of each type
        /// is defined by its own class and not here. Deserialize below is the counterpart and
        /// expects the same layout, with the command at index 1.
        /// </summary>
        public static byte[] Serialize(DssMessage pMessage)
        {
            return pMessage.Serialize();
        }

        /// <summary>
        /// Parsing happens in two phases. First a blank instance is chosen from the command byte.
        /// Then the instance's own Deserialize reads the full buffer. iCRC is the checksum the
        /// caller received with the frame; it is only used to set the bootloader CRC flag and is
        /// then copied onto the result, and null skips both.
        /// </summary>
        public static DssMessage Deserialize(byte[] pData, byte? iCRC = null)
        {
            // Null and empty input are rejected with argument exceptions before any indexing, so
            // the byte reads below always have at least index 0 available.
            if (pData == null)
                throw new ArgumentNullException("pData");

            // An empty buffer carries no command byte at all, so there is nothing from which to
            // pick a message class.
            if (pData.Length == 0)
                throw new ArgumentException("Unabled to deserialize message: no data given");

            TDssMessageType type = TDssMessageType.Unknown;

            // A frame of exactly one byte has no index 1 to read a command from and is taken as a
            // Poll. For example, a buffer { 0x12 } becomes an EmptyDssMessage of type Poll without
            // any command check.
            if (pData.Length == 1)
                type = TDssMessageType.Poll;
            else
            {
                // The command sits at index 1; index 0 is not inspected here and is left for the
                // message's own parser.
                byte iCommand = pData[1];

                // Only values that are members of TDssMessageType get past this check. An
                // undefined byte such as 10 is reported as "0x0A", because X2 formats it as two
                // uppercase hex digits, and the raw buffer is attached to the exception for
                // diagnosis.
                if (!Enum.IsDefined(typeof(TDssMessageType), iCommand))
                    throw new DssDeserializationException(pData, string.Format("Given command is not defined: 0x{0}", iCommand.ToString("X2")));

                type = (TDssMessageType)iCommand;
            }

            // Stays null only until the switch assigns it; every branch shown creates a new
            // object.
            DssMessage pMessage = null;


            // Maps each message type to a fresh, empty instance of its class. Types that carry no
            // payload share EmptyDssMessage, tagged with the type so they still serialize and
            // report correctly. Adding a new message class requires a case here, or it falls
            // through to the default branch.
            switch (type)
            {
                case TDssMessageType.Poll:
                    pMessage = new EmptyDssMessage(TDssMessageType.Poll);
                    break;

                case TDssMessageType.AnalogStatusReply:
                    pMessage = new AnalogStatusReplyMessage();
                    break;

                case TDssMessageType.BootloaderData:
                    pMessage = new BootloaderDataMessage();
                    break;

                case TDssMessageType.BootloaderDataReply:
                    pMessage = new BootloaderDataReplyMessage();
                    break;

                case TDssMessageType.CrInfoReply:
                    pMessage = new CardReaderInfoReplyMessage();
                    break;

                case TDssMessageType.InitAck:
                    pMessage = new InitAckMessage();
                    break;

                case TDssMessageType.InputStatusReply:
                    pMessage = new InputStatusReplyMessage();
                    break;

                case TDssMessageType.UnitInfoReply:
                    pMessage = new UnitInfoReplyMessage();
                    break;

                case TDssMessageType.Ack:
                    pMessage = new AckMessage();
                    break;

                case TDssMessageType.NAck:
                    pMessage = new NAckMessage();
                    break;

                case TDssMessageType.DebugMessage:
                    pMessage = new DebugMessage();
                    break;

                case TDssMessageType.CpAlarmGetPage:
                    pMessage = new CpGetAlarmPageMessage();
                    break;

                case TDssMessageType.CpAlarmZoneRequest:
                    pMessage = new CpAlarmZoneRequestMessage();
                    break;

                case TDssMessageType.CpAlarmZoneRequestAborted:
                    pMessage = new EmptyDssMessage(TDssMessageType.CpAlarmZoneRequestAborted);
                    break;

                case TDssMessageType.CpRequestText:
                    pMessage = new CpRequestTextMessage();
                    break;

                case TDssMessageType.CpRequestModeEvent:
                    pMessage = new CpRequestModeMessage();
                    break;

                case TDssMessageType.CpAlarmUnsubscribe:
                    pMessage = new EmptyDssMessage(TDssMessageType.CpAlarmUnsubscribe);
                    break;

                case TDssMessageType.CpAlarmGetDetails:
                    pMessage = new CpAlarmGetDetailsMessage();
                    break;

                case TDssMessageType.CpAlarmRequest:
                    pMessage = new CpAlarmRequestMessage();
                    break;

                case TDssMessageType.CpChangePinRequest:
                    pMessage = new CpChangePinRequestMessage();
                    break;

                case TDssMessageType.CpClearanceListRequest:
                    pMessage = new EmptyDssMessage(TDssMessageType.CpClearanceListRequest);
                    break;

                case TDssMessageType.CpSetClearanceRequest:
                    pMessage = new CpSetClearanceRequestMessage();
                    break;

                case TDssMessageType.CpGetListPage:
                    pMessage = new CpGetListPageMessage();
                    break;

                case TDssMessageType.CpStopListPage:
                    pMessage = new CpStopListPageMessage();
                    break;

                case TDssMessageType.CpClearanceListReply:
                    pMessage = new CpClearanceListReplyMessage();
                    break;

                case TDssMessageType.GetUnitInfo:
                    pMessage = new EmptyDssMessage(TDssMessageType.GetUnitInfo);
                    break;

                case TDssMessageType.GetInputStatus:
                    pMessage = new EmptyDssMessage(TDssMessageType.GetInputStatus);
                    break;

                case TDssMessageType.GetAnalogValues:
                    pMessage = new EmptyDssMessage(TDssMessageType.GetAnalogValues);
                    break;

                case TDssMessageType.SetOutputs:
                    pMessage = new SetOutputsMessage();
                    break;

                case TDssMessageType.Init:
                    pMessage = new InitMessage();
                    break;

                case TDssMessageType.Reset:
                    pMessage = new EmptyDssMessage(TDssMessageType.Reset);
                    break;

                case TDssMessageType.GetCRInfo:
                    pMessage = new EmptyDssMessage(TDssMessageType.GetCRInfo);
                    break;

                case TDssMessageType.SetCROutput:
                    pMessage = new SetCrOutputMessage();
                    break;

                case TDssMessageType.Send485Data:
                    // Unlike the other empty messages, this one passes an explicit 0 as the second
                    // constructor argument.
                    pMessage = new EmptyDssMessage(TDssMessageType.Send485Data, 0);
                    break;

                case TDssMessageType.StartBinaryBlobTransfer:
                    pMessage = new StartBinaryBlobTransferMessage();
                    break;

                case TDssMessageType.ContinueBinaryBlobTransfer:
                    pMessage = new ContinueBinaryBlobTransferMessage();
                    break;

                case TDssMessageType.GetBinaryBlobHash:
                    pMessage = new GetBinaryBlobHashMessage();
                    break;

                case TDssMessageType.BinaryBlobHashReply:
                    pMessage = new BinaryBlobHashReplyMessage();
                    break;

                case TDssMessageType.ApplyBinaryBlob:
                    pMessage = new ApplyBinaryBlobMessage();
                    break;

                case TDssMessageType.EnableExtendedStatus:
                    pMessage = new EnableExtendedStatusMessage();
                    break;

                case TDssMessageType.GetExtendedStatus:
                    pMessage = new EmptyDssMessage(TDssMessageType.GetExtendedStatus);
                    break;

                case TDssMessageType.ExtendedStatusReply:
                    pMessage = new ExtendedStatusReplyMessage();
                    break;

                case TDssMessageType.RoutedInit:
                    pMessage = new RoutedInitMessage();
                    break;

                case TDssMessageType.RoutedRequestCapabilities:
                    pMessage = new EmptyDssMessage(TDssMessageType.RoutedRequestCapabilities);
                    break;

                case TDssMessageType.RoutedCapabilities:
                    pMessage = new RoutedCapabilitiesMessage();
                    break;

                case TDssMessageType.RoutedMessage:
                    pMessage = new RoutedMessageMessage();
                    break;

                case TDssMessageType.RoutedReply:
                    pMessage = new RoutedReplyMessage();
                    break;

                case TDssMessageType.RoutedDeviceEvent:
                    pMessage = new RoutedDeviceEventMessage();
                    break;

                case TDssMessageType.RoutedRequestPresentDevices:
                    pMessage = new RoutedRequestPresentDevices();
                    break;

                case TDssMessageType.RoutedRequestPresentDevicesReply:
                    pMessage = new RoutedRequestPresentDevicesReply();
                    break;

                case TDssMessageType.CpConfig:
                    pMessage = new CpConfigMessage();
                    break;

                case TDssMessageType.CpSetMode:
                    pMessage = new CpSetModeMessage();
                    break;

                case TDssMessageType.CpGlobalStatus:
                    pMessage = new CpGlobalStatusMessage();
                    break;

                case TDssMessageType.CpAlarmZoneStatus:
                    pMessage = new CpAlarmZoneStatusMessage();
                    break;

                case TDssMessageType.CpSectionStatus:
                    pMessage = new CpSectionStatusMessage();
                    break;

                case TDssMessageType.CpRequestTextReply:
                    pMessage = new CpTextReplyMessage();
                    break;

                case TDssMessageType.CpAlarmZoneReply:
                    pMessage = new CpAlarmZoneReplyMessage();
                    break;

                case TDssMessageType.CpAlarmPage:
                    pMessage = new CpAlarmPageMessage();
                    break;

                case TDssMessageType.CpAlarmPageInvalidated:
                    pMessage = new CpAlarmPageInvalidatedMessage();
                    break;

                case TDssMessageType.CpAlarmDetails:
                    pMessage = new CpAlarmDetailsMessage();
                    break;

                case TDssMessageType.CpAlarmReply:
                    pMessage = new CpAlarmReplyMessage();
                    break;

                case TDssMessageType.CpSessionStatus:
                    pMessage = new CpSessionStatusMessage();
                    break;

                case TDssMessageType.CpChangePinReply:
                    pMessage = new CpChangePinResultMessage();
                    break;

                case TDssMessageType.CpSetClearanceReply:
                    pMessage = new CpSetClearanceReplyMessage();
                    break;

                case TDssMessageType.CpWalkTestSectionsUpdated:
                    pMessage = new CpWalkTestSectionsUpdatedMessage();
                    break;

                case TDssMessageType.CpListPage:
                    pMessage = new CpListPageMessage();
                    break;

                case TDssMessageType.CpListPageInvalidated:
                    pMessage = new CpListPageInvalidated();
                    break;

                case TDssMessageType.Merged:
                    pMessage = new MergedMessage();
                    break;

                case TDssMessageType.MergedRouted:
                    pMessage = new MergedRoutedMessage();
                    break;

                // The four handshake steps alternate between master and slave frames, and each
                // step has its own class so it can be parsed into its own fields.
                case TDssMessageType.HandshakeMasterOne:
                    pMessage = new HandshakeStepOneMessage();
                    break;

                case TDssMessageType.HandshakeSlaveTwo:
                    pMessage = new HandshakeStepTwoMessage();
                    break;

                case TDssMessageType.HandshakeMasterThree:
                    pMessage = new HandshakeStepThreeMessage();
                    break;

                case TDssMessageType.HandshakeSlaveFour:
                    pMessage = new HandshakeStepFourMessage();
                    break;

                case TDssMessageType.ChunkedStart:
                    pMessage = new ChunkedStartMessage();
                    break;

                case TDssMessageType.ChunkedData:
                    pMessage = new ChunkedDataMessage();
                    break;

                // Any command that is defined in the enum but has no case above becomes an
                // UnknownMessage instead of an exception. A newly added enum member without a case
                // therefore parses silently as unknown.
                default:
                    pMessage = new UnknownMessage();
                    break;
            }

            if (pMessage == null)
                throw new DssDeserializationException(pData, string.Format("Could not deserialize message. Unhandled message type: {0}", type));


            // Without a received CRC there is nothing to compare against, so the bootloader flag
            // keeps whatever default the instance has.
            if (iCRC != null)
            {
                // make sure the correct CRC-calculation is used.

                // bootloader messages won't include the destination address as part of the CRC calculation,
                #region Bootloader CRC

                if ((pMessage.Type == TDssMessageType.BootloaderData) || (pMessage.Type == TDssMessageType.BootloaderDataReply))
                {
                    // The Dallas/Maxim CRC-8 is computed over the entire buffer, including index
                    // 0. If it equals the received value, the flag becomes true; for example, a
                    // computed 0x5C against a received 0x5C gives true, while any other pair gives
                    // false. A mismatch is only recorded in the flag and never raises an error
                    // here.
                    byte iFullCRC = CRC8.DallasMaxim.Checksum(pData);

                    // This flag is set before the instance parses the buffer, so it is already in
                    // place while Deserialize below runs.
                    pMessage.AddressIncludedInCRC = iFullCRC == iCRC;
                }
                #endregion
            }

            // The whole buffer is passed in, command byte included, so each message class parses
            // from the start of the frame.
            pMessage.Deserialize(pData);

            // Assigned after parsing, so the caller's value, or null, replaces anything the
            // instance's own Deserialize may have written to CRC.
            pMessage.CRC = iCRC;

            return pMessage;
        }

        /// <summary>
        /// Turns a flat message plus a unit path into nested RoutedMessageMessage layers. The path
        /// is read in pairs: the current node's Id gives the address of the layer, and its child's
        /// Id gives the channel. The recursion then continues on the grandchild path, so the
        /// innermost layer is built first and the original message ends up deepest. The iChannel
        /// argument does not take part in building the result; each layer's channel always comes
        /// from the path.
        /// </summary>
        public static DssMessage PackMessage(int iChannel, LinkedId pUnitPath, DssMessage pMessage)
        {
            // Base case of the recursion: a path too short to contain both an address and a
            // channel is returned as is, which means a message for a directly reachable unit is
            // sent without any routing wrapper.
            if (pUnitPath.Depth < RootPathDepth)
                return pMessage;

            // Only the root Id is encoded as a DssAddress. The child's Id is used raw as a channel
            // number and never as an address at this level.
            var rootAddress = DssAddress.Encode(pUnitPath.Id);
            var node = pUnitPath.Child;
            // Packing the rest of the path first means the result of the deeper call becomes the
            // payload of this layer. For a path with ids 1, 4, 7 and 9, this layer is addressed to
            // Encode(1) with Channel 4, and its contained message is whatever packing the path 7,
            // 9 produces.
            pMessage = PackMessage(node.Id, node.Child, pMessage);
            return new RoutedMessageMessage(rootAddress)
            {
                Channel = node.Id,
                ContainedMessage = pMessage
            };
        }

        /// <summary>
        /// Factory helpers for commands a master sends. Methods with an optional address leave it
        /// null when omitted, and the non-nullable ones require the caller to name the target unit.
        /// </summary>
        public static class MasterCommands
        {
            /// <summary>
            /// A call with no arguments binds to this parameterless overload, because C# prefers
            /// the candidate without optional parameters. The overload below is picked only when an
            /// address or null is passed explicitly.
            /// </summary>
            public static EmptyDssMessage RoutedRequestCapabilities()
            {
                return new EmptyDssMessage(TDssMessageType.RoutedRequestCapabilities);
            }


            public static EmptyDssMessage RoutedRequestCapabilities(TDssAddress? eAddress = null)
            {
                return new EmptyDssMessage(TDssMessageType.RoutedRequestCapabilities, eAddress);
            }

            /// <summary>
            /// Same overload pairing as RoutedRequestCapabilities: RoutedInit() calls this version,
            /// and passing any address argument selects the nullable overload.
            /// </summary>
            public static RoutedInitMessage RoutedInit()
            {
                return new RoutedInitMessage();
            }

            public static RoutedInitMessage RoutedInit(TDssAddress? eAddress = null)
            {
                return new RoutedInitMessage(eAddress);
            }

            public static RoutedRequestPresentDevices RoutedRequestPresentDevices(TDssAddress? eAddress = null)
            {
                return new RoutedRequestPresentDevices(eAddress);
            }

            public static RoutedMessageMessage RoutedMessage(TDssAddress? eAddress = null)
            {
                return new RoutedMessageMessage(eAddress);
            }

            public static EmptyDssMessage GetUnitInfo(TDssAddress? eAddress = null)
            {
                return new EmptyDssMessage(TDssMessageType.GetUnitInfo, eAddress);
            }


            public static EmptyDssMessage GetInputStatus(TDssAddress? eAddress = null)
            {
                return new EmptyDssMessage(TDssMessageType.GetInputStatus, eAddress);
            }

            public static EmptyDssMessage GetAnalogValues(TDssAddress? eAddress = null)
            {
                return new EmptyDssMessage(TDssMessageType.GetAnalogValues, eAddress);
            }

            public static SetOutputsMessage SetOutputs(TDssAddress? eAddress = null)
            {
                return new SetOutputsMessage(eAddress);
            }

            public static InitMessage Init(TDssAddress? eAddress = null)
            {
                return new InitMessage(eAddress);
            }

            public static EmptyDssMessage Reset(TDssAddress? eAddress = null)
            {
                return new EmptyDssMessage(TDssMessageType.Reset, eAddress);
            }

            public static EmptyDssMessage GetCrInfo(TDssAddress? eAddress = null)
            {
                return new EmptyDssMessage(TDssMessageType.GetCRInfo, eAddress);
            }

            public static BootloaderDataMessage BootloaderData(TDssAddress? eAddress = null)
            {
                return new BootloaderDataMessage(eAddress);
            }

            /// <summary>
            /// Unlike the single-argument overload, the address has no default here, so callers
            /// must pass it, possibly null, whenever they want to set the bootloader command.
            /// </summary>
            public static BootloaderDataMessage BootloaderData(TDssAddress? eAddress, TDssBootloaderCommand eCommand)
            {
                return new BootloaderDataMessage(eAddress) { Command = eCommand };
            }


            public static SetCrOutputMessage SetCrOutput(TDssAddress eAddress)
            {
                return new SetCrOutputMessage(eAddress);
            }

            /// <summary>
            /// The master's random bytes travel with the hash request and are assigned as given;
            /// the reply carries a slave random value and the hash.
            /// </summary>
            public static GetBinaryBlobHashMessage GetBinaryBlobHash(TDssAddress eAddress, byte[] pMasterRnd)
            {
                return new GetBinaryBlobHashMessage(eAddress) { MasterRnd = pMasterRnd };
            }

            /// <summary>
            /// Combines the blob type and a numeric target into one apply command; the factory puts
            /// no range check on iTarget.
            /// </summary>
            public static ApplyBinaryBlobMessage ApplyBinaryBlobMessage(TDssAddress eAddress, TDssBinaryBlobType eType, int iTarget)
            {
                return new ApplyBinaryBlobMessage(eAddress) { BinaryType = eType, TargetAddress = iTarget };
            }


            public static EnableExtendedStatusMessage EnableExtendedStatus(TDssAddress eAddress)
            {
                return new EnableExtendedStatusMessage(eAddress);
            }

            /// <summary>
            /// Returns a sequence object rather than a single message, so the caller drives the
            /// multi-step master side of the handshake with the given address and salt.
            /// </summary>
            public static DssHandshakeMasterSequence HandshakeSequence(TDssAddress eAddress, byte iSalt)
            {
                return new DssHandshakeMasterSequence(eAddress, iSalt);
            }

        }

        /// <summary>
        /// Factory helpers for replies a slave sends back to the master. Most require the replying
        /// unit's address, and the parameterless versions leave it to the message's default.
        /// </summary>
        public static class SlaveReplies
        {
            public static UnitInfoReplyMessage UnitInfoReply()
            {
                return new UnitInfoReplyMessage();
            }


            public static UnitInfoReplyMessage UnitInfoReply(TDssAddress eAddress)
            {
                return new UnitInfoReplyMessage(eAddress);
            }

            /// <summary>
            /// PreviousCRC is filled from the caller's iCommandCrc, and ScramblingIndex is carried
            /// alongside it in the same acknowledgement.
            /// </summary>
            public static InitAckMessage InitAck(TDssAddress eAddress, byte iScramblingIndex, byte iCommandCrc)
            {
                return new InitAckMessage(eAddress) { ScramblingIndex = iScramblingIndex, PreviousCRC = iCommandCrc };
            }

            public static InputStatusReplyMessage InputStatusReplyMessage()
            {
                return new InputStatusReplyMessage();
            }


            public static InputStatusReplyMessage InputStatusReplyMessage(TDssAddress eAddress)
            {
                return new InputStatusReplyMessage(eAddress);
            }

            public static AnalogStatusReplyMessage AnalogStatusReplyMessage(TDssAddress eAddress)
            {
                return new AnalogStatusReplyMessage(eAddress);
            }

            public static BinaryBlobHashReplyMessage BinaryBlobHashReplyMessage(TDssAddress eAddress, byte[] pSlaveRnd, byte[] pHash)
            {
                return new BinaryBlobHashReplyMessage(eAddress) { SlaveRnd = pSlaveRnd, Hash = pHash };
            }

            /// <summary>
            /// ToArray enumerates pStatuses once, right here, so a lazy sequence is evaluated at
            /// creation time. A null sequence throws from ToArray before any message is returned.
            /// </summary>
            public static ExtendedStatusReplyMessage ExtendedStatusReplyMessage(TDssAddress eAddress, IEnumerable<DssExtendedStatus> pStatuses)
            {
                return new ExtendedStatusReplyMessage(eAddress) { Statuses = pStatuses.ToArray() };
            }

            public static BootloaderDataReplyMessage BootloaderDataReply(TDssAddress eAddress, TBootloaderDataReplyResult eResult)
            {
                return new BootloaderDataReplyMessage(eAddress) { Result = eResult };
            }

            public static RoutedCapabilitiesMessage RoutedCapabilities(TDssAddress eAddress, int iChannelCount)
            {
                return new RoutedCapabilitiesMessage(eAddress) { ChannelCount = iChannelCount };
            }

            public static RoutedDeviceEventMessage RoutedDeviceEvent(TDssAddress eAddress)
            {
                return new RoutedDeviceEventMessage(eAddress);
            }

            /// <summary>
            /// This overload embeds a complete sub-message in the routed reply. The one below sets
            /// only ContainedMessageAddress, for replies that name a sub-unit without carrying its
            /// message.
            /// </summary>
            public static RoutedReplyMessage RoutedReply(TDssAddress eAddress, int iChannel, DssMessage pSubMessage)
            {
                return new RoutedReplyMessage(eAddress) { ContainedMessage = pSubMessage, Channel = iChannel };
            }

            public static RoutedReplyMessage RoutedReply(TDssAddress eAddress, int iChannel, TDssAddress eSubAddress)
            {
                return new RoutedReplyMessage(eAddress) { ContainedMessageAddress = eSubAddress, Channel = iChannel };
            }

            public static RoutedRequestPresentDevicesReply RoutedRequestPresentDevicesReply(TDssAddress eAddress)
            {
                return new RoutedRequestPresentDevicesReply(eAddress);
            }

            /// <summary>
            /// Slave counterpart of the master handshake sequence. Besides address and salt it
            /// takes a key index, which is passed straight to the sequence object.
            /// </summary>
            public static DssHandshakeSlaveSequence HandshakeSequence(TDssAddress eAddress, byte iSalt, int iKeyIndex)
            {
                return new DssHandshakeSlaveSequence(eAddress, iSalt, iKeyIndex);
            }

        }

        /// <summary>
        /// Messages that either side may send, including Poll, which Deserialize also produces for
        /// any one-byte frame.
        /// </summary>
        public static class Common
        {
            public static EmptyDssMessage Poll(TDssAddress? eAddress = null)
            {
                return new EmptyDssMessage(TDssMessageType.Poll, eAddress);
            }

            /// <summary>
            /// PreviousCRC takes the CRC of the message being acknowledged, as supplied by the
            /// caller.
            /// </summary>
            public static AckMessage Ack(TDssAddress eAddress, byte iMessageCrc)
            {
                return new AckMessage(eAddress) { PreviousCRC = iMessageCrc };
            }

            public static NAckMessage NAck(TDssAddress eAddress, TDssNAckReason eReason)
            {
                return new NAckMessage(eAddress) { Reason = eReason };
            }

            public static DebugMessage Debug(TDssAddress eAddress, TDssDebugMessageLevel eLevel, string sMessage)
            {
                return new DebugMessage(eAddress) { DebugLevel = eLevel, Message = sMessage };
            }

            /// <summary>
            /// The static type of the argument decides the overload. A sequence typed as
            /// IEnumerable&lt;DssMessage&gt; always produces a MergedMessage, even if every element
            /// is a routed message, while IEnumerable&lt;RoutedMessageBase&gt; selects the
            /// MergedRoutedMessage overload below.
            /// </summary>
            public static MergedMessage Merged(TDssAddress eAddress, IEnumerable<DssMessage> pMessages)
            {
                var pMerged = new MergedMessage(eAddress);
                // The messages are handed over through SetMessages rather than an initializer, so
                // the merged message takes in the whole sequence at creation.
                pMerged.SetMessages(pMessages);

                return pMerged;
            }

            public static MergedRoutedMessage Merged(TDssAddress eAddress, IEnumerable<RoutedMessageBase> pMessages)
            {
                var pMerged = new MergedRoutedMessage(eAddress);
                pMerged.SetMessages(pMessages);

                return pMerged;
            }
        }

        /// <summary>
        /// Control panel messages built on the master side: configuration, status updates, replies
        /// to panel requests and paged list or alarm data, each addressed to a specific panel.
        /// </summary>
        public static class MasterCommandsControlPanel
        {
            public static CpConfigMessage Config(TDssAddress eAddress, ControlPanelConfig pConfig)
            {
                return new CpConfigMessage(eAddress) { ConfigData = pConfig };
            }
            public static CpGlobalStatusMessage GlobalStatus(TDssAddress eAddress, ControlPanelGlobalStatus pStatus)
            {
                return new CpGlobalStatusMessage(eAddress) { Status = pStatus };
            }

            public static CpSessionStatusMessage SessionStatus(TDssAddress eAddress, ControlPanelSessionStatus pStatus)
            {
                return new CpSessionStatusMessage(eAddress) { Status = pStatus };
            }

            /// <summary>
            /// The dictionary is keyed by an int and passed through unchanged as the AlarmZonesInfo
            /// property value.
            /// </summary>
            public static CpAlarmZoneStatusMessage AlarmZoneStatus(TDssAddress eAddress, Dictionary<int, CpAlarmZoneInfo> pAlarmZonesInfo)
            {
                return new CpAlarmZoneStatusMessage(eAddress) { AlarmZonesInfo = pAlarmZonesInfo };
            }

            public static CpAlarmZoneReplyMessage AlarmZoneReply(TDssAddress eAddress, bool bSuccess)
            {
                return new CpAlarmZoneReplyMessage(eAddress) { Succeeded = bSuccess };
            }

            /// <summary>
            /// bAlarmZonesReady is stored as ArmReady, and the section states are passed through as
            /// the given array.
            /// </summary>
            public static CpSectionStatusMessage SectionStatusMessage(TDssAddress eAddress, bool bAlarmZonesReady, ControlPanelSectionState[] pSectionStates)
            {
                return new CpSectionStatusMessage(eAddress) {ArmReady = bAlarmZonesReady, SectionStates = pSectionStates};
            }

            public static CpSetModeMessage SetModeMessage(TDssAddress eAddress, ControlPanelMode pMode)
            {
                return new CpSetModeMessage(eAddress) { Mode = pMode };
            }

            

            public static CpTextReplyMessage TextReply(TDssAddress eAddress)
            {
                return new CpTextReplyMessage(eAddress);
            }

            public static CpAlarmDetailsMessage AlarmDetails(TDssAddress eAddress, CpAlarmDetails pDetails)
            {
                return new CpAlarmDetailsMessage(eAddress) {Details = pDetails};
            }

            /// <summary>
            /// One page of alarm instances. The index identifies which page the statuses belong to,
            /// and its size is whatever array the caller supplies.
            /// </summary>
            public static CpAlarmPageMessage AlarmPage(TDssAddress eAddress, int iPageIndex, CpAlarmInstance[] pStatuses)
            {
                return new CpAlarmPageMessage(eAddress) { PageIndex = iPageIndex, Statuses = pStatuses };
            }


            /// <summary>
            /// bInvalidateFollowing extends the invalidation from iPageIndex to the pages after it,
            /// as opposed to that single page.
            /// </summary>
            public static CpAlarmPageInvalidatedMessage AlarmPageInvalidated(TDssAddress eAddress, int iPageIndex, bool bInvalidateFollowing)
            {
                return new CpAlarmPageInvalidatedMessage(eAddress)
                {PageIndex = iPageIndex, InvalidateFollowing = bInvalidateFollowing};
            }

            public static CpAlarmReplyMessage AlarmReplyMessage(TDssAddress eAddress, int iAlarmID, bool bSuccess)
            {
                return new CpAlarmReplyMessage(eAddress) { AlarmId = iAlarmID, Success = bSuccess };
            }

            public static CpChangePinResultMessage ChangePinReply(TDssAddress eAddress, TCpChangePinResult eResult)
            {
                return new CpChangePinResultMessage(eAddress) { Result = eResult };
            }

            public static CpClearanceListReplyMessage ClearanceListReply(TDssAddress eAddress, CpUserClearance[] pClearances)
            {
                return new CpClearanceListReplyMessage(eAddress) { ClearanceList = pClearances };
            }

            public static CpSetClearanceReplyMessage SetClearanceReply(TDssAddress eAddress, bool bSuccess)
            {
                return new CpSetClearanceReplyMessage(eAddress) { Success = bSuccess };
            }

            public static CpWalkTestSectionsUpdatedMessage WalkTestSections(TDssAddress eAddress, CpWalkTestSection[] pSections)
            {
                return new CpWalkTestSectionsUpdatedMessage(eAddress) {Sections = pSections};
            }

            public static CpListPageMessage ListPage(TDssAddress eAddress, ControlPanelListContainer pContainer)
            {
                return new CpListPageMessage(eAddress) { ContainedList = pContainer };
            }

            /// <summary>
            /// Same invalidation scheme as AlarmPageInvalidated, with an added resource type so
            /// that only the list of that type is affected.
            /// </summary>
            public static CpListPageInvalidated ListPageInvalidated(TDssAddress eAddress, TCpListResourceTypes eListResourceTypes, int iPageIndex, bool bInvalidateFollowing)
            {
                return new CpListPageInvalidated(eAddress) { ResourceType = eListResourceTypes, PageIndex = iPageIndex, InvalidateFollowing = bInvalidateFollowing };
            }
        }

        /// <summary>
        /// Control panel messages built on the panel side: mode and text requests, alarm and
        /// alarm-zone requests, and list paging.
        /// </summary>
        public static class SlaveRepliesControlPanel
        {
            public static CpRequestModeMessage RequestMode(TDssAddress eAddress, TCpRequestMode eMode)
            {
                // The requested mode enum is wrapped in a ControlPanelRequestedMode object before
                // being assigned, so callers pass only the plain mode value.
                return new CpRequestModeMessage(eAddress) { RequestedMode = new ControlPanelRequestedMode(eMode) };
            }

            /// <summary>
            /// Single-resource form: one call to AddRequestedResource with the given type and id.
            /// </summary>
            public static CpRequestTextMessage RequestText(TDssAddress eAddress, TCpResources eType, int iID)
            {
                var pTextMsg = new CpRequestTextMessage(eAddress);
                pTextMsg.AddRequestedResource(eType, iID);

                return pTextMsg;
            }

            /// <summary>
            /// Calls AddRequestedResource once for each element, in enumeration order, all with the
            /// same resource type. An empty sequence yields a text request that asks for nothing,
            /// and repeated ids are each added again.
            /// </summary>
            public static CpRequestTextMessage RequestText(TDssAddress eAddress, TCpResources eType, IEnumerable<int> pIDs)
            {
                var pTextMsg = new CpRequestTextMessage(eAddress);

                foreach(var iID in pIDs)
                    pTextMsg.AddRequestedResource(eType, iID);

                return pTextMsg;
            }

            /// <summary>
            /// Both page size and page index come from the caller; the factory does not validate
            /// either value.
            /// </summary>
            public static CpGetAlarmPageMessage GetAlarmPage(TDssAddress eAddress, int iPageSize, int iPageIndex)
            {
                return new CpGetAlarmPageMessage(eAddress) { PageSize = iPageSize, PageIndex = iPageIndex };
            }

            public static CpAlarmRequestMessage AlarmRequest(TDssAddress eAddress, int iAlarmId, TCpAlarmRequestStatus eStatus)
            {
                return new CpAlarmRequestMessage(eAddress) { AlarmId = iAlarmId, RequestedStatus = eStatus };
            }

            public static CpAlarmZoneRequestMessage AlarmZoneRequest(TDssAddress eAddress)
            {
                return new CpAlarmZoneRequestMessage(eAddress);
            }

            /// <summary>
            /// Unsubscribing carries no payload, so it reuses EmptyDssMessage tagged with
            /// CpAlarmUnsubscribe, matching the case Deserialize uses for that type.
            /// </summary>
            public static EmptyDssMessage AlarmUnSubscribe(TDssAddress eAddress)
            {
                return new EmptyDssMessage(TDssMessageType.CpAlarmUnsubscribe, eAddress);
            }


            public static CpGetListPageMessage GetListPage(TDssAddress eAddress)
            {
                return new CpGetListPageMessage(eAddress);
            }

            public static CpStopListPageMessage StopListPage(TDssAddress eAddress)
            {
                return new CpStopListPageMessage(eAddress);
            }

        }

        /// <summary>
        /// Creates a TestMessage of whatever message type the caller names, with an optional
        /// address that defaults to null.
        /// </summary>
        public static class Test
        {
            public static TestMessage TestMessage(TDssMessageType eMessageType, TDssAddress? eAddress = null)
            {
                return new TestMessage(eMessageType, eAddress);
            }
        }
    }
}
