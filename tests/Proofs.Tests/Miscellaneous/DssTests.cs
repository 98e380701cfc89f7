/*
 * Tests the DSS protocol classes: building messages through the factories, serializing them to
 * bytes, checksumming, and parsing them back, plus routing, merging, chunking, address encoding,
 * scrambling and binary blob transfer. RoundTrip is the shared check: it serializes a message,
 * appends a CRC8, parses the bytes back and demands the same bytes, text, type and CRC, then hands
 * back the parsed copy for field checks. Other tests build frames by hand to check exact wire
 * layouts and to check that bad frames are refused with specific exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Minenex.Miscellaneous.DssProtocol;
using Minenex.Miscellaneous.DssProtocol.Messages;
using Minenex.Tools.Algorithms;
using Minenex.Tools.DataStructures;
using Xunit;
using Master = Minenex.Miscellaneous.DssProtocol.DssMessageFactory.MasterCommands;
using Slave = Minenex.Miscellaneous.DssProtocol.DssMessageFactory.SlaveReplies;
using Common = Minenex.Miscellaneous.DssProtocol.DssMessageFactory.Common;
using CpMaster = Minenex.Miscellaneous.DssProtocol.DssMessageFactory.MasterCommandsControlPanel;
using CpSlave = Minenex.Miscellaneous.DssProtocol.DssMessageFactory.SlaveRepliesControlPanel;

namespace Proofs.Tests.Miscellaneous
{
    public class DssTests
    {
        /// <summary>
        /// Every message in these tests uses this one address; it shows up on the wire as the byte
        /// 0x2D.
        /// </summary>
        const TDssAddress A = TDssAddress.Address3;

        // Serialize, checksum, deserialize through the factory; the copy must give the same bytes
        // and the same fields (ToString lists every field of a message).
        static T RoundTrip<T>(T pMessage) where T : DssMessage
        {
            byte[] pBytes = pMessage.Serialize();
            // With true, the checksum covers the whole frame including the address byte.
            byte[] pFrame = DssMessage.AppendChecksum(pBytes, true);
            Assert.Equal(pBytes.Length + 1, pFrame.Length);
            // The appended byte must be the CRC8 Dallas/Maxim checksum of every serialized byte.
            Assert.Equal(CRC8.DallasMaxim.Checksum(pBytes), pFrame[pBytes.Length]);
            // The checksum is passed in separately so the parsed message can keep it in its CRC
            // field.
            DssMessage pBack = DssMessageFactory.Deserialize(pBytes, pFrame[pBytes.Length]);
            Assert.Equal(pFrame[pBytes.Length], pBack.CRC);
            Assert.Equal(pBytes, pBack.Serialize());
            Assert.Equal(pMessage.ToString(), pBack.ToString());
            Assert.Equal(pMessage.GetType(), pBack.GetType());
            // The cast cannot fail because the previous line has already asserted that the types
            // match.
            return (T)pBack;
        }

        [Fact]
        public void Messages_RoundTripThroughTheFactory()
        {
            // Wire layout of a few, checked by hand: address, type, little-endian fields, strings.
            Assert.Equal(new byte[] { 0x2D }, Common.Poll(A).Serialize());
            // An Ack holds the address, the type byte 0xA1, and the one byte passed in, here 0x42.
            Assert.Equal(new byte[] { 0x2D, 0xA1, 0x42 }, Common.Ack(A, 0x42).Serialize());
            // The level byte for Warning is 2 and the text ends with a zero byte.
            Assert.Equal(new byte[] { 0x2D, 0xDE, 0x02, (byte)'h', (byte)'i', 0 }, Common.Debug(A, TDssDebugMessageLevel.Warning, "hi").Serialize());
            var pText = CpMaster.TextReply(A);
            pText.ResourceType = TCpResources.Section; pText.ResourceId = 0x01020304; pText.ResourceValue = "Ab";
            // The resource id 0x01020304 is written low byte first as 4 3 2 1, and the text, being
            // the last field, carries no zero terminator.
            Assert.Equal(new byte[] { 0x2D, 0xB6, 0x02, 4, 3, 2, 1, (byte)'A', (byte)'b' }, pText.Serialize());
            Assert.Equal("Ab", RoundTrip(pText).ResourceValue);
            // Checksum without the address covers bytes from index 1 on.
            Assert.Equal(CRC8.DallasMaxim.Checksum(new byte[] { 0xA1, 0x42 }), DssMessage.AppendChecksum(new byte[] { 0x2D, 0xA1, 0x42 }, false)[3]);

            // Each RoundTrip below checks the full message; the assert after it picks out one
            // field to show it was read back into the right property.
            Assert.Equal(TDssMessageType.Poll, RoundTrip(Common.Poll(A)).Type);
            Assert.Equal(TDssNAckReason.BadCRC, RoundTrip(Common.NAck(A, TDssNAckReason.BadCRC)).Reason);
            Assert.Equal("hi", RoundTrip(Common.Debug(A, TDssDebugMessageLevel.Warning, "hi")).Message);
            Assert.Equal(TDssMessageType.GetUnitInfo, RoundTrip(Master.GetUnitInfo(A)).Type);
            // Two outputs are set so that output 1 is checked against a value different from
            // output 0.
            var pOutputs = Master.SetOutputs(A); pOutputs.SetOutput(0, 7); pOutputs.SetOutput(1, 9);
            Assert.Equal(9, RoundTrip(pOutputs).GetOutputValue(1));
            var pUnit = Slave.UnitInfoReply(A);
            pUnit.HardwareType = TDssHwType.DSSDoor; pUnit.Version = new Version(3, 12); pUnit.InputCount = 4; pUnit.OutputCount = 2;
            pUnit.SerialNumber = new byte[] { 1, 2, 3 }; pUnit.BuildDate = new DateTime(2019, 11, 28, 23, 59, 0);
            Assert.Equal(new DateTime(2019, 11, 28, 23, 59, 0), RoundTrip(pUnit).BuildDate);
            // The last argument of InitAck is the one stored as PreviousCRC.
            Assert.Equal(0x11, RoundTrip(Slave.InitAck(A, 3, 0x11)).PreviousCRC);
            Assert.Equal(TBootloaderDataReplyResult.InvalidParameters, RoundTrip(Slave.BootloaderDataReply(A, TBootloaderDataReplyResult.InvalidParameters)).Result);

            // Control panel: configuration, statuses, modes, alarms, lists.
            var pConfig = RoundTrip(CpMaster.Config(A, new ControlPanelConfig { Language = TCpLanguage.sv, LaymansTerms = true, Modes = TCpModeReported.CardReader, BacklightMaxLevel = 90, BacklightDimLevel = 10, VolumeLevel = 5, ScreenSaver = TCpScreenSaver.Image, GlobalSettingsFlags = TCpGlobalSettingsFlags.DisableMifareReader })).ConfigData;
            Assert.Equal(TCpLanguage.sv, pConfig.Language);
            Assert.True(pConfig.LaymansTerms);
            // Whole seconds are used, so an exact DateTime match is expected after the round trip.
            var dtNow = new DateTime(2024, 5, 6, 7, 8, 9);
            Assert.Equal(dtNow, RoundTrip(CpMaster.GlobalStatus(A, new ControlPanelGlobalStatus { CurrentTime = dtNow, GlobalStatus = TCpAlarmSumStatus.Armed, NewAlarmCount = 3, AcknowledgedAlarmCount = 1 })).Status.CurrentTime);
            RoundTrip(CpMaster.SessionStatus(A, new ControlPanelSessionStatus { SessionStatus = TCpAlarmSumStatus.Disarmed, NewAlarmCount = 2, NextEventAt = dtNow, NextEventType = TCpAlarmZoneTimeoutType.Entry }));
            // Setting every field of the zone record means CompareTo below checks all of them, not
            // just the defaults.
            var pZones = new Dictionary<int, CpAlarmZoneInfo> { [5] = new CpAlarmZoneInfo { State = TCpAlarmZoneState.Armed, StatusFlags = TCpAlarmZoneStatusFlag.AutoArm, TimeoutTimestamp = dtNow, TimeoutType = TCpAlarmZoneTimeoutType.Prewarning } };
            // A CompareTo result of 0 means the parsed record for zone 5 matches the original.
            Assert.Equal(0, pZones[5].CompareTo(RoundTrip(CpMaster.AlarmZoneStatus(A, pZones)).AlarmZonesInfo[5]));
            // Zone records longer than the 11 bytes read are skipped to their end.
            pZones[6] = pZones[5];
            // Byte 2 of this frame is the size of each zone record, and every record that follows
            // is 11 bytes long.
            byte[] pZoneBytes = CpMaster.AlarmZoneStatus(A, pZones).Serialize();
            // The size byte is raised to 12 and each 11-byte record gets one zero byte after it,
            // so the parser must step over one unknown byte per record.
            byte[] pLonger = pZoneBytes.Take(2).Append((byte)12).Concat(pZoneBytes.Skip(3).Take(11)).Append((byte)0).Concat(pZoneBytes.Skip(14)).Append((byte)0).ToArray();
            // Both zone ids still come out, so the padding after zone 5 was skipped and did not
            // shift the zone 6 record.
            Assert.Equal(new[] { 5, 6 }, ((CpAlarmZoneStatusMessage)DssMessageFactory.Deserialize(pLonger)).AlarmZonesInfo.Keys);
            Assert.True(RoundTrip(CpMaster.AlarmZoneReply(A, true)).Succeeded);
            var pSections = RoundTrip(CpMaster.SectionStatusMessage(A, true, new[] { new ControlPanelSectionState { Id = 8, Tamper = true } })).SectionStates;
            // Only Tamper was set, so Alarm must come back false rather than picking up a
            // neighbouring bit.
            Assert.True(pSections[0].Tamper && !pSections[0].Alarm);
            var pModes = new ControlPanelMode[] {
                ControlPanelModeParameters.CardReader(ControlPanelCardReaderMode.TCpMessage.Card, 30),
                ControlPanelModeParameters.ControlPanelEnterCard(ControlPanelEnterCardMode.TCpMessage.InvalidCard, 20, 4),
                ControlPanelModeParameters.Session(60, TCpLanguage.en, TCpSessionEnabledFunctions.ChangePin, new[] { new ControlPanelSessionMode.ControlPanelAlarmZoneDescription { ID = 2, Permissions = 3 } }),
                ControlPanelModeParameters.LoggedOut(ControlPanelLoggedOutMode.TCpReason.ConnectionEstablished),
                ControlPanelModeParameters.Notification("Door open", 5),
                ControlPanelModeParameters.WalkTest() };
            // Each mode type must parse back as the same concrete class, so the mode type on the
            // wire selects the right parser.
            foreach (var pMode in pModes)
                Assert.IsType(pMode.GetType(), RoundTrip(CpMaster.SetModeMessage(A, pMode)).Mode);
            // The instance date is stored as a string, and the round trip keeps it as text.
            var pInstance = new CpAlarmInstance { Id = 77, Priority = 2, Status = TCpAlarmInstanceStatus.Active | TCpAlarmInstanceStatus.New, AlarmType = TCpAlarmInstanceType.Intrusion, Date = "2024-05-06", Count = 3 };
            var pDetails = RoundTrip(CpMaster.AlarmDetails(A, new CpAlarmDetails { AlarmInstance = pInstance, Actions = TCpAlarmActions.AllowClose, Event = "Zone 1", Message = "Intruder", AlarmZones = new[] { 1, 2 } })).Details;
            Assert.Equal(new[] { "2024-05-06", "Zone 1", "Intruder" }, new[] { pDetails.AlarmInstance.Date, pDetails.Event, pDetails.Message });
            Assert.Equal(new[] { 1, 2 }, pDetails.AlarmZones);
            // The second of two identical entries is checked, so the status survives a multi-entry
            // page and combined flags stay intact.
            Assert.Equal(TCpAlarmInstanceStatus.Active | TCpAlarmInstanceStatus.New, RoundTrip(CpMaster.AlarmPage(A, 1, new[] { pInstance, pInstance })).Statuses[1].Status);
            RoundTrip(CpMaster.AlarmPageInvalidated(A, 4, true));
            Assert.Equal(99, RoundTrip(CpMaster.AlarmReplyMessage(A, 99, true)).AlarmId);
            RoundTrip(CpMaster.ChangePinReply(A, TCpChangePinResult.InvalidNewPin));
            Assert.True(RoundTrip(CpMaster.ClearanceListReply(A, new[] { new CpUserClearance { Id = 6, AllowLogin = true } })).ClearanceList[0].AllowLogin);
            RoundTrip(CpMaster.SetClearanceReply(A, false));
            Assert.Equal(3, RoundTrip(CpMaster.WalkTestSections(A, new[] { new CpWalkTestSection(12, 3) { FirstTriggeredAt = dtNow } })).Sections[0].InstanceCount);
            // ItemSize comes from the item class, so the container knows how many bytes each item
            // takes.
            var pList = new ControlPanelListContainer(TCpListResourceTypes.Sections) { PageIndex = 1, TotalItemCount = 9, ItemSize = ControlPanelSectionItem.ItemSize };
            pList.Items.Add(new ControlPanelSectionItem(44, TCpSectionStatus.Isolated));
            // Items come back typed by the list's resource type, which is why the cast to a
            // section item works.
            Assert.Equal(44, ((ControlPanelSectionItem)RoundTrip(CpMaster.ListPage(A, pList)).ContainedList.Items[0]).SectionId);
            RoundTrip(CpMaster.ListPageInvalidated(A, TCpListResourceTypes.Sections, 2, false));
            var pRequested = RoundTrip(CpSlave.RequestMode(A, TCpRequestMode.ControlPanel)).RequestedMode;
            Assert.Equal(TCpRequestMode.ControlPanel, pRequested.Mode);
            Assert.Equal(2, RoundTrip(CpSlave.RequestText(A, TCpResources.AlarmZone, new[] { 1, 2 })).Requests.Count);
            Assert.Equal(3, RoundTrip(CpSlave.GetAlarmPage(A, 8, 3)).PageIndex);
            Assert.Equal(TCpAlarmRequestStatus.Closed, RoundTrip(CpSlave.AlarmRequest(A, 5, TCpAlarmRequestStatus.Closed)).RequestedStatus);
            // This request is filled through its properties after creation, not through factory
            // arguments.
            var pZoneRequest = CpSlave.AlarmZoneRequest(A); pZoneRequest.AlarmZoneIds = new[] { 4, 5 }; pZoneRequest.RequestType = TControlPanelAlarmZoneRequestType.Disarm;
            Assert.Equal(new[] { 4, 5 }, RoundTrip(pZoneRequest).AlarmZoneIds);
            // ListTypeData depends on the resource type, and it must come back as the section
            // variant with its zone list.
            var pGetList = CpSlave.GetListPage(A); pGetList.ResourceType = TCpListResourceTypes.Sections; pGetList.ItemsPerPage = 4; pGetList.ListTypeData = new CpListSectionTypeData { AlarmZones = new List<int> { 7 } };
            Assert.Equal(new[] { 7 }, ((CpListSectionTypeData)RoundTrip(pGetList).ListTypeData).AlarmZones);
            RoundTrip(CpSlave.StopListPage(A));
        }

        [Fact]
        public void Messages_RefuseBadFrames()
        {
            // Undefined command, leftover bytes, missing bytes, missing fields, no address.
            Assert.Throws<DssDeserializationException>(() => DssMessageFactory.Deserialize(new byte[] { 0x2D, 0x01 }));
            // A complete Ack plus one trailing byte is refused with a length error.
            Assert.Throws<InvalidDssMessageLengthException>(() => DssMessageFactory.Deserialize(new byte[] { 0x2D, 0xA1, 0x42, 0x00 }));
            // An Ack with no data byte is refused with a different exception from the one for
            // extra bytes.
            Assert.Throws<UnhandledDssMessageException>(() => DssMessageFactory.Deserialize(new byte[] { 0x2D, 0xA1 }));
            // A text reply whose resource fields were never set cannot be serialized.
            Assert.Throws<DssMessageMissingRequiredFields>(() => CpMaster.TextReply(A).Serialize());
            // A message built without an address is refused when it is serialized.
            Assert.Throws<InvalidMessageAddressException>(() => Master.GetUnitInfo().Serialize());
            // A type byte of 0 is Unknown and kept with its raw payload; an Unknown message takes a
            // frame of any type, a typed one only its own.
            var pUnknown = Assert.IsType<UnknownMessage>(DssMessageFactory.Deserialize(new byte[] { 0x2D, 0x00, 5, 6 }));
            // Only the bytes after the address and type byte are kept as data.
            Assert.Equal(new byte[] { 5, 6 }, pUnknown.Data);
            // An Unknown message will parse an Ack frame, and its data becomes that frame's
            // payload.
            pUnknown.Deserialize(new byte[] { 0x2D, 0xA1, 0x42 });
            Assert.Equal(new byte[] { 0x42 }, pUnknown.Data);
            // An Ack refuses a frame whose type byte belongs to another message.
            Assert.Throws<DssDeserializationException>(() => Common.Ack(A, 1).Deserialize(new byte[] { 0x2D, 0xA3, 0x01 }));
            // Non-terminated text as the last field reads to the end; a flag byte with no enum name
            // passes through.
            Assert.Equal("ok", ((DebugMessage)DssMessageFactory.Deserialize(new byte[] { 0x2D, 0xDE, 0x01, (byte)'o', (byte)'k' })).Message);
            // The status byte 0xFF matches no named flag combination, yet it is kept as it is
            // instead of raising an error.
            Assert.Equal((TCpAlarmInstanceStatus)0xFF, ((CpAlarmPageMessage)DssMessageFactory.Deserialize(new byte[] { 0x2D, 0xB8, 0, 0, 7, 1, 0, 0, 0, 2, 0xFF, 1, (byte)'d', 0 })).Statuses[0].Status);
        }

        [Fact]
        public void Routing_MergingAndChunking()
        {
            // Path 1/2/3: routed to unit 1, channel 2, inside it routed to unit 2, channel 3.
            DssMessage pInner = Common.Ack(DssAddress.Encode(3), 0x55);
            // The path's first hop gives the outer address and channel; the rest of the path is
            // wrapped inside it.
            var pPacked = Assert.IsType<RoutedMessageMessage>(DssMessageFactory.PackMessage(0, new LinkedId(1, 2, 3), pInner));
            Assert.Equal((DssAddress.Encode(1), 2), (pPacked.Address, pPacked.Channel));
            var pBack = RoundTrip(pPacked);
            // Unwrapping every routing layer must give back the same bytes as the original Ack.
            Assert.Equal(pInner.Serialize(), pBack.GetInnerMostMessage().Serialize());
            // With a one-element path there is nothing to route, so the same instance comes back
            // unwrapped.
            Assert.Same(pInner, DssMessageFactory.PackMessage(0, new LinkedId(1), pInner));
            // A routed reply that names only an address, and one carrying a poll.
            Assert.Equal(DssAddress.Encode(4), RoundTrip(Slave.RoutedReply(A, 1, DssAddress.Encode(4))).ContainedMessageAddress);
            // A routed reply can also carry a whole message, here a poll, instead of just an
            // address.
            Assert.Equal(TDssMessageType.Poll, RoundTrip(Slave.RoutedReply(A, 1, Common.Poll(DssAddress.Encode(2)))).ContainedMessage.Type);

            // Merged messages: each entry keeps its type, the container's address comes back.
            var pMerged = RoundTrip(Common.Merged(A, new DssMessage[] { Common.Ack(A, 1), Common.NAck(A, TDssNAckReason.BadCRC) }));
            // The merged container keeps the order and type of its entries.
            Assert.Equal(new[] { TDssMessageType.Ack, TDssMessageType.NAck }, pMerged.Messages.Select(m => m.Type));
            // Parsed entries take the container's address.
            Assert.All(pMerged.Messages, m => Assert.Equal(A, m.Address));
            // Merging refuses an entry whose address differs from the container's.
            Assert.Throws<InvalidDssMergedMessageException>(() => Common.Merged(A, new DssMessage[] { Common.Ack(TDssAddress.Address1, 1) }));
            var pMergedRouted = RoundTrip(Common.Merged(A, new RoutedMessageBase[] { Slave.RoutedReply(A, 1, Common.Ack(DssAddress.Encode(5), 9)), Slave.RoutedReply(A, 2, DssAddress.Encode(6)) }));
            // Routed replies can be merged too, and each keeps its own channel.
            Assert.Equal(new[] { 1, 2 }, pMergedRouted.Messages.Select(m => m.Channel));
            Assert.Equal(TDssMessageType.Ack, pMergedRouted.Messages.First().ContainedMessage.Type);

            // Chunking: a merged message of two debug texts (over 100 bytes) split into a start chunk
            // (60 bytes) and a data chunk.
            var pText = Common.Merged(A, new DssMessage[] { Common.Debug(A, TDssDebugMessageLevel.Error, new string('x', 50)), Common.Debug(A, TDssDebugMessageLevel.Error, new string('y', 50)) });
            // The address byte is dropped; the chunk checksum and length cover only the rest.
            byte[] pPayload = pText.Serialize().Skip(1).ToArray();
            // The CRC16 CCITT of the payload goes into the start chunk, high byte first.
            ushort iCrc = CRC16.CCITT.Checksum(pPayload);
            // The start frame holds the address, type 0x15, a zero byte, the payload length as one
            // byte, the two CRC bytes, and the first 60 payload bytes.
            byte[] pStartFrame = new byte[] { (byte)A, 0x15, 0, (byte)pPayload.Length, (byte)(iCrc >> 8), (byte)iCrc }.Concat(pPayload.Take(60)).ToArray();
            var pStart = Assert.IsType<ChunkedStartMessage>(RoundTrip(Assert.IsType<ChunkedStartMessage>(DssMessageFactory.Deserialize(pStartFrame))));
            // The data chunk, type 0x16, carries every payload byte after the first 60.
            var pChunk = Assert.IsType<ChunkedDataMessage>(DssMessageFactory.Deserialize(new byte[] { (byte)A, 0x16 }.Concat(pPayload.Skip(60)).ToArray()));
            // AddChunk puts the pieces back together and returns the full merged message, whose
            // text matches the original.
            Assert.Equal(pText.ToString(), pStart.AddChunk(pChunk).ToString());
            // A wrong checksum or too much data is refused.
            pStartFrame[4] ^= 0xFF;
            // Flipping the CRC's high byte still parses, because the checksum is only checked when
            // the data is put back together.
            var pBadStart = (ChunkedStartMessage)DssMessageFactory.Deserialize(pStartFrame);
            Assert.Throws<InvalidDssChunkedMessageException>(() => pBadStart.AddChunk(pChunk));
            // pStart has already taken this chunk, so taking it again would go past the stated
            // length and is refused.
            Assert.Throws<InvalidDssChunkedMessageException>(() => pStart.AddChunk(pChunk));
        }

        [Fact]
        public void Address_EncodesAndDecodes()
        {
            // Unit numbers do not map to the enum member of the same number: 3 encodes as
            // Address4, and 0 encodes as the raw value 0x0F.
            Assert.Equal(TDssAddress.Address4, DssAddress.Encode(3));
            Assert.Equal((TDssAddress)0x0F, DssAddress.Encode(0));
            // Every unit number from 0 to 15 must decode back to itself.
            for (byte i = 0; i < 16; i++)
                Assert.Equal(i, DssAddress.Decode(DssAddress.Encode(i)));
            // EncodeByte returns 0x11 unchanged.
            Assert.Equal(0x11, DssAddress.EncodeByte(0x11));
            // 0x10 is one past the highest unit number, 15, and is refused.
            Assert.Throws<InvalidOperationException>(() => DssAddress.Encode(0x10));
            // 0x3D is not a valid encoded address byte, so decoding it throws.
            Assert.Throws<InvalidOperationException>(() => DssAddress.DecodeByte(0x3D));
            Assert.Equal("Address 4", DssAddress.AddressToString(TDssAddress.Address4));
        }

        [Fact]
        public void Scrambling_IsItsOwnInverse()
        {
            // 300 bytes is more than 256, so a table of 256 entries has to wrap around during
            // scrambling.
            byte[] pData = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            foreach (int iTable in new[] { 0, 3, 4 })
            {
                Assert.True(DssScrambling.TableLength(iTable) >= 256);
                // The offset computed from the two values must fall inside the chosen table.
                int iOffset = DssScrambling.CalculateScramblingOffset(iTable, 255, 17);
                Assert.InRange(iOffset, 0, DssScrambling.TableLength(iTable) - 1);
                // ScrambleData moves its offset forward through ref, so copies keep the start
                // offset for the inverse call and the final check.
                int iStart = iOffset, iBack = iOffset;
                byte[] pScrambled = DssScrambling.ScrambleData(iTable, pData, ref iOffset);
                Assert.NotEqual(pData, pScrambled);
                // Scrambling again from the same start offset restores the original, so one call
                // does both jobs.
                Assert.Equal(pData, DssScrambling.ScrambleData(iTable, pScrambled, ref iBack));
                // The offset moves forward by one per byte and wraps at the table length.
                Assert.Equal((iStart + 300) % DssScrambling.TableLength(iTable), iOffset);
            }
            // Tables 0 to 2 are one table; 3 and 4 differ from it.
            int iA = 5, iB = 5, iC = 5;
            // Each call moves its own counter forward, so iA is 305 after this line and the next
            // call on table 0 starts later than the call on table 3.
            Assert.Equal(DssScrambling.ScrambleData(0, pData, ref iA), DssScrambling.ScrambleData(2, pData, ref iB));
            Assert.NotEqual(DssScrambling.ScrambleData(0, pData, ref iA), DssScrambling.ScrambleData(3, pData, ref iC));
            // For table 0, the values 0 and 5 give an offset of 0.
            Assert.Equal(0, DssScrambling.CalculateScramblingOffset(0, 0, 5));
            // There is no table 5, so asking for its length throws.
            Assert.Throws<DssScramblingException>(() => DssScrambling.TableLength(5));
            Assert.False(DssScrambling.MessageScrambled(TDssMessageType.Poll));
            // Control panel configuration messages are scrambled and polls are not.
            Assert.True(DssScrambling.MessageScrambled(TDssMessageType.CpConfig));
        }

        [Fact]
        public void BinaryBlobs_SplitIntoTransferMessages()
        {
            // 120 bytes needs a start message and two continue messages when each carries up to 50
            // bytes.
            byte[] pBlob = Enumerable.Range(0, 120).Select(i => (byte)i).ToArray();
            // Each transfer message is run through RoundTrip, so the checks below see parsed
            // copies.
            var pMessages = DssBinaryBlobTransfer.GetMessages(A, new DssBinaryBlobCardReaderConfiguration(2, pBlob)).Select(RoundTrip).ToList();
            var pStart = Assert.IsType<StartBinaryBlobTransferMessage>(pMessages[0]);
            Assert.Equal((TDssBinaryBlobType.CardReaderConfiguration, 2, 120), (pStart.BinaryType, (int)pStart.TargetAddress, pStart.TotalSize));
            // The start message holds bytes 0 to 49, and the continue messages begin at offsets 50
            // and 100.
            Assert.Equal(new[] { 50, 100 }, pMessages.Skip(1).Cast<ContinueBinaryBlobTransferMessage>().Select(m => m.Offset));
            // Joining the start data and every continue message's data in order gives back the
            // whole blob.
            Assert.Equal(pBlob, pStart.Data.Concat(pMessages.Skip(1).Cast<ContinueBinaryBlobTransferMessage>().SelectMany(m => m.Data)));

            // Device configuration: length-prefixed blocks, one per key target.
            var pDevice = new DssBinaryBlobDssDeviceConfiguration();
            // The key is 16 zero bytes, followed by two flags.
            pDevice.SetOSDPv2Key(DssBinaryBlobDssDeviceConfiguration.TDssConfigurationBlockTarget.OSDPv2Key1, new byte[16], true, false);
            byte[] pData = pDevice.GetData();
            // The block begins with its length, 21, written low byte first, counting the bytes
            // after those two; the whole result is 23 bytes.
            Assert.Equal(new byte[] { 21, 0, 1, 19, 1 }, pData.Take(5));
            Assert.Equal(new byte[] { 0, 1 }, pData.Skip(21));
            // The data fits in one message, so no continue messages are made.
            Assert.Single(DssBinaryBlobTransfer.GetMessages(A, pDevice));
            // An 8-byte key is refused, while the 16-byte one above is accepted.
            Assert.Throws<ArgumentException>(() => pDevice.SetOSDPv2Key(DssBinaryBlobDssDeviceConfiguration.TDssConfigurationBlockTarget.OSDPv2Key2, new byte[8], true, true));

            // Hash: AES chain over the 0x80- and zero-padded data, starting from master + slave random.
            byte[] pMaster = Enumerable.Repeat((byte)1, 8).ToArray(), pSlave = Enumerable.Repeat((byte)2, 8).ToArray();
            // The first AES key is the 8-byte master random followed by the 8-byte slave random,
            // 16 bytes in all.
            byte[] pExpected = pMaster.Concat(pSlave).ToArray();
            // 20 data bytes plus 0x80 plus 11 zeros make 32 bytes, which is two AES blocks.
            byte[] pPadded = pBlob.Take(20).Concat(new byte[] { 0x80 }).Concat(new byte[11]).ToArray();
            using (var pAes = Aes.Create())
                for (int i = 0; i < 32; i += 16)
                {
                    // Each block is encrypted with the output of the previous block as its key.
                    pAes.Key = pExpected;
                    // ECB on a single block with no padding gives one 16-byte result, which
                    // becomes the next key and, after the last block, the hash.
                    pExpected = pAes.EncryptEcb(pPadded.Skip(i).Take(16).ToArray(), PaddingMode.None);
                }
            Assert.Equal(pExpected, DssBinaryBlobTransfer.CalculateHashCode(pMaster, pSlave, pBlob.Take(20).ToArray()));
            // The hash reply carries the slave random and the hash, and the hash must survive the
            // round trip.
            var pHashReply = RoundTrip(Slave.BinaryBlobHashReplyMessage(A, pSlave, pExpected));
            Assert.Equal(pExpected, pHashReply.Hash);
            Assert.Equal(pMaster, RoundTrip(Master.GetBinaryBlobHash(A, pMaster)).MasterRnd);
            Assert.Equal(TDssBinaryBlobType.OSDPv2Key, RoundTrip(Master.ApplyBinaryBlobMessage(A, TDssBinaryBlobType.OSDPv2Key, 1)).BinaryType);
        }
    }
}
