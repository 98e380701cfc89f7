/*
 * Reports events for routed units as a flat sequence of three-byte entries: channel, unit address
 * and event. In memory the entries are grouped by channel and then by address, so each
 * channel/address pair holds one event, and a later report for the same pair replaces the earlier
 * one. Deserialization fills the map through SetChannelDeviceStatus, the same method callers use.
 */
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.DataStructures;


namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class RoutedDeviceEventMessage : DssMessage
    {
        /// <summary>
        /// Public and assignable, so it can be null. The string form shows &lt;unset&gt; in that
        /// case.
        /// </summary>
        public Dictionary<int, Dictionary<TDssAddress, TRoutedUnitEvent>> ReportedChannelEvents = new Dictionary<int, Dictionary<TDssAddress, TRoutedUnitEvent>>();

        /// <summary>
        /// Lets a derived message reuse this payload layout under another message type.
        /// </summary>
        protected RoutedDeviceEventMessage(TDssMessageType eType, TDssAddress? eAddress) : base(eType, eAddress)
        {

        }

        internal RoutedDeviceEventMessage(TDssAddress? eAddress = null)
            : base(TDssMessageType.RoutedDeviceEvent, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            if (ReportedChannelEvents == null)
            {
                pProperties.Add("Events", "<unset>");
                return;
            }
            foreach (var iChannel in ReportedChannelEvents.Keys)
            {
                var pStrings = new List<string>();
                var pChannel = ReportedChannelEvents[iChannel];
                foreach (var eAddress in pChannel.Keys)
                {
                    pStrings.Add(string.Format("{{ {0}: {1} }}", eAddress, pChannel[eAddress]));
                }

                pProperties.Add(string.Format("Channel {0}", iChannel), string.Join(", ", pStrings.ToArray()));
            }
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // Only an empty outer map throws. A channel with no addresses passes the check and
            // contributes no bytes.
            if (ReportedChannelEvents.Count == 0)
                throw new DssMessageMissingRequiredFields(this, "Requires at least one reported channel event.");

            foreach (var iChannel in ReportedChannelEvents.Keys)
            {
                var pChannel = ReportedChannelEvents[iChannel];
                foreach (var eAddress in pChannel.Keys)
                {
                    // The channel number is repeated in every entry, so two addresses on channel 1
                    // produce six bytes.
                    pWriter.WriteByte(iChannel);
                    pWriter.WriteByte(DssAddress.Decode(eAddress));
                    pWriter.WriteByte(pChannel[eAddress]);
                }
            }
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            // Earlier contents are discarded, so the map reflects only this payload.
            ReportedChannelEvents.Clear();
            // One or two trailing bytes that cannot form a full entry are left unread.
            while (pReader.UnreadBytes() >= 3)
            {
                var iChannel = pReader.ReadByte();
                var eAddress = DssAddress.Encode(pReader.ReadByte());
                var eEvent   = pReader.ReadByteEnum<TRoutedUnitEvent>();

                SetChannelDeviceStatus(iChannel, eAddress, eEvent);
            }
        }

        /// <summary>
        /// Creates the channel's address map on first use, then sets or replaces the event for that
        /// address.
        /// </summary>
        public void SetChannelDeviceStatus(int iChannel, TDssAddress eUnitAddress, TRoutedUnitEvent eEvent)
        {
            Dictionary<TDssAddress, TRoutedUnitEvent> pAddresses;
            if (!ReportedChannelEvents.TryGetValue(iChannel, out pAddresses))
            {
                pAddresses = new Dictionary<TDssAddress, TRoutedUnitEvent>();
                ReportedChannelEvents[iChannel] = pAddresses;
            }

            pAddresses[eUnitAddress] = eEvent;
        }
    }
    

}
