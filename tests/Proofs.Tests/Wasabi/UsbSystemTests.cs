/*
 * Checks that a JSON line from the device becomes the log entry type named by its "t" field, with
 * its "d" data mapped onto that type's fields. Unknown, missing or unparsable input gives null. It
 * also checks how millisecond timestamps become DateTime values.
 */
using System;
using Wasabi;
using Xunit;

namespace Proofs.Tests.Wasabi
{
    public class UsbSystemTests
    {
        /// <summary>
        /// The Unix epoch in UTC, the zero point of the device's millisecond stamps.
        /// </summary>
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void DeserializeLog_MakesTheEntryNamedByT_StampedFromGariTime_OrNull()
        {
            // A stamp of 1000 ms is one second past the epoch. The seven d values map to the
            // analog channels by position; battery current is the fourth, -500.
            var s = Assert.IsType<UsbSystem.GariLogSnapshotEntry>(UsbSystem.DeserializeLog("{\"t\":\"s\",\"stamp\":1000,\"d\":[27600,100,27000,-500,28000,25000,3300]}"));
            Assert.Equal(EPOCH.AddSeconds(1), s.stamp);
            Assert.Equal(-500, s.GetChannel(UsbSystem.GariAnalogChannel.BatteryCurrent));

            var before = DateTime.Now.AddSeconds(-1);
            // The moving entry reads d by position: the first value is the site voltage minimum,
            // the fourth the site current maximum, the seventh the one-hour site current.
            var m = Assert.IsType<UsbSystem.GariLogMovingEntry>(UsbSystem.DeserializeLog("{\"t\":\"m\",\"d\":[1,2,3,4,5,6,7]}"));
            Assert.Equal((1, 4, 7), (m.SiteVoltageMinValue, m.SiteCurrentMaxValue, m.SiteCurrent1h));
            Assert.InRange(m.stamp, before, DateTime.Now);      // no stamp: the time it came

            // For an event entry, d is a nested object with its own type and value.
            var e = Assert.IsType<UsbSystem.GariLogEventEntry>(UsbSystem.DeserializeLog("{\"t\":\"event\",\"d\":{\"t\":\"charge-done\",\"d\":1}}"));
            Assert.Equal(("charge-done", 1L), (e.data.type, e.data.data));

            var dt = Assert.IsType<UsbSystem.GariLogDateTime>(UsbSystem.DeserializeLog("{\"t\":\"datetime\",\"d\":[2024,3,5,9,7]}"));
            Assert.Equal(new long[] { 2024, 3, 5, 9, 7 }, dt.d);

            // 86400000 ms is exactly one day after the epoch.
            var sc = Assert.IsType<UsbSystem.GariJsonScheduledChargeReply>(UsbSystem.DeserializeLog("{\"t\":\"sched-charge\",\"stamp\":86400000,\"status\":\"ok\"}"));
            Assert.Equal((EPOCH.AddDays(1), "ok"), (sc.stamp, sc.status));

            Assert.IsType<UsbSystem.GariLogOlderEntry>(UsbSystem.DeserializeLog("{\"t\":\"older\",\"d\":[1,2,3,4,5,6,7]}"));

            // An unknown type, a missing "t" and text that is not JSON each return null instead of
            // throwing.
            Assert.Null(UsbSystem.DeserializeLog("{\"t\":\"unknown\",\"d\":[1]}"));
            Assert.Null(UsbSystem.DeserializeLog("{\"d\":[1]}"));
            Assert.Null(UsbSystem.DeserializeLog("not json"));
        }

        [Fact]
        public void FromGariTime_IsUtcMillisecondsSince1970_OutOfRangeGivesNow()
        {
            Assert.Equal(EPOCH.AddSeconds(1), UsbSystem.FromGariTime(1000));
            Assert.Equal(DateTimeKind.Utc, UsbSystem.FromGariTime(1000).Kind);
            // Negative values give times before the epoch.
            Assert.Equal(EPOCH.AddSeconds(-1), UsbSystem.FromGariTime(-1000));

            var before = DateTime.Now;
            // long.MaxValue ms lies beyond DateTime's range, so the current local time is used
            // instead.
            var now = UsbSystem.FromGariTime(long.MaxValue);
            Assert.Equal(DateTimeKind.Local, now.Kind);
            Assert.InRange(now, before, DateTime.Now);
        }
    }
}
