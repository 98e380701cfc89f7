/*
 * Talks to a Gari device over USB HID as a process-wide singleton. Initialize loads the HID host
 * library, filters by vendor and subscribes to add and remove events. AddDevice opens a HidPipe
 * for a device in application mode, sends channel 0 to a synchronous reply buffer and channels 1
 * and 3 to the log handlers. Commands are JSON strings that TransferSync sends on channel 0 one at
 * a time under a lock; Command retries them and parses the reply into the nested reply classes.
 * Channel 3 log data is queued and raised by a background thread, and a second thread polls
 * "rtlog-next" while realtime logging is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

using UsbHid;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Minenex.Tools;
using Minenex.Tools.DataStructures;
using Minenex.Miscellaneous;
using Talvorix;

namespace Wasabi
{
    public sealed class UsbSystem
    {     
        /// <summary>
        /// Status values passed through GariStatus: AddDevice raises BootloaderRunning or
        /// WaitingForApplicationStart, BootloaderStartApp raises WaitingForGari,
        /// HidPipeSynchronized raises ApplicationRunning and RemoveDevice raises ApplicationExited.
        /// </summary>
        public enum GariDeviceStatus : int
        {
            Disconnected = 0,
            BootloaderRunning,
            WaitingForApplicationStart,
            WaitingForGari,
            ApplicationRunning,
            ApplicationExited
        }

        /// <summary>
        /// Each value is a position in a snapshot entry's d list, read through GetChannel; for
        /// example Temperature reads d[5] and BackupBatteryVoltage reads d[6].
        /// </summary>
        public enum GariAnalogChannel : int
        {
            SiteVoltage = 0,
            SiteCurrent = 1,
            BatteryVoltage = 2,
            BatteryCurrent = 3,
            InputVoltage = 4,
            Temperature = 5,
            BackupBatteryVoltage = 6
        }

        private enum TCommandStatus : int
        {
            OK = 0,
            Error = 1,
            InvalidParameters = 2
        }

        /// <summary>
        /// Base of the command replies. Both strings default to "error", so a reply with no status
        /// member reads as not OK.
        /// </summary>
        public class GariJsonReply
        {
            public string status { get; set; } = "error";
            public string reason { get; set; } = "error";
            /// <summary>
            /// True only when status is exactly the lowercase string "ok". The empty private setter
            /// means deserialization never changes this value.
            /// </summary>
            public bool OK { get { return this.status == "ok"; } private set { } }
        };

        /// <summary>
        /// Base of every log entry type, and the type GariLogTypeConverter claims through
        /// CanConvert. Derived classes declare their own t with a fixed tag, but the converter
        /// picks the concrete type from the JSON "t" value. The converter writes stamp before it
        /// populates the entry.
        /// </summary>
        public class IGariLogType
        {
            public string t { get; }
            public DateTime stamp { get; set; }
        }

        /// <summary>
        /// Built both by ScheduledChargeGet and by the converter for a "sched-charge" tag. It does
        /// not derive from GariJsonReply, so it has no OK; callers compare status themselves, which
        /// stays "error" when the member is absent.
        /// </summary>
        public class GariJsonScheduledChargeReply : IGariLogType
        {
            public string t { get { return "sched-charge"; } }
            public string status { get; set; } = "error";
        }

        /// <summary>
        /// The public fields take the short JSON names and the properties give read-only views of
        /// them.
        /// </summary>
        public class GariJsonBuildinfoReply : GariJsonReply
        {
            public Int64 maj;
            public Int64 min;
            public Int64 patch;
            public string date;
            public string t;

            public Int64 Major { get { return maj; } private set { } }
            public Int64 Minor { get { return min; } private set { } }
            public Int64 Patch { get { return patch; } private set { } }
            public string Date { get { return date; } private set { } }
            public string Type { get { return t; } private set { } }
        };

        public class GariJsonSystemStatusReply : GariJsonReply
        {
            /// <summary>
            /// A positional array whose order must match the accessors below, from index 0
            /// (ChargeState) to 13 (BatteryInstalledDays). If d is null, every accessor throws; if
            /// d is shorter, reading a missing index throws.
            /// </summary>
            public List<Int64> d;

            public Int64 ChargeState { get { return d[0]; } private set { } }
            public Int64 BatteryState { get { return d[1]; } private set { } }
            public Int64 BatteryLevel { get { return d[2]; } private set { } }
            public Int64 BatteryTime { get { return d[3]; } private set { } }
            public Int64 V230State { get { return d[4]; } private set { } }
            public Int64 VinState { get { return d[5]; } private set { } }
            public Int64 FuseState { get { return d[6]; } private set { } }
            public Int64 AbatState { get { return d[7]; } private set { } }
            public Int64 AsiteState { get { return d[8]; } private set { } }
            public bool Tamper { get { return d[9] > 0; } private set { } }
            public Int64 BatteryHealth { get { return d[10]; } private set { } }
            /// <summary>
            /// d[11] is a count of milliseconds since the Unix epoch, turned into a UTC DateTime by
            /// FromGariTime.
            /// </summary>
            public DateTime LastCriticalDischarge { get { return UsbSystem.FromGariTime(d[11]); } private set { } }
            public Int64 MinutesLeftTo80PercentCharge { get { return d[12]; } private set { } }
            public Int64 BatteryInstalledDays { get { return d[13]; } private set { } }
        };

        public class GariJsonSystemStatus
        {
            public bool tamper;
            public bool vin_fail;
            public bool battery_low;
            public bool battery_forced;
        };

        /// <summary>
        /// The device configuration as exchanged through config-get and config-set. The read-only
        /// properties (version, in1..out4) are aliases for the short wire names.
        /// </summary>
        public class GariJsonConfig
        {
            public int version { get { return v;  } private set { } }
            public string i1 { get; set; }
            public string i2 { get; set; }
            public string i3 { get; set; }
            public string i4 { get; set; }
            public string o1 { get; set; }
            public string o2 { get; set; }
            public string o3 { get; set; }
            public string o4 { get; set; }
            /// <summary>
            /// ConfigSet always writes CURRENT_VERSION here.
            /// </summary>
            public int v { get; set; }      // version
            public int capacity { get; set; }       // Battery capacity (mAh)
            /// <summary>
            /// A public field, not a property; Newtonsoft still fills it from JSON.
            /// </summary>
            public int max_site_current_ma;   // Site current (mA) that triggers silent mode
            public int charge_rate { get; set; }    // Frequency (Hz) of charge cycle
            public int cell_charge_rate_mv { get; set; }   // When a cell voltage goes under this threshold (mV), start charging
            public int battery_install_date { get; set; } // Time when battery was last installed   

            public string in1 { get { return i1; } private set { } }
            public string in2 { get { return i2; } private set { } }
            public string in3 { get { return i3; } private set { } }
            public string in4 { get { return i4; } private set { } }
            public string out1 { get { return o1; } private set { } }
            public string out2 { get { return o2; } private set { } }
            public string out3 { get { return o3; } private set { } }
            public string out4 { get { return o4; } private set { } }
        };

        /// <summary>
        /// Wraps the configuration in its "c" member.
        /// </summary>
        public class GariJsonConfigReply : GariJsonReply
        {
            public GariJsonConfig c { get; set; }
            public GariJsonConfig config { get { return this.c; } private set { } }
            /// <summary>
            /// Hides the base OK, so it applies only through a GariJsonConfigReply reference. It
            /// also requires c to be present; through a GariJsonReply reference only status is
            /// checked.
            /// </summary>
            public bool OK { get { return this.config != null && this.status == "ok"; } private set { } }
        };


        /// <summary>
        /// A "datetime" log entry whose d holds raw integers with no labels in this class.
        /// </summary>
        public class GariLogDateTime : IGariLogType
        {
            public string t { get { return "datetime";  } }
            public Int64[] d;
        }

        /// <summary>
        /// The payload nested in an "event" entry: t is the event type string and d its integer
        /// datum.
        /// </summary>
        public class GariLogEvent
        {
            public string t;
            public Int64 d;
            public string type { get { return t;  } private set { } }
            public Int64 data { get { return d;  } private set { } }
        }

        public class GariLogEventEntry : IGariLogType
        {
            public string t { get { return "event"; } }
            public GariLogEvent d;

            /// <summary>
            /// True when the entry's "d" object was present in the JSON.
            /// </summary>
            public bool OK { get { return this.data != null; } private set { } }
            public GariLogEvent data { get { return d;  } private set { } }
        }



        /// <summary>
        /// Same seven-value layout as GariLogMovingEntry, but not a log type, so the converter
        /// never produces it.
        /// </summary>
        public class GariLogMoving
        {
            public List<Int64> d;

            public Int64 SiteVoltageMinValue { get { return d[0]; } private set { } }
            public Int64 SiteVoltageMaxValue { get { return d[1]; } private set { } }
            public Int64 SiteCurrentMinValue { get { return d[2]; } private set { } }
            public Int64 SiteCurrentMaxValue { get { return d[3]; } private set { } }
            public Int64 SiteCurrent24h { get { return d[4]; } private set { } }
            public Int64 SiteCurrent4h { get { return d[5]; } private set { } }
            public Int64 SiteCurrent1h { get { return d[6]; } private set { } }
        }

        /// <summary>
        /// An "m" log entry. The accessors read d[0] through d[6], so a list shorter than seven
        /// values throws on the missing ones.
        /// </summary>
        public class GariLogMovingEntry : IGariLogType
        {
            public string t { get { return "m"; } }
            public List<Int64> d;
            public bool OK { get { return this.data != null; } private set { } }
            public List<Int64> data { get { return d;  } private set { } }

            public Int64 SiteVoltageMinValue { get { return d[0]; } private set { } }
            public Int64 SiteVoltageMaxValue { get { return d[1]; } private set { } }
            public Int64 SiteCurrentMinValue { get { return d[2]; } private set { } }
            public Int64 SiteCurrentMaxValue { get { return d[3]; } private set { } }
            public Int64 SiteCurrent24h { get { return d[4]; } private set { } }
            public Int64 SiteCurrent4h { get { return d[5]; } private set { } }
            public Int64 SiteCurrent1h { get { return d[6]; } private set { } }
        }

        /// <summary>
        /// An "s" log entry holding one Int32 reading per analog channel.
        /// </summary>
        public class GariLogSnapshotEntry : IGariLogType
        {
            public string t { get { return "s"; } }
            public List<Int32> d;
            public bool OK { get { return this.d != null; } private set { } }
            /// <summary>
            /// Indexes d by the channel's enum value and widens the result to Int64. For example,
            /// GetChannel(BatteryVoltage) returns d[2]; BackupBatteryVoltage needs at least seven
            /// values.
            /// </summary>
            public Int64 GetChannel(GariAnalogChannel channel)
            {
                return d[(int)channel];
            }
        }

        /// <summary>
        /// Same layout as a snapshot; the converter picks it for the "older" tag.
        /// </summary>
        public class GariLogOlderEntry : GariLogSnapshotEntry
        {
            public string t { get { return "older"; } }
        }


        /// <summary>
        /// Read-only converter. Because CanWrite is false, Newtonsoft serializes these types by
        /// default and never calls WriteJson.
        /// </summary>
        public class GariLogTypeConverter : JsonConverter
        {
            public override bool CanWrite { get { return false; } }
            public override bool CanRead { get { return true; } }

            public override bool CanConvert(Type objectType)
            {
                return typeof(IGariLogType).IsAssignableFrom(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new InvalidOperationException("Use default serialization.");
            }

            /// <summary>
            /// Loads the whole object, turns the stamp, chooses a concrete type from "t", then
            /// fills that instance from the same JSON. On any failure it returns null instead of
            /// throwing.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                IGariLogType gariLogType = null;
                // Fallback stamp in local time, used when the JSON has no stamp or it cannot be
                // turned.
                DateTime stamp = DateTime.Now;
                JObject jsonObject = null;
                string typeString = "";
                try
                {
                    // Load complete JSON as an object, and read out the type member
                    try
                    {
                        // If loading fails, jsonObject stays null and the next index throws; the
                        // outer catch turns that into a null result.
                        jsonObject = JObject.Load(reader);
                    }
                    catch (JsonReaderException JSonException)
                    {
                        System.Console.WriteLine(String.Format("UsbSystem: Failed deserializing JSon: {0}", JSonException));
                    }

                    var stampToken = jsonObject["stamp"];
                    if(stampToken != null)
                    {
                        try
                        {
                            // Any conversion failure is swallowed, keeping the fallback stamp.
                            stamp = FromGariTime(stampToken.Value<Int64>());
                        }
                        catch (Exception)
                        {
                        }
                    }

                    typeString = jsonObject["t"].Value<string>();
                    // An empty tag is only logged; it then falls to the default case and yields
                    // null.
                    if(typeString == "")
                    {
                        System.Console.WriteLine(String.Format("Broken object {0}", jsonObject));
                    }

                    // Maps each wire tag to its entry class. Unknown tags return null without
                    // populating anything.
                    switch (typeString)
                    {
                        case "sched-charge":
                            gariLogType = new GariJsonScheduledChargeReply();
                            break;

                        case "datetime":
                            gariLogType = new GariLogDateTime();
                            break;

                        case "event":
                            gariLogType = new GariLogEventEntry();
                            break;

                        case "m":
                            gariLogType = new GariLogMovingEntry();
                            break;

                        case "s":
                            gariLogType = new GariLogSnapshotEntry();
                            break;

                        case "older":
                            gariLogType = new GariLogOlderEntry();
                            break;

                        default:
                            return null;
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(String.Format("JSonLogConverter exception {0}", e));
                    return null;
                }

                // Replaces the raw millisecond stamp with the turned DateTime, so Populate assigns
                // that value (or the fallback) to stamp.
                jsonObject["stamp"] = stamp;

                // Populate the object properties based on its implementation
                try
                {
                    // Fills the chosen instance's public members from a fresh reader over the
                    // modified object. A failure here discards the whole entry.
                    serializer.Populate(jsonObject.CreateReader(), gariLogType);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(String.Format("UsbSystem: Error populating object {0} with {1}, due to {2}", typeString, jsonObject, e));
                    gariLogType = null;
                }

                return gariLogType;
            }

        }


        /// <summary>
        /// Turns milliseconds since 1970-01-01 UTC into a UTC DateTime; for example, 1000 gives
        /// 00:00:01 on that day and negative values give earlier times. If the result is out of
        /// range, it returns the local DateTime.Now instead.
        /// </summary>
        public static DateTime FromGariTime(Int64 msSinceEpoch)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            try
            {
                Int64 halfMax = Int64.MaxValue / 2;
                // Int64.MaxValue is odd, so halfMax*2 is Int64.MaxValue - 1 and the loop body runs
                // only for an input of Int64.MaxValue. Its first AddMilliseconds goes past
                // DateTime.MaxValue and throws into the catch.
                while (msSinceEpoch > halfMax*2)       // Conservative, to work around dotnet ticks bug
                {
                    dt = dt.AddMilliseconds(halfMax);
                    msSinceEpoch -= halfMax;
                }
                dt = dt.AddMilliseconds(msSinceEpoch);
                return dt;
            }
            catch(Exception e)
            {
                Console.WriteLine(string.Format("Error adding offset {0} due to {1}", msSinceEpoch, e));
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Parses one log line into its typed entry with GariLogTypeConverter. Returns null for
        /// unknown tags, malformed JSON or failed population; anything thrown outside the converter
        /// is logged with the raw text.
        /// </summary>
        public static IGariLogType DeserializeLog(string s)
        {
            IGariLogType log = null;

            try
            {
                log = JsonConvert.DeserializeObject<IGariLogType>(s, new GariLogTypeConverter());
            }
            catch(Exception)
            {
                Console.WriteLine(string.Format("Error deserializing log data: {0}", s));
            }

            return log;
        }

        /// <summary>
        /// Local cache of the device configuration. ConfigGet replaces it, and ConfigSet updates
        /// only capacity and charge_rate on success.
        /// </summary>
        private GariJsonConfig config = new GariJsonConfig();
        /*******************************
         * Event/callback declarations *
         *******************************/
        public event UsbSystemGariStatus GariStatus;
        public event UsbSystemGariAdded GariAdded;
        public event UsbSystemGariRemoved GariRemoved;
        /// <summary>
        /// Raised from the log receive thread, once per complete channel 3 message, in arrival
        /// order.
        /// </summary>
        public event UsbSystemGariDataReceived GariLogReceived;
        /// <summary>
        /// Raised directly on the pipe's receive callback for channel 1 data, so handlers run on
        /// that thread.
        /// </summary>
        public event UsbSystemGariDataReceived GariDebugLogReceived;
        public event UsbSystemGariDataReceived GariDataReceived;


        /*******************************
         * Variable declarations       *
         *******************************/
        private UsbHid.UsbHidHost m_pUsbHid;            // USB object from dynamicallyressolved USB HID serial library
        /// <summary>
        /// Created per application-mode device in AddDevice and stopped and cleared in
        /// RemoveDevice. While it is null, TransferSync returns null at once.
        /// </summary>
        private HidPipe m_pHidTunnel;                     // Communication pipe

        /// <summary>
        /// Signaled by TunnelDataReceived when channel 0 data arrives; TransferSync resets it
        /// before each send.
        /// </summary>
        private Waiter m_pSyncDataWait = new Waiter();
        /// <summary>
        /// Collects channel 0 reply bytes. The list is also its own lock, shared by
        /// TunnelDataReceived and TransferSync.
        /// </summary>
        private List<byte> m_pSyncDataRecv = new List<byte>();

        /// <summary>
        /// The current GARI device in either bootloader or application mode, or null after removal.
        /// </summary>
        private UsbHid.UsbHidBaseDevice m_Device = null;

        // Background receive data thread
        private Queue<List<byte>> m_pLogDataRecvQ = new Queue<List<byte>>();
        /// <summary>
        /// Signaled whenever a channel 3 message is queued, waking LogDataReceiveThreadFunc.
        /// </summary>
        private Waiter m_pLogDataRecvWaiter = new Waiter();
        private Waiter m_pRealtimeLogWaiter = new Waiter();
        /// <summary>
        /// Set in Initialize and cleared in Stop; both background loops run while it is true.
        /// </summary>
        private bool m_bRunning = false;   
        private Thread m_pLogDataReceiveThread;
        private Thread m_pRealtimeLogRequesterThread;

        /// <summary>
        /// Serializes whole request/reply exchanges, so only one command waits on the shared reply
        /// buffer at a time.
        /// </summary>
        private object m_pTransferSyncLock = new object();

        // Realtime log
        private Boolean m_bRealtimeLogRunning = false;

        /// <summary>
        /// Default wait for a reply on each attempt.
        /// </summary>
        private const int TRANSFER_SYNC_TIMEOUT_MS = 5000;
        private const int CURRENT_VERSION = 4;
        private const int CONNECTION_ATTEMPT_COUNT = 10;
        private readonly int COMMAND_ATTEMPT_DELAY_MS = 100;
        /// <summary>
        /// With an expected reply, the worst case is 5 attempts of 5000 ms plus a 100 ms sleep
        /// after each failure, 25,500 ms in total, before Command gives up.
        /// </summary>
        private readonly int COMMAND_ATTEMPTS = 5;
        /// <summary>
        /// Interval between realtime log requests. It is also the reply timeout of each request.
        /// </summary>
        private readonly Int64 REALTIME_LOG_POLL_INTERVAL_MS = 200;

        /*******************************
         * Class functions             *
         *******************************/
        #region Singleton Stuff
        private UsbSystem()
        {
        }

        /// <summary>
        /// Lazy with its default mode builds the single instance once, even if several threads ask
        /// at the same time.
        /// </summary>
        private static readonly Lazy<UsbSystem> instance = new Lazy<UsbSystem>(() => new UsbSystem());
        public static UsbSystem Instance { get { return instance.Value; } }
        #endregion

        /// <summary>
        /// The setter is empty, so assignments through it have no effect; m_Device changes only in
        /// AddDevice and RemoveDevice.
        /// </summary>
        public UsbHidBaseDevice Device
        {
            get
            {
                return m_Device;
            }

            internal set
            {

            }
        }

        /// <summary>
        /// Registered for channels 1 and 3. Channel 3 messages are queued for the log thread,
        /// channel 1 messages are raised at once, and data on any other channel is ignored.
        /// </summary>
        private void TunnelLogDataReceived(HidPipeChannel channel, List<byte> pData)
        {
            if(channel.Channel == 3)
            {
                lock (this.m_pLogDataRecvQ)
                {
                    m_pLogDataRecvQ.Enqueue(pData);
                    // Signaled inside the lock, so the log thread wakes only after the message is
                    // in the queue.
                    m_pLogDataRecvWaiter.Done();
                }
            }
            else if (channel.Channel == 1)
            {
                this.GariDebugLogReceived?.Invoke(pData);
            }

        }

        /// <summary>
        /// Drains queued channel 3 messages and raises GariLogReceived for each outside the queue
        /// lock, so slow handlers do not block the pipe callback.
        /// </summary>
        private void LogDataReceiveThreadFunc()
        {
            while (m_bRunning)      // Until entire program shuts down
            {
                // The 100 ms timeout lets the loop notice m_bRunning going false even when no data
                // arrives.
                if(m_pLogDataRecvWaiter.Wait(100))
                {
                    Queue<List<byte>> DataQ = new Queue<List<byte>>();
                    // Copy the queue in a thread safe manner
                    lock (this.m_pLogDataRecvQ)
                    {
                        while (m_pLogDataRecvQ.Count > 0)
                        {
                            List<byte> data = m_pLogDataRecvQ.Dequeue();
                            DataQ.Enqueue(data);
                        }
                    }
                    // Empty it out
                    while (DataQ.Count > 0 && m_bRunning)
                    {
                        List<byte> data = DataQ.Dequeue();
                        this.GariLogReceived?.Invoke(data);
                    }
                }
            }
        }

        /// <summary>
        /// Enables the polling done by RealtimeLogRequesterThread.
        /// </summary>
        public void RealtimeLoggerStart()
        {
            m_bRealtimeLogRunning = true;
            m_pRealtimeLogWaiter.Done();
        }

        /// <summary>
        /// Stops further rtlog-next requests; a request already being sent still completes.
        /// </summary>
        public void RealtimeLoggerStop()
        {
            m_bRealtimeLogRunning = false;
            m_pRealtimeLogWaiter.Reset();
            m_pRealtimeLogWaiter.HandleDoneBeforeWait = true;
        }

        /// <summary>
        /// Sends "rtlog-next" every REALTIME_LOG_POLL_INTERVAL_MS while realtime logging is on.
        /// Each request takes the transfer lock, so another command can wait up to 200 ms behind
        /// it.
        /// </summary>
        private void RealtimeLogRequesterThread()
        {
            Int64 end = Timing.Start();

            while (m_bRunning)     // Till global program state terminates
            {
                if (Timing.ElapsedMilliseconds(end) > REALTIME_LOG_POLL_INTERVAL_MS)      // Time for next charge sample
                {
                    if (m_bRealtimeLogRunning)
                    {
                        // expectReply false gives a single attempt with no retry or error log, and
                        // the channel 0 reply is discarded.
                        SimpleCommand<GariJsonReply>("rtlog-next", (int)REALTIME_LOG_POLL_INTERVAL_MS, false);     // Log data comes back asynchronously
                        // The timer restarts only after a request is sent, so the first request
                        // after RealtimeLoggerStart goes out on the next pass.
                        end = Timing.Start();
                    }
                    Thread.Yield();
                }
            }
        }

        /// <summary>
        /// Channel 0 handler. Chunks append to the reply buffer, and the waiter is signaled after
        /// each one, so TransferSync returns whatever has arrived by that point.
        /// </summary>
        private void TunnelDataReceived (HidPipeChannel channel, List<byte> pData)
        {
            lock (this.m_pSyncDataRecv)
            {
                if (channel.Channel == 0)
                {
                    this.m_pSyncDataRecv.AddRange(pData);
                    this.m_pSyncDataWait.Done();
                }
            }
        }

        /// <summary>
        /// Sends one command on channel 0 and waits for its reply, returning a copy of the received
        /// bytes. Returns null when there is no pipe, when enqueueing fails or when the timeout
        /// passes.
        /// </summary>
        private byte[] TransferSync(byte[] pData, int iTimeoutMs = TRANSFER_SYNC_TIMEOUT_MS)
        {
            lock (m_pTransferSyncLock)
            {
                // Leftover bytes from an earlier, timed-out exchange are cleared and the waiter
                // reset before sending, so they are not taken as this reply.
                lock (m_pSyncDataRecv) m_pSyncDataRecv.Clear();
                m_pSyncDataWait.Reset();
                m_pSyncDataWait.HandleDoneBeforeWait = true;

                if (this.m_pHidTunnel == null)
                    return null;

                // Send on channel 0
                HidPipeChannel Channel = this.m_pHidTunnel.GetChannel(0);
                // LastBlock marks the buffer as a complete message on the channel.
                var EnqueueResult = Channel.Enqueue(pData, HidPipe.THidPipeFlag.None, HidPipeChannel.TChannelFlagMode.LastBlock);
                
                // Check result
                if (EnqueueResult != HidPipe.THidPipeResult.Success)
                {
                    return null;
                }

                // Wait for result
                bool bWaitResult = m_pSyncDataWait.Wait(iTimeoutMs);

                // Check result
                if (!bWaitResult)
                {
                    return null;
                }

                // Copy the data
                lock (m_pSyncDataRecv) return m_pSyncDataRecv.ToArray();
            }
        }

        /// <summary>
        /// Handler for the pipe's synchronization changes. On sync it posts ApplicationRunning to
        /// the WPF dispatcher without waiting, so listeners run on the UI thread; this needs
        /// Application.Current.
        /// </summary>
        private void HidPipeSynchronized(UsbHidBaseDevice device, bool synchronized)
        {

            Console.WriteLine(synchronized ? "Communication synchronized" : "Communication lost");

            if (synchronized)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                   {
                       Console.WriteLine("HidPipeSynchronized, send ApplicationRunning");
                       GariStatus?.Invoke(device, GariDeviceStatus.ApplicationRunning);
                   }));
            }
            else
            {
                // Waiting for GARI timing is handled in the device status event
            }
        }

        /// <summary>
        /// Only acts when the current device is in bootloader mode. It writes the start command
        /// with a 500 ms timeout and ignores the result. It blocks the calling thread for about 1.5
        /// s of sleeps, then posts WaitingForGari to the UI dispatcher.
        /// </summary>
        public void BootloaderStartApp()
        {
            if (m_Device != null && m_Device.Usage == UsbHidBootloaderCommon.DeviceUsageBootloader)
            {
                UsbHidBootloaderCommon pCmd = new UsbHidBootloaderCommon();
                { 
                    byte[] pData = pCmd.GenerateStartOrAbort(false);
                    byte[] pResult = new byte[64];

                    // Giving the PIC some time to to go through power down is important
                    Thread.Sleep(500);

                    m_Device.Write(pData, ref pResult, 500);

                    // Give the bootloader some time to organize itself before retrying to find a device
                    Thread.Sleep(1000);
                    // After boot command has been sent, the bootloader will not be available
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                   {
                       GariStatus?.Invoke(m_Device, GariDeviceStatus.WaitingForGari);
                   }));
                }
            }
        }

        /// <summary>
        /// Only logs; device changes cause no state change.
        /// </summary>
        private void ChangedDevice(UsbHidBaseDevice device)
        {
            Console.WriteLine("UsbSystem.ChangeDevice(), shouldn't be here!");
        }

        /// <summary>
        /// Runs on the USB library's event thread. Only the GARI product is handled, and m_Device
        /// is cleared in both modes.
        /// </summary>
        private void RemoveDevice(UsbHidBaseDevice device)
        {
            Console.WriteLine(string.Format($"UsbSystem: Device Removed: {device.ProductId:x}"));

            // GARI is the product this tool manages. Other devices from the filtered vendor
            // are ignored.
            if((TPriviLiaProduct)device.ProductId == TPriviLiaProduct.GARI)
            {
                m_Device = null;

                if(device.Usage == UsbHidBootloaderCommon.DeviceUsageBootloader)
                {
                    // ignore, this event seems to happen randomly after we connect to the bootloader
                }
                else
                {
                    // Kick down all tunnels and streams
                    if (this.m_pHidTunnel != null)
                    {
                        // Stopping the pipe before clearing it means later commands get null from
                        // TransferSync instead of using a dead device.
                        this.m_pHidTunnel.Stop();
                        this.m_pHidTunnel = null;
                    }
                    Console.WriteLine("RemoveDevice Gari App Mode, sending ApplicationExited");
                    // Raised synchronously on the library's thread, unlike the dispatcher-posted
                    // statuses.
                    GariStatus?.Invoke(device, GariDeviceStatus.ApplicationExited);
                }
            }
        }

        /// <summary>
        /// Records the GARI device and reports its mode. In application mode it builds the pipe and
        /// wires channels 1 and 3 to the log handler and channel 0 to the reply buffer. Handlers
        /// are attached before Start so no early message is missed; ApplicationRunning follows
        /// later from HidPipeSynchronized.
        /// </summary>
        private void AddDevice(UsbHidBaseDevice device)
        {
            Console.WriteLine(string.Format($"UsbSystem/{Thread.CurrentThread.Name}: Device Added: {device.ProductId:x}"));

            if ((TPriviLiaProduct)device.ProductId == TPriviLiaProduct.GARI)
            {
                m_Device = device;

                if (device.Usage == UsbHidBootloaderCommon.DeviceUsageBootloader)
                {
                    // "Waiting for GARI ..."
                    GariStatus?.Invoke(device, GariDeviceStatus.BootloaderRunning);
                }
                else
                {
                    // First interface is based on hid pipe
                    // "Waiting for application start ..."
                    GariStatus?.Invoke(device, GariDeviceStatus.WaitingForApplicationStart);

                    Console.WriteLine("UsbSystem: This is a Gari");
                    m_pHidTunnel = new HidPipe(device);
                    m_pHidTunnel.Synchronized += HidPipeSynchronized;

                    HidPipeChannel pLogChannel = m_pHidTunnel.GetChannel(1);
                    pLogChannel.CompleteDataReceived += TunnelLogDataReceived;

                    HidPipeChannel pLogData = m_pHidTunnel.GetChannel(3);
                    pLogData.CompleteDataReceived += TunnelLogDataReceived;

                    HidPipeChannel pToolStdout = m_pHidTunnel.GetChannel(0);
                    pToolStdout.CompleteDataReceived += TunnelDataReceived;

                    Console.WriteLine("UsbSystem: Starting HidPipe");
                    m_pHidTunnel.Start();
                }
            }
        }

        #region Business functions

       
        /// <summary>
        /// Wraps a bare command name as a JSON object whose t member is that name (for example,
        /// "hello") and sends it through Command. It logs only when a reply was expected and none
        /// came.
        /// </summary>
        private T SimpleCommand<T>(string command, int iTimeoutMs = TRANSFER_SYNC_TIMEOUT_MS, bool expectReply = true)
        {
            string cmd = JsonHelper.Serialize(new { t = command }, false);
            T pObject = Command<T>(cmd, iTimeoutMs, expectReply);

   
            if (expectReply && pObject == null)
            {
                Console.WriteLine(String.Format("ERROR: SimpleCommand({0}): Empty reply", command));
            }

            return pObject;
        }

        /// <summary>
        /// Encodes the JSON as ASCII, where any non-ASCII character becomes '?'. Tries TransferSync
        /// up to COMMAND_ATTEMPTS times, then parses the reply into T. Returns default(T), which is
        /// null for the reply classes, on no reply or unparseable JSON.
        /// </summary>
        private T Command<T>(string s, int iTimeoutMs = TRANSFER_SYNC_TIMEOUT_MS, bool expectReply = true)
        {
            byte[] pCommand = Encoding.ASCII.GetBytes(s);
            
            byte[] pReply = null;

            // Start by deducing how errorneous communication interface is
            int iAttempts = 0;
            for (iAttempts = 0; iAttempts < this.COMMAND_ATTEMPTS; ++iAttempts)
            {
                pReply = TransferSync(pCommand, iTimeoutMs);
                if (pReply != null)     // Communication worked
                {
                    break;
                }
                else                // Communication failed
                {
                    // Without an expected reply, a single failed attempt ends the loop with no
                    // sleep.
                    if(!expectReply)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(COMMAND_ATTEMPT_DELAY_MS);
                    }
                }
            }

            if (pReply == null)
            {
                if(expectReply)     // If we dont expect a reply; no error message
                    Console.WriteLine(string.Format("Command({0}) no response.", s));

                return default(T);
            }
            else
            {
                // iAttempts counts the failures before success; if the third try answers, it is 2.
                if (iAttempts > 0)
                {
                    Console.WriteLine(String.Format("WARNING: Command({0}) worked on {1}th attempt! Response: {2}", s, iAttempts, pReply));
                }

                try
                {
                    String sReply = Encoding.ASCII.GetString(pReply);
                    return JsonHelper.Deserialize<T>(sReply);
                }
                catch (Exception e)
                {
                    Console.WriteLine(String.Format("Command(): Can't parse JSON: {0}", e.Message));
                    return default(T);
                }
            }
        }

    
        /// <summary>
        /// ins and outs must each have at least four entries, because indexes 0 to 3 are read
        /// before anything is sent. cell_rate goes out as cell_charge_rate_mv, together with
        /// CURRENT_VERSION.
        /// </summary>
        public bool ConfigSet(
            int capacity, int max_site_current_ma, 
            int charge_rate, int cell_rate, 
            string[] outs, string[] ins)
        {
            string s = JsonHelper.Serialize(
                new
                {
                    t = "config-set",
                    c = new
                    {
                        v = CURRENT_VERSION,
                        max_site_current_ma,
                        charge_rate,
                        capacity,
                        cell_charge_rate_mv = cell_rate,
                        i1 = ins[0],
                        i2 = ins[1],
                        i3 = ins[2],
                        i4 = ins[3],
                        o1 = outs[0],
                        o2 = outs[1],
                        o3 = outs[2],
                        o4 = outs[3]
                    }
                }, false);

            
            var reply = Command<GariJsonReply>(s, TRANSFER_SYNC_TIMEOUT_MS);

            // Returns false both on no reply and on a reply whose status is not "ok".
            if (reply == null || !reply.OK)
            {
                return false;
            }
            else
            {
                // Reflect changes in local data until next resync
                this.config.capacity = capacity;
                // Other fields of the cache keep their previous values until the next ConfigGet.
                this.config.charge_rate = charge_rate;

                return true;
            }
        }

        /// <summary>
        /// Returns the raw reply, which may carry an error status, or null on no reply, so callers
        /// should check OK.
        /// </summary>
        public GariJsonConfigReply ConfigGet()
        {
            GariJsonConfigReply response = SimpleCommand<GariJsonConfigReply>("config-get", TRANSFER_SYNC_TIMEOUT_MS);

            if (response != null)
            {
                // The cache is replaced even when the status is not "ok", but only by a reply
                // that has a "c" member.
                if (response.config != null) config = response.config;
            }
            else
                Console.WriteLine("************************** ERROR: ConfigReply = null");

            return response;
        }

        /// <summary>
        /// Returns the reply or null; success is decided by the caller.
        /// </summary>
        public GariJsonReply EnableLogging()
        {
            return SimpleCommand<GariJsonReply>("enable-log", TRANSFER_SYNC_TIMEOUT_MS);
        }

        /// <summary>
        /// Returns the reply or null. Callers should check OK and the length of d before using the
        /// accessors.
        /// </summary>
        public GariJsonSystemStatusReply SystemStatusGet()
        {
            GariJsonSystemStatusReply status = SimpleCommand<GariJsonSystemStatusReply>("system-status-get", TRANSFER_SYNC_TIMEOUT_MS);

            if (status != null)
            {
                // A reply without "d" prints no values. The status accessors index d from 0 to 13
                // and need at least 14 values.
                Console.WriteLine(string.Format("Received system status: {0}.", status.d?.ToArray()));
            }
            else
                Console.WriteLine("*************************** ERROR: SystemStatusReply = null");

            return status;
        }

        /// <summary>
        /// Returns the reply or null, logging only the null case.
        /// </summary>
        public GariJsonBuildinfoReply BuildinfoGet()
        {
            GariJsonBuildinfoReply buildInfoReply = SimpleCommand<GariJsonBuildinfoReply>("buildinfo-get", TRANSFER_SYNC_TIMEOUT_MS);

            if (buildInfoReply != null)
            {
           }
            else
                Console.WriteLine("*************************** ERROR: BuildinfoReply = null");

            return buildInfoReply;
        }

        /// <summary>
        /// Parsed through JsonHelper rather than the log converter; its status stays "error" if the
        /// reply lacks one.
        /// </summary>
        public GariJsonScheduledChargeReply ScheduledChargeGet()
        {
            GariJsonScheduledChargeReply reply = SimpleCommand<GariJsonScheduledChargeReply>("charge-scheduled-get", TRANSFER_SYNC_TIMEOUT_MS);
            if(reply != null)
            {

            }
            else
                Console.WriteLine("************************** ERROR: ScheduledChargeReply = null");

            return reply;
        }

        /// <summary>
        /// True only when the device answers with status "ok".
        /// </summary>
        public bool Hello()
        {
            GariJsonReply pReply = SimpleCommand<GariJsonReply>("hello");

            if (pReply != null && pReply.OK)
            {
                Console.WriteLine("Gari says hi.");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// A single attempt with no reply expected; the result is discarded and failures are not
        /// reported.
        /// </summary>
        public void DeviceRestart()
        {
            GariJsonReply reply = SimpleCommand<GariJsonReply>("restart", TRANSFER_SYNC_TIMEOUT_MS, false);
        }

        /// <summary>
        /// True only on an "ok" reply; a missing reply and a rejection both give false.
        /// </summary>
        public bool ForceChargeStart()
        {
            GariJsonReply reply = SimpleCommand<GariJsonReply>("charge-start");
            if (reply != null && reply.OK)
            {
                Console.WriteLine("Force Charge initiated.");
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Same pattern as ForceChargeStart with the "charge-stop" command.
        /// </summary>
        public bool StopCharge()
        {
            GariJsonReply reply = SimpleCommand<GariJsonReply>("charge-stop");
            if (reply != null && reply.OK)
            {
                Console.WriteLine("Stop Charge initiated.");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// True only on an "ok" reply.
        /// </summary>
        public bool NewBatteryInstalled()
        {
            GariJsonReply reply = SimpleCommand<GariJsonReply>("new-battery-installed");
            if (reply != null && reply.OK)
            {
                Console.WriteLine("New Battery installed OK.");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// On success, MessageBox.Show blocks until the box is dismissed, so this method does not
        /// return before then and must run on a thread that can show UI.
        /// </summary>
        public bool ScheduleChargeSoon()
        {
            GariJsonReply reply = SimpleCommand<GariJsonReply>("schedule-charge-soon");
            if (reply != null && reply.OK)
            {
                MessageBox.Show("Schedule Charge Soon OK.");
                Console.WriteLine("Schedule Charge Soon OK.");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// True only on an "ok" reply.
        /// </summary>
        public bool ClearEventLog()
        {
            GariJsonReply reply = SimpleCommand<GariJsonReply>("events-clear");
            if (reply != null && reply.OK)
            {
                Console.WriteLine("Event log cleared.");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Logs a missing reply and a rejected start differently, but returns false for both.
        /// </summary>
        public bool BatteryTestStart()
        {
            GariJsonReply reply = SimpleCommand<GariJsonReply>("battery-test-start");
            if (reply != null)
            {
                if (reply.OK)
                {
                    Console.WriteLine("Battery test started.");
                    return true;
                }
                else
                {
                    Console.WriteLine("Couldn't start battery test.");
                    return false;
                }
            }
            else
            {
                Console.WriteLine("No battery test start reply.");
                return false;
            }
        }
        /// <summary>
        /// Sends the PC's local time split into fields at one-second resolution, with no time zone.
        /// "M" is the month and "m" the minute. Shows a message box on failure.
        /// </summary>
        public bool SyncDateTime()
        {
            DateTime now = DateTime.Now;
            Console.WriteLine(string.Format("Synch dt to {0}", now));

            string cmd = JsonHelper.Serialize(new
            {
                t = "datetime-set",
                c = new
                {
                    y = now.Year,
                    M = now.Month,
                    d = now.Day,
                    h = now.Hour,
                    m = now.Minute,
                    s = now.Second
                }
            }, false
        );
            var reply = Command<GariJsonReply>(cmd, TRANSFER_SYNC_TIMEOUT_MS);

            if (reply == null || !reply.OK)
            {
                MessageBox.Show("Error Saving Date and Time");
                return false;
            }
            else
                return true;

        }
        /// <summary>
        /// Must run before any command. If the HID class library cannot be loaded, it reports the
        /// error and starts no threads, so m_bRunning stays false.
        /// </summary>
        public void Initialize()
        {
            Console.WriteLine("UsbSystem.Initialize()");
            TUsbHidLibrary eUsbLibrary = TUsbHidLibrary.HIDCLASS;

            m_pUsbHid = UsbHidHost.Generate(eUsbLibrary);
            if (m_pUsbHid != null)
            {
                // Trigger update of UI should be fired from the device events for now ... 
                m_pUsbHid.VendorId = new UInt16[] { (UInt16)TPriviLiaVendor.GalleFenWest };    // Filter events
                // The vendor filter is set before the handlers are attached and Start is called,
                // so only matching devices raise events.
                m_pUsbHid.OnDeviceAdded += new Action<UsbHidBaseDevice>(AddDevice);    // When library access is ready and data is connected
                m_pUsbHid.OnDeviceRemoved += new Action<UsbHidBaseDevice>(RemoveDevice); // When library access is ready and data is no longer connected
                m_pUsbHid.OnDeviceChanged += new Action<UsbHidBaseDevice>(ChangedDevice); // This really is spammed 
                m_pUsbHid.Start();

                m_bRunning = true;
                m_pLogDataReceiveThread = new Thread(LogDataReceiveThreadFunc);
                // Background threads do not keep the process alive if Stop is never called.
                m_pLogDataReceiveThread.IsBackground = true;
                m_pLogDataReceiveThread.Priority = ThreadPriority.BelowNormal;
                m_pLogDataReceiveThread.Name = "Log data receive Q thread";
                m_pLogDataReceiveThread.Start();

                m_pRealtimeLogRequesterThread = new Thread(RealtimeLogRequesterThread);
                m_pRealtimeLogRequesterThread.IsBackground = true;
                m_pRealtimeLogRequesterThread.Priority = ThreadPriority.BelowNormal;
                m_pRealtimeLogRequesterThread.Name = "Realtime log entry fetcher";
                m_pRealtimeLogRequesterThread.Start();
            }
            else
            {
                MessageBox.Show(string.Format("UsbSystem.Initialize: Could not load library: {0}", eUsbLibrary));
                Console.WriteLine(string.Format("UsbSystem.Initialize(): Could not load library {0}", eUsbLibrary));
            }
        }

        /// <summary>
        /// Stops device events first, clears the run flag, then signals both waiters so the loops
        /// wake early. It waits only for the log receive thread to finish.
        /// </summary>
        public void Stop()
        {
            m_pUsbHid.Stop();
            m_bRunning = false;
            m_pLogDataRecvWaiter.Done();
            m_pRealtimeLogWaiter.Done();
            m_pLogDataReceiveThread.Join();
        }

        #endregion
    }
}
