/*
 * Configures routed channels, each with a baud rate, a reset flag and a set of enabled device
 * addresses. Channels are created on demand by the setter methods and kept in a map keyed by
 * channel byte. Each channel serializes to five bytes: the channel, the baud rate divided by 100
 * as a big-endian 16-bit value, and a big-endian 16-bit word with enabled addresses in bits 0 to
 * 14 and the reset flag in bit 15. The query methods read the same map and answer false or 0 for
 * channels never configured.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class RoutedInitMessage : DssMessage 
    {
        /// <summary>
        /// Per-channel state. EnabledDevices is a bitmask in which bit n set means device address n
        /// is enabled.
        /// </summary>
        private class RoutedInitChannel
        {
            public int  EnabledDevices = 0;
            public bool IsResetDevices;
            public int Baud = 0;

            public void EnableDevice(int iAddress)
            {
                // Addresses 0 to 15 fit the 16-bit mask. Addresses 16 to 31 overflow the ushort
                // cast under checked and throw.
                EnabledDevices |= checked((ushort)(0x01 << iAddress));
            }

            public string GetEnabledDevicesString()
            {
                var sResult = "<none>";
                var pAddresses = new List<string>();
                for (var i = 0; i < 16; i++)
                {
                    if ((EnabledDevices & (0x01 << i)) <= 0)
                        continue;

                    pAddresses.Add(i.ToString());
                }
                if(pAddresses.Count > 0)
                    sResult = string.Join(",", pAddresses.ToArray()); 
                return sResult;
            }
        }

        private Dictionary<byte, RoutedInitChannel> m_pChannels = new Dictionary<byte, RoutedInitChannel>();

        internal RoutedInitMessage(TDssAddress? eAddress = null)
            : base(TDssMessageType.RoutedInit, eAddress)
        {

        }

        private RoutedInitChannel GetOrAddChannel(int iChannel)
        {
            // Channels above 255 or below zero throw OverflowException rather than wrapping.
            var iIndex = checked ((byte) iChannel);
            RoutedInitChannel pChannel;
            if (!m_pChannels.TryGetValue(iIndex, out pChannel))
            {
                pChannel = new RoutedInitChannel();
                m_pChannels.Add(iIndex, pChannel);
            }

            return pChannel;
        }

        public void SetChannelConfiguration(int iChannel, int iBaudRate)
        {
            var pChannel = GetOrAddChannel(iChannel);
            pChannel.Baud = iBaudRate;
        }

        public void EnableChannelDevice(int iChannel, int iDeviceAddress)
        {
            var pChannel = GetOrAddChannel(iChannel);
            pChannel.EnableDevice(iDeviceAddress);
        }

        public void EnableChannelDevice(int iChannel, TDssAddress eDeviceAddress)
        {
            var pChannel = GetOrAddChannel(iChannel);
            pChannel.EnableDevice(DssAddress.Decode(eDeviceAddress));
        }

        public void SetChannelResetDevices(int iChannel, bool bReset)
        {
            var pChannel = GetOrAddChannel(iChannel);
            pChannel.IsResetDevices = bReset;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            foreach (var pChannelKVP in m_pChannels)
            {
                pWriter.WriteByte(pChannelKVP.Key);
                var pChannel = pChannelKVP.Value;
                // Integer division drops anything under 100. So 9600 goes out as 96 and reads back
                // as 9600, but 250 goes out as 2 and reads back as 200.
                pWriter.WriteBigEndianUnsignedInt16(pChannel.Baud / 100);
                // Bit 15 carries the reset flag, so an enabled address 15 is not sent and is
                // absent after a round trip.
                var iDevices = pChannel.EnabledDevices & 0x7FFF; // clear highest bit
                if (pChannel.IsResetDevices)
                    iDevices|= 0x8000; // Set highest bit
                pWriter.WriteBigEndianUnsignedInt16(iDevices);
            }
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            // Every channel entry is exactly five bytes, so any other total is rejected before
            // anything is read.
            if ((pReader.UnreadBytes() % 5) != 0)
                throw new InvalidDssMessageLengthException(this, "Data bytes must be a multiple of 5.");

            while (pReader.UnreadBytes() > 0)
            {
                var pChannel = new RoutedInitChannel();
                var iChannel = pReader.ReadByte();
                pChannel.Baud = pReader.ReadBigEndianUnsignedInt16() * 100; // 50000* 100 = 5000000 (5MBaud) 

                var iDevices = pReader.ReadBigEndianUnsignedInt16();

                pChannel.IsResetDevices = (iDevices & 0x8000) > 0;
                pChannel.EnabledDevices = iDevices & 0x7FFF; // Clear highest bit

                // A repeated channel in the payload replaces the earlier entry. The map is not
                // cleared first, so channels configured before deserializing remain.
                m_pChannels[iChannel] = pChannel;
            }
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            var sResult = "";
            if (m_pChannels.Count == 0) sResult = "<none>";
            // Entries are concatenated with no separator between the bracketed groups.
            foreach (var kvp in m_pChannels)
            {
                var pChannel = kvp.Value;

                sResult += string.Format("[{0}: Baud: {1}, Reset:{2}, Enabled addresses: {{{3}}}]", 
                            kvp.Key, pChannel.Baud, pChannel.IsResetDevices, pChannel.GetEnabledDevicesString());
            }
            pProperties["Channels"] = sResult;
        }

        /// <summary>
        /// A channel counts as enabled once any setter has touched it, even if none of its devices
        /// are enabled.
        /// </summary>
        public bool IsChannelEnabled(int iChannel)
        {
            return m_pChannels.ContainsKey(checked((byte) iChannel));
        }

        public bool IsChannelResetDevices(int iChannel)
        {
            RoutedInitChannel pChannel;
            if (m_pChannels.TryGetValue(checked((byte) iChannel), out pChannel))
                return pChannel.IsResetDevices;
            return false;
        }

        public int GetChannelBaudRate(int iChannel)
        {
            RoutedInitChannel pChannel;
            if (m_pChannels.TryGetValue(checked((byte)iChannel), out pChannel))
                return pChannel.Baud;
            return 0;
        }

        /// <summary>
        /// Builds fresh sets from each channel's mask, so changing the result does not affect the
        /// message. For example, mask 0x0003 on channel 2 maps channel 2 to the addresses encoded
        /// from 0 and 1.
        /// </summary>
        public Dictionary<int, HashSet<TDssAddress>> GetEnabledDevicesByChannel()
        {
            var pResult = new Dictionary<int, HashSet<TDssAddress>>();
            foreach (var iChannel in m_pChannels.Keys)
            {
                var pDevices = new HashSet<TDssAddress>();
                var pChannel = m_pChannels[iChannel];

                for(var i = 0; i < 16; i++)
                {
                    if ((pChannel.EnabledDevices & (0x01 << i)) > 0)
                        pDevices.Add(DssAddress.Encode(i));
                }
                pResult[iChannel] = pDevices;
            }
            return pResult;
        }
    }
}
