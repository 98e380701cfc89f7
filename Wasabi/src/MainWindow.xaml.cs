/*
 * Drives the main window of a desktop tool for a battery-charging USB device. It reacts to
 * connection status changes and, once the application runs, does a handshake that reads build
 * info, status, scheduled charge and configuration. After that it streams realtime log messages
 * into shared state, text logs and OxyPlot charts. USB events reach handlers subscribed in the
 * constructor; these update the shared device state object on the calling thread and marshal every
 * control change onto the UI thread with Dispatcher.BeginInvoke. Label refreshes are throttled to
 * about once per second by a shared timer and a delayed pool-thread retry. Button handlers send
 * commands, save settings, export the data log and flash firmware from a zip package.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using OxyPlot.Axes;
using Talvorix;
using Ionic.Zip;

namespace Wasabi
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constants
        /// <summary>
        /// Throttle period for label refreshes. PopulateCurrentEntry and MaybeUpdateGariGuiState
        /// redraw only when more than this many milliseconds have passed. The delayed refresh
        /// worker sleeps this plus 500 ms, 1500 ms in all.
        /// </summary>
        private const int REALTIME_DATA_UPDATE_DISPLAY_INTERVAL_MS = 1000;
        #endregion

        #region Enums
        /// <summary>
        /// Connection mode kept in m_ApplicationMode. GariDeviceStatus derives it from USB status
        /// events and uses it to choose which tab, labels and buttons are live. StartingApplication
        /// covers both the waiting-for-device and the waiting-for-start statuses.
        /// </summary>
        public enum ApplicationMode
        {
            Disconnected,
            Application,
            StartingApplication,
            Bootloader
        }

        /// <summary>
        /// Each member's ordinal is used twice: as the index into a snapshot entry's d array, and
        /// as the index of its series in plotData. Reordering or inserting members shifts both, so
        /// the snapshot layout, this enum and the series list must stay aligned. For example,
        /// BatteryCurrent has ordinal 3, so it reads d[3] and Series[3].
        /// </summary>
        public enum DataSampleType
        {
            SiteVoltage,
            SiteCurrent,
            [Description("Voltage")]
            BatteryVoltage,
            [Description("Current")]
            BatteryCurrent,
            SystemVoltage,
            Temperature,
            BackupBatteryVoltage,
        }

        /// <summary>
        /// MovingSeriesInitialize builds one series per member. PlotMovingCurrentInitialize adds
        /// the five site-current members to the moving-current chart in a fixed order, and
        /// PopulateMovingCurrentEntry indexes them by that position.
        /// </summary>
        private enum MovingSampleType
        {
            [Description("24h Minimum")]
            SiteVoltageMinimum24h,
            [Description("24h Maxiumum")]
            SiteVoltageMaximum24h,
            [Description("1s Minimum")]
            SiteCurrentMinimum1s,
            [Description("1s Maximum")]
            SiteCurrentMaximum1s,
            [Description("1h Average")]
            SiteCurrentAverage1h,
            [Description("4h Average")]
            SiteCurrentAverage4h,
            [Description("24h Average")]
            SiteCurrentAverage24h,
        }

        /// <summary>
        /// Site-voltage traces of the moving chart. PlotMovingInitialize adds them in this order,
        /// so PopulateSiteVoltage writes snapshots to Series[0], 24 h minimums to Series[1] and 24
        /// h maximums to Series[2].
        /// </summary>
        public enum SiteVoltageType
        {
            [Description("Snapshot")]
            Snapshot,
            [Description("24h Minimum")]
            Minimum24h,
            [Description("24h Maximum")]
            Maximum24h,
        }
        #endregion

        #region Gari Data Structures

        /// <summary>
        /// Client-side mirror of the device state. The handshake status reply fills it, log events
        /// update it piecemeal, and MaybeUpdateGariGuiState reads it to build labels.
        /// GariDeviceStatus replaces the whole object with a fresh default instance when the device
        /// disconnects or enters the bootloader, so every field falls back to the initialisers
        /// below.
        /// </summary>
        public class GariState
        {
            public enum V230
            {
                OK,
                Fail
            }

            public enum Vin
            {
                OK,
                Fail,
            }

            public enum Vout
            {
                OK,
                Fail,
            }

            public enum Tamper
            {
                OK,
                Tamper,
            }

            public enum Battery
            {
                OK,
                Forced,
                Low,
                Disconnected,
            }

            /// <summary>
            /// Charge phases. The handshake maps numeric device codes 0 to 9 onto a subset of
            /// these, and log events such as charge-bulk set others; Waiting is only the initial
            /// default. Any value other than Done is shown as Charging (...) in the battery label.
            /// </summary>
            public enum Charge
            {
                Waiting,
                Started,
                Cancel,
                Done,
                Fail,
                Busy,
                FindCurrent,
                Bulk,
                ABS,
                BulkError,
                ABSError,
                FindCurrentError,
                Scheduled,
                FailCurrentExceeded
            }

            public enum Fuse
            {
                OK,
                Fail,
            }

            public enum ABatMeasure
            {
                OK,
                Fail,
            }

            public enum ASiteMeasure
            {
                OK,
                Fail,
            }

            /// <summary>
            /// Settings shown in the settings panel. The numeric fields come from the handshake's
            /// config reply and are overwritten after a successful save. The eight I/O strings are
            /// filled only from the device reply and start empty rather than null.
            /// </summary>
            public class Config
            {
                public int capacity;
                public int charge_rate;
                public int cell_charge_rate_mv;
                public int max_site_current_ma;
                public string out1 = "";
                public string out2 = "";
                public string out3 = "";
                public string out4 = "";

                public string in1 = "";
                public string in2 = "";
                public string in3 = "";
                public string in4 = "";
            }

            /// <summary>
            /// Firmware build info, copied from the build-info reply and formatted into the
            /// firmware version label.
            /// </summary>
            public class Version
            {
                public long Major, Minor, Patch;
                public string Date, Type;
            }

            public Version version;
            public Config config;
            public V230 v230_state = V230.OK;
            public Vin vin_state = Vin.OK;
            public long vin = 0;
            public Vout vout_state = Vout.OK;
            /// <summary>
            /// Minutes until 80 % charge. It is shown only while the charge state is Bulk and the
            /// value is positive.
            /// </summary>
            public long charge_eta_80;

            public Tamper tamper = Tamper.OK;
            public Battery battery = Battery.OK;
            /// <summary>
            /// battery_level is a percentage, shown unless it is 0 or above 110. battery_time is
            /// remaining minutes at the current load; its label stays empty when the value is zero
            /// or negative.
            /// </summary>
            public long battery_level = 0, battery_time = 0;
            public Charge charge = Charge.Waiting;
            public Fuse fuse = Fuse.OK;
            public ABatMeasure abatmeasure = ABatMeasure.OK;
            public ASiteMeasure asitemeasure = ASiteMeasure.OK;
            internal long battery_age = 0;
            internal DateTime last_critical_discharge;
            /// <summary>
            /// -1 marks health as unknown: MaybeUpdateGariGuiState blanks the health label for any
            /// negative value.
            /// </summary>
            internal long battery_health = -1;
            internal bool battery_test_active = false;

            /// <summary>
            /// Cell count per pack. It is multiplied by the per-cell charge voltage in millivolts
            /// to show the pack's maximum charge voltage; 2400 mV gives 2400 × 12 / 1000.0 = 28.8
            /// V.
            /// </summary>
            internal readonly int CELLS_PER_PACK = 12;

            /// <summary>
            /// Creates the nested config and version objects so label formatting can read them
            /// before the handshake has filled them.
            /// </summary>
            public GariState()
            {
                config = new Config();
                version = new Version();
            }
        }

        /// <summary>
        /// Starts in Bootloader, so the first ApplicationRunning status is never taken for a repeat
        /// and always queues the handshake.
        /// </summary>
        public ApplicationMode m_ApplicationMode = ApplicationMode.Bootloader;
        /// <summary>
        /// Set when the user asks, from the running application, to enter firmware upgrade mode.
        /// GariDeviceStatus checks it when the bootloader status arrives.
        /// </summary>
        private bool m_BootloaderRequestedByGUI = false;
        /// <summary>
        /// Shared device state. It is written from the handshake's pool thread, from the log
        /// handlers and from the UI thread, and is replaced wholesale on disconnect or bootloader
        /// entry.
        /// </summary>
        GariState Gari = new GariState();
        #endregion


        Dictionary<DataSampleType, LineSeries> dataSeries = new Dictionary<DataSampleType, LineSeries>();
        Dictionary<MovingSampleType, LineSeries> movingSeries = new Dictionary<MovingSampleType, LineSeries>();
        Dictionary<SiteVoltageType, LineSeries> siteVoltageSeries = new Dictionary<SiteVoltageType, LineSeries>();

        /// <summary>
        /// Start mark for the once-per-second label throttle in PopulateCurrentEntry; it is
        /// restarted each time that method refreshes the labels.
        /// </summary>
        long m_iLatestGuiUpdateFromRealtimeData = long.MinValue;

        Thread plotDataThread;
        bool movingPlotThreadRunning = true;
        bool dataPlotThreadRunning = true;

        public MainWindow()
        {
            
            InitializeComponent();

            // One view model instance becomes the DataContext of every chart. The initializers
            // below then attach series to each chart's Model.
            MainViewModel context = new MainViewModel();
            context.Init();

            // Order matters: PlotMovingInitialize runs MovingSeriesInitialize, which fills the
            // movingSeries dictionary that PlotMovingCurrentInitialize reads. Swapping these two
            // calls would fail with a missing dictionary key.
            PlotMovingInitialize(context);
            PlotMovingCurrentInitialize(context);
            PlotDataInitialize(context);

            // Pause is called on the logger before the first label update. LoggingLabelUpdate
            // derives the Pause/Resume button text from the logger's State.
            m_Logger.Pause();
            LoggingLabelUpdate();

            labelConnected.Content = "Disconnected";

            // Handlers are attached before USB initialization starts, so statuses and logs raised
            // during initialization reach them.
            UsbSystem.Instance.GariStatus += GariDeviceStatus;
            UsbSystem.Instance.GariLogReceived += LogReceived;
            UsbSystem.Instance.GariDebugLogReceived += DebugLogReceived;
            UsbSystem.Instance.GariDataReceived += DataReceived;

            // Initialization runs on a pool thread, so the constructor returns and the window can
            // appear without waiting for USB setup.
            System.Threading.ThreadPool.QueueUserWorkItem((state) => {
                Thread.Sleep(0);
                UsbSystem.Instance.Initialize();
            });
            
        }

        /// <summary>
        /// Builds one styled LineSeries per MovingSampleType into movingSeries and one per
        /// SiteVoltageType into siteVoltageSeries. The plot initializers then choose which of these
        /// to add to which chart.
        /// </summary>
        void MovingSeriesInitialize()
        {
            foreach (var sampleType in (MovingSampleType[])Enum.GetValues(typeof(MovingSampleType)))
            {
                MarkerType markerType = MarkerType.None;
                OxyColor markerColor = OxyColors.Automatic;
                int thickness = 1;

                // The 1 s extremes get thicker red and blue lines without markers. The three
                // averages keep automatic colours and are told apart by star, square and cross
                // markers.
                if (sampleType == MovingSampleType.SiteCurrentMaximum1s)
                {
                    markerType = MarkerType.None;
                    markerColor = OxyColors.Red;
                    thickness = 2;
                }
                else if (sampleType == MovingSampleType.SiteCurrentMinimum1s)
                {
                    markerType = MarkerType.None;
                    markerColor = OxyColors.Blue;
                    thickness = 2;
                }
                else if (sampleType == MovingSampleType.SiteCurrentAverage24h)
                {
                    markerType = MarkerType.Star;
                }
                else if (sampleType == MovingSampleType.SiteCurrentAverage4h)
                {
                    markerType = MarkerType.Square;
                }
                else if (sampleType == MovingSampleType.SiteCurrentAverage1h)
                {
                    markerType = MarkerType.Cross;
                }

                movingSeries[sampleType] = new LineSeries() { StrokeThickness = thickness, Title = G.Enum(sampleType), MarkerType = markerType, Color = markerColor };
            }

            // Site-voltage traces default to black. The 24 h maximum is red with squares, the 24 h
            // minimum is blue with circles, and the snapshot keeps a plain black line.
            foreach (var sampleType in (SiteVoltageType[])Enum.GetValues(typeof(SiteVoltageType)))
            {
                MarkerType markerType = MarkerType.None;
                OxyColor markerColor = OxyColors.Black;

                if (sampleType == SiteVoltageType.Maximum24h)
                {
                    markerType = MarkerType.Square;
                    markerColor = OxyColors.Red;
                }
                else if (sampleType == SiteVoltageType.Minimum24h)
                {
                    markerType = MarkerType.Circle;
                    markerColor = OxyColors.Blue;
                }
                else if (sampleType == SiteVoltageType.Snapshot)
                {
                }

                siteVoltageSeries[sampleType] = new LineSeries() { StrokeThickness = 2, Title = G.Enum(sampleType), Color = markerColor, MarkerType = markerType };
            }
        }

        /// <summary>
        /// Handshake run on a pool thread by GariDeviceStatus once the application reports running.
        /// It greets the device, reads build info, status, scheduled charge and configuration, then
        /// enables logging and the action buttons. It returns false only when the greeting or the
        /// build-info request fails, before any state is touched. Later failures are written to the
        /// console and the method still returns true. Its blocking sleeps are acceptable because it
        /// is only ever queued to the thread pool.
        /// </summary>
        bool GariAddedInit()
        {
            bool hello = UsbSystem.Instance.Hello();

            if (!hello)
                return false;

            // Waits one second after the greeting and again after build info, so at least two
            // seconds pass before the status request.
            Thread.Sleep(1000);

            var buildinfo = UsbSystem.Instance.BuildinfoGet();

            if (buildinfo == null)
                return false;

            Thread.Sleep(1000);

            Gari.version.Major = buildinfo.Major;
            Gari.version.Minor = buildinfo.Minor;
            Gari.version.Patch = buildinfo.Patch;
            Gari.version.Date = buildinfo.Date;
            Gari.version.Type = buildinfo.Type;

            var status = UsbSystem.Instance.SystemStatusGet();
            // Status fields are applied only when the reply exists, reports OK and carries data.
            // Otherwise the defaults remain and the handshake moves on to the scheduled charge.
            if (status != null && status.OK && status.d != null)
            {
                // Device charge codes 0 to 9 are translated case by case. Code 0 becomes Done, not
                // Waiting, and any code outside 0 to 9 leaves the previous charge state in place.
                switch ((uint)status.ChargeState)
                {
                    case 0: Gari.charge = GariState.Charge.Done; break;
                    case 1: Gari.charge = GariState.Charge.Fail; break;
                    case 2: Gari.charge = GariState.Charge.FailCurrentExceeded; break;
                    case 3: Gari.charge = GariState.Charge.Cancel; break;
                    case 4: Gari.charge = GariState.Charge.FindCurrent; break;
                    case 5: Gari.charge = GariState.Charge.FindCurrentError; break;
                    case 6: Gari.charge = GariState.Charge.Bulk; break;
                    case 7: Gari.charge = GariState.Charge.ABS; break;
                    case 8: Gari.charge = GariState.Charge.Busy; break;
                    case 9: Gari.charge = GariState.Charge.Scheduled; break;
                }

                // Battery codes 0 to 3 map in enum order; any other code leaves the battery state
                // as it was.
                switch ((uint)status.BatteryState)
                {
                    case 0: Gari.battery = GariState.Battery.OK; break;
                    case 1: Gari.battery = GariState.Battery.Forced; break;
                    case 2: Gari.battery = GariState.Battery.Low; break;
                    case 3: Gari.battery = GariState.Battery.Disconnected; break;
                }
                Gari.battery_level = status.BatteryLevel;
                Gari.battery_time = status.BatteryTime;

                // Any nonzero device state maps to Fail.
                Gari.vin_state = status.VinState == 0 ? GariState.Vin.OK : GariState.Vin.Fail;
                Gari.v230_state = status.V230State == 0 ? GariState.V230.OK : GariState.V230.Fail;
                Gari.fuse = status.FuseState == 0 ? GariState.Fuse.OK : GariState.Fuse.Fail;
                Gari.abatmeasure = status.AbatState == 0 ? GariState.ABatMeasure.OK : GariState.ABatMeasure.Fail;
                Gari.asitemeasure = status.AsiteState == 0 ? GariState.ASiteMeasure.OK : GariState.ASiteMeasure.Fail;
                // Tamper arrives as a boolean, unlike the numeric states above.
                Gari.tamper = status.Tamper ? GariState.Tamper.Tamper : GariState.Tamper.OK;
                Gari.battery_health = status.BatteryHealth;
                Gari.charge_eta_80 = status.MinutesLeftTo80PercentCharge;
                Gari.battery_age = status.BatteryInstalledDays;
                Gari.last_critical_discharge = status.LastCriticalDischarge;

                // Throttled refresh: the labels are rebuilt only if more than a second has passed
                // since the previous call, and a delayed retry is scheduled either way.
                MaybeUpdateGariGuiState();
            }


            // The scheduled-charge timestamp is written to its label on the UI thread. A missing
            // reply leaves the label as it was and only logs to the console.
            var scheduledCharge = UsbSystem.Instance.ScheduledChargeGet();
            if (scheduledCharge != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    guiLabelScheduledCharge.Content = scheduledCharge.stamp.ToString();
                }));
            }
            else
                Console.WriteLine("****************** ERROR Receiving ScheduledChargeReply");

            UsbSystem.GariJsonConfigReply reply = null;

            // Workaround
            for (var n = 0; n < 10; n++)
            {
                reply = UsbSystem.Instance.ConfigGet();
                if (reply != null && reply.OK)
                    break;
                Thread.Sleep(200);
            }

            // Config values are copied into Gari.config inside the dispatched action. They
            // therefore change on the UI thread together with the text boxes and combo boxes that
            // display them.
            if (reply != null && reply.OK)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Gari.config.out1 = reply.config.out1;
                    Gari.config.out2 = reply.config.out2;
                    Gari.config.out3 = reply.config.out3;
                    Gari.config.out4 = reply.config.out4;
                    Gari.config.in1 = reply.config.in1;
                    Gari.config.in2 = reply.config.in2;
                    Gari.config.in3 = reply.config.in3;
                    Gari.config.in4 = reply.config.in4;
                    Gari.config.capacity = reply.config.capacity;
                    Gari.config.charge_rate = reply.config.charge_rate;
                    Gari.config.cell_charge_rate_mv = reply.config.cell_charge_rate_mv;
                    Gari.config.max_site_current_ma = reply.config.max_site_current_ma;
                    this.textCapacity.Text = Gari.config.capacity.ToString();
                    // Max charge voltage is per-cell millivolts × CELLS_PER_PACK / 1000.0; for
                    // example 2350 mV × 12 / 1000.0 = 28.2 V. The .0 forces floating-point
                    // division; integer division would give 28.
                    this.guiBatteryMeta.Content = string.Format("Capacity: {0} Ah. Max charge: {1} V", Gari.config.capacity, Gari.config.cell_charge_rate_mv * Gari.CELLS_PER_PACK / 1000.0);
                    this.textChargeRate.Text = Gari.config.charge_rate.ToString();
                    this.textMaxSiteCurrentMa.Text = Gari.config.max_site_current_ma.ToString();

                    // Selects the combo box item whose Tag text equals the configured millivolts.
                    // With no match the previous selection stays. Every item needs a Tag, or
                    // ToString throws.
                    var currState = Gari.config.cell_charge_rate_mv.ToString();
                    foreach (ComboBoxItem item in this.guiOptionsCellChargeRate.Items)
                    {
                        if (item.Tag.ToString() == currState)
                        {
                            this.guiOptionsCellChargeRate.SelectedItem = item;
                        }
                    }

                    // IoFunction turns the output and input strings into combo box indices;
                    // buttonSaveSettings_Click converts the indices back when saving.
                    this.guiOptionsOutput1.SelectedIndex = IoFunction.OutStringToIndex(Gari.config.out1);
                    this.guiOptionsOutput2.SelectedIndex = IoFunction.OutStringToIndex(Gari.config.out2);
                    this.guiOptionsOutput3.SelectedIndex = IoFunction.OutStringToIndex(Gari.config.out3);
                    this.guiOptionsOutput4.SelectedIndex = IoFunction.OutStringToIndex(Gari.config.out4);

                    this.guiOptionsInput1.SelectedIndex = IoFunction.InStringToIndex(Gari.config.in1);
                    this.guiOptionsInput2.SelectedIndex = IoFunction.InStringToIndex(Gari.config.in2);
                    this.guiOptionsInput3.SelectedIndex = IoFunction.InStringToIndex(Gari.config.in3);
                    this.guiOptionsInput4.SelectedIndex = IoFunction.InStringToIndex(Gari.config.in4);
                }));
            }
            else
            {
                // On a failed or missing reply, the raw reply and its config, if present, go to
                // the console. The settings controls keep their old contents.
                Console.WriteLine($"=> {reply}");
                if(reply != null && reply.config != null)
                    Console.WriteLine($"=> config {reply.config}");
            }

            // Enables device logging as the last device request of the handshake, after
            // configuration has been read.
            UsbSystem.Instance.EnableLogging();

            // The action buttons and the logging file chooser become usable only after a handshake
            // that got past build info. After an early return they stay as they were.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.labelConnected.Content = "Running";
                this.buttonSaveSettings.IsEnabled = true;
                this.guiButtonActionClearEventLog.IsEnabled = true;
                this.guiButtonActionForceCharge.IsEnabled = true;
                this.guiButtonActionScheduleChargeSoon.IsEnabled = true;
                this.guiButtonActionBatteryTest.IsEnabled = true;
                this.guiButtonActionBatteryInstallNew.IsEnabled = true;
                this.guiButtonActionSyncDateTime.IsEnabled = true;
                this.guiButtonActionStopCharge.IsEnabled = true;
                this.guiLoggingChooseFile.IsEnabled = true;
            }));

            return true;
        }

        /// <summary>
        /// Maps a USB status to a mode, then updates the controls on the UI thread and, on
        /// ApplicationRunning, runs the handshake on a pool thread.
        /// </summary>
        private  void GariDeviceStatus(UsbHid.UsbHidBaseDevice device, UsbSystem.GariDeviceStatus status)
        {
            // This first step runs on the caller's thread: the USB status picks the new
            // m_ApplicationMode. A status not listed leaves the mode unchanged.
            switch(status)
            {
                case UsbSystem.GariDeviceStatus.Disconnected:
                    m_ApplicationMode = ApplicationMode.Disconnected;
                    break;
                case UsbSystem.GariDeviceStatus.BootloaderRunning:
                    m_ApplicationMode = ApplicationMode.Bootloader;

                    if (!m_BootloaderRequestedByGUI)
                    {
                    }
                    break;
                case UsbSystem.GariDeviceStatus.WaitingForGari:
                    m_ApplicationMode = ApplicationMode.StartingApplication;
                    break;
                case UsbSystem.GariDeviceStatus.WaitingForApplicationStart:
                    m_ApplicationMode = ApplicationMode.StartingApplication;
                    break;
                case UsbSystem.GariDeviceStatus.ApplicationRunning:
                    // A repeated ApplicationRunning while already in Application mode returns
                    // before any UI work, so the handshake is queued once per connection. Any
                    // other status moves the mode away from Application and re-arms it.
                    if (m_ApplicationMode == ApplicationMode.Application)
                        return; // Maximal one time

                    m_ApplicationMode = ApplicationMode.Application;


                    break;
                case UsbSystem.GariDeviceStatus.ApplicationExited:
                    m_ApplicationMode = ApplicationMode.Disconnected;
                    // Realtime logging is stopped here, on the event thread, when the application
                    // exits. Bootloader and Disconnected stop it again in the UI action below.
                    UsbSystem.Instance.RealtimeLoggerStop();
                    break;
            }

            // All control changes run as one UI-thread action. It reads m_ApplicationMode when it
            // executes, which may already reflect a later status, while status is the value
            // captured for this event.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool firmware_upgrade_enabled = false, application_enabled = false, device_enabled = true;
                string action_restart_label = "";
                // Bootloader mode selects the first tab and enables firmware file selection. It
                // also relabels the restart button to leave upgrade mode and clears the data
                // logger.
                if (m_ApplicationMode == ApplicationMode.Bootloader)
                {
                    firmware_upgrade_enabled = true;
                    guiTabs.SelectedIndex = 0;
                    action_restart_label = "Exit Firmware Upgrade Mode";
                    this.guiTextFirmwareVersion.Content = "";
                    this.guiFirmwareChooseFile.Visibility = Visibility.Visible;
                    this.guiFirmwareChooseFile.IsEnabled = true;

                    this.m_Logger.Clear();
                }
                else if (m_ApplicationMode == ApplicationMode.Application)
                {
                    // Application mode selects the second tab, hides firmware selection and,
                    // through application_enabled, enables the settings and status panels.
                    application_enabled = true;

                    guiTabs.SelectedIndex = 1;
                    action_restart_label = "Enter Firmware Upgrade Mode";
                    this.guiFirmwareChooseFile.Visibility = Visibility.Hidden;

                    this.MaybeUpdateGariGuiState();
                    LoggingLabelUpdate();
                }
                else if (m_ApplicationMode == ApplicationMode.StartingApplication)
                {
                    // While starting, device_enabled = false greys out the restart button so it
                    // cannot be pressed mid-start.
                    action_restart_label = "Starting...";
                    device_enabled = false;
                    guiFirmwareChooseFile.Visibility = Visibility.Hidden;
                    guiTextFirmwareVersion.Content = "";
                }
                else
                {
                    // Reached in Disconnected mode. It clears the event list, so a new connection
                    // starts with an empty log.
                    Console.WriteLine($"Unknown: Other state m_ApplicationMode = {m_ApplicationMode}");
                    action_restart_label = "Start/restart button";
                    guiEventList.Clear();

                }

                // Bootloader and Disconnected wipe every live reading label and settings text box.
                // They then swap in a fresh GariState, so readings from the previous session
                // cannot reappear through the next refresh.
                if(m_ApplicationMode == ApplicationMode.Bootloader|| m_ApplicationMode == ApplicationMode.Disconnected)
                {
                    UsbSystem.Instance.RealtimeLoggerStop();

                    guiLoggingChooseFile.IsEnabled = false;

                    guiLabelABatMeasure.Content = "";
                    guiLabelFuseState.Content = "";
                    guiLabelASiteMeasure.Content = "";

                    guiLabelABatMeasure.Content = "";
                    guiLabelVbat.Content = "";
                    guiLabelVin.Content = "";
                    guiLabelVinStatus.Content = "";
                    guiLabelV230Status.Content = "";
                    guiLabelBattery.Content = "";
                    guiLabelBatteryRemaining.Content = "";
                    guiLabelBatteryRemainingTime.Content = "";
                    guiLabelTemperature.Content = "";
                    guiLabelSiteCurrent.Content = "";
                    guiLabelSiteCurrent1h.Content = "";
                    guiLabelSiteCurrent4h.Content = "";
                    guiLabelSiteCurrent24h.Content = "";
                    guiLabelSiteVoltage.Content = "";
                    guiLabelSiteVoltage24hMax.Content = "";
                    guiLabelSiteVoltage24hMin.Content = "";
                    guiLabelScheduledCharge.Content = "";
                    textChargeRate.Text = "";
                    textCapacity.Text = "";
                    guiLabelDeviceDateTime.Content = "";
                    textMaxSiteCurrentMa.Text = "";
                    this.Gari = new GariState();
                    this.MaybeUpdateGariGuiState();
                }


                // Every child of the settings and status panels is cast to Control, and a child
                // that is not a Control would throw here. The children are enabled only in
                // Application mode.
                foreach (var ctrl in guiPanelSettings.Children)
                {
                    (ctrl as Control).IsEnabled = application_enabled;
                }

                foreach (var ctrl in guiPanelStatus.Children)
                {
                    (ctrl as Control).IsEnabled = application_enabled;
                }

                // The connection label and status group box are re-enabled explicitly after the
                // panel loops, so they stay usable in every mode.
                this.labelConnected.IsEnabled = true;
                this.guiStatusGroupbox.IsEnabled = true;

                this.guiFirmwareChooseFile.IsEnabled = firmware_upgrade_enabled;
                guiBootloaderStartApp.Content = action_restart_label;
                guiBootloaderStartApp.IsEnabled = device_enabled;

                string labelConnectedText = "";

                // The connection text follows the raw USB status rather than the mode.
                // ApplicationRunning shows Initializing... until the handshake sets Running or
                // Initialization failed!.
                switch(status)
                {
                    case UsbSystem.GariDeviceStatus.Disconnected:
                        labelConnectedText = "Disconnected";
                        break;
                    case UsbSystem.GariDeviceStatus.BootloaderRunning:
                        labelConnectedText = "Bootloader";
                        break;
                    case UsbSystem.GariDeviceStatus.WaitingForGari:
                        labelConnectedText = "Waiting for Gari USB device...";
                        break;
                    case UsbSystem.GariDeviceStatus.WaitingForApplicationStart:
                        labelConnectedText = "Connecting...";
                        break;
                    case UsbSystem.GariDeviceStatus.ApplicationRunning:
                        labelConnectedText = "Initializing...";
                        break;
                    case UsbSystem.GariDeviceStatus.ApplicationExited:
                        labelConnectedText = "Disconnected";
                        break;
                }

                labelConnected.Content = labelConnectedText;

                // The handshake runs on a pool thread, then realtime logging starts even if the
                // handshake failed.
                if (status == UsbSystem.GariDeviceStatus.ApplicationRunning)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem((state) => {
                        // GariAddedInit blocks for seconds with sleeps and retries, so it runs
                        // inside this pool work item rather than inside the UI action.
                        if(!GariAddedInit())
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.labelConnected.Content = "Initialization failed!";
                            }));
                        }

                        UsbSystem.Instance.RealtimeLoggerStart();
                    });
                }
            }));
        }

        /// <summary>
        /// Stops the USB system after the window closes, then shuts the application down
        /// explicitly, so closing the main window ends the whole application.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            UsbSystem.Instance.Stop();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Start mark of the refresh throttle. It is taken at construction and restarted on every
        /// MaybeUpdateGariGuiState call, whether or not that call refreshed.
        /// </summary>
        long m_iUpdateGariGuiTimer = Minenex.Tools.Timing.Start();
        /// <summary>
        /// True while a delayed refresh worker is sleeping, so a burst of calls queues at most one
        /// worker at a time.
        /// </summary>
        bool m_bMaybeUpdateGariWorkerActive = false;




        /// <summary>
        /// Rebuilds the status labels from Gari on the UI thread, but only when more than 1000 ms
        /// have passed since the previous call from any caller; every call restarts that timer. A
        /// pool worker then sleeps 1500 ms, clears the flag and calls this method again. That call
        /// queues the next worker, so from then on the check repeats about every 1.5 s and state
        /// changes skipped by the throttle still reach the screen.
        /// </summary>
        void MaybeUpdateGariGuiState()
        {
            if (Minenex.Tools.Timing.ElapsedMilliseconds(m_iUpdateGariGuiTimer) > REALTIME_DATA_UPDATE_DISPLAY_INTERVAL_MS)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.guiTextFirmwareVersion.Content = $"Version {Gari.version.Major}.{Gari.version.Minor}.{Gari.version.Patch} ({Gari.version.Type}) built {Gari.version.Date}";
                    this.guiLabelVinStatus.Content = Gari.vin_state != GariState.Vin.OK ? "(27V failure)" : "";
                    this.guiLabelV230Status.Content = Gari.v230_state != GariState.V230.OK ? "(230V failure)" : "";
                    this.guiLabelVoutStatus.Content = Gari.vout_state != GariState.Vout.OK ? "(V-site failure)" : "";

                    string battery_label = "";

                    // Label priority: an active battery test comes first. For a battery in OK
                    // state the charge phase is shown; otherwise the battery state name is shown,
                    // such as Low or Disconnected.
                    if (Gari.battery_test_active)
                    {
                        battery_label = "Test in progress";
                    }
                    else if (Gari.battery == GariState.Battery.OK)
                    {
                        // Every charge state except Done counts as charging, so Waiting, Scheduled
                        // or Fail also appear as Charging (state name).
                        bool isCharging = Gari.charge != GariState.Charge.Done;

                        if (!isCharging)
                        {
                            battery_label = "";
                        }
                        else
                        {
                            var combined_label = $"Charging ({Gari.charge.ToString()})";
                            // The ETA is appended only in Bulk with a positive estimate. 135
                            // minutes gives hours 2 and minutes 15, so ": 2h 15m until 80%
                            // charged"; 45 gives ": 45m until 80% charged".
                            if (Gari.charge == GariState.Charge.Bulk && Gari.charge_eta_80 > 0)
                            {
                                var hours = Gari.charge_eta_80 / 60;
                                var minutes = Gari.charge_eta_80 % 60;
                                string eta = $"{minutes}m until 80% charged";
                                if (hours > 0)
                                {
                                    eta = $"{hours}h " + eta;
                                }
                                combined_label += ": " + eta;
                            }
                            battery_label = combined_label;
                        }
                    }
                    else
                    {
                        battery_label = Gari.battery.ToString();
                    }

                    this.guiLabelBattery.Content = battery_label;
                    // The label collapses when empty, so it takes no layout space.
                    this.guiLabelBattery.Visibility = guiLabelBattery.Content.ToString() == "" ? Visibility.Collapsed : Visibility.Visible;
                    this.guiLabelFuseState.Content = Gari.fuse != GariState.Fuse.OK ? "Fuse Fail" : "";
                    this.guiLabelABatMeasure.Content = Gari.abatmeasure != GariState.ABatMeasure.OK ? "ABATMEAS FAIL" : "";
                    this.guiLabelASiteMeasure.Content = Gari.asitemeasure != GariState.ASiteMeasure.OK ? "ASITEMEAS FAIL" : "";
                    string tamperlabel = "";
                    if (Gari.tamper != GariState.Tamper.OK) tamperlabel = Gari.tamper.ToString();
                    this.guiLabelTamper.Content = tamperlabel;

                    this.guiLabelBatteryRemaining.Content = "";
                    // A level of 0 or anything above 110 shows "unknown"; 87 shows "87%".
                    this.guiLabelBatteryRemaining.Content = Gari.battery_level != 0 && Gari.battery_level <= 110 ? $"{Gari.battery_level}%" : "unknown";
                    this.guiLabelBatteryRemainingTime.Content = "";
                    // Remaining time is split into hours and zero-padded minutes, so 125 gives "2h
                    // 05m". From 200 hours, that is 12000 minutes, on, the text becomes "Plenty".
                    // Zero or negative times leave the label empty.
                    if (Gari.battery_time > 0)
                    {
                        long hour = Gari.battery_time / 60;
                        string remaining = $"{Gari.battery_time / 60}h {Gari.battery_time % 60:00}m";
                        if(hour >= 200)
                            remaining = "Plenty";

                        this.guiLabelBatteryRemainingTime.Content = $"({remaining} at current load)";
                    }
                    // Health is blank when the battery is disconnected or the health value is
                    // negative, as with the -1 default. Above 50 reads Healthy, so exactly 50
                    // already reads Not healthy.
                    if (Gari.battery == GariState.Battery.Disconnected || Gari.battery_health < 0)
                        this.guiLabelBatteryHealth.Content = "";
                    else if (Gari.battery_health > 50)
                        this.guiLabelBatteryHealth.Content = $"Healthy ({Gari.battery_health}%)";
                    else
                        this.guiLabelBatteryHealth.Content = $"Not healthy ({Gari.battery_health}%)";
                    // The plural "s" appears only above one day: 0 shows "(installed today)", 1
                    // shows "(1 day in use)" and 3 shows "(3 days in use)".
                    string s = Gari.battery_age > 1 ? "s" : "";
                    this.guiLabelBatteryAgeDays.Content = Gari.battery_age == 0 ? "(installed today)" : $"({Gari.battery_age} day{s} in use)";

                    LoggingLabelUpdate();
                }));
            }

            m_iUpdateGariGuiTimer = Minenex.Tools.Timing.Start();

            if (!m_bMaybeUpdateGariWorkerActive)
            {
                m_bMaybeUpdateGariWorkerActive = true;
                System.Threading.ThreadPool.QueueUserWorkItem((state) =>
                {
                    // The worker sleeps 500 ms longer than the throttle period. Its own call
                    // therefore finds more than 1000 ms elapsed unless another call arrived during
                    // the last second of the sleep.
                    Thread.Sleep(REALTIME_DATA_UPDATE_DISPLAY_INTERVAL_MS + 500);
                    m_bMaybeUpdateGariWorkerActive = false;
                    MaybeUpdateGariGuiState();
                });
            }
        }



        long m_iScheduled10s = 0, m_iScheduled120s = 0;

        private void DataReceived(System.Collections.Generic.List<byte> data)
        {
        }

        /// <summary>
        /// Debug text is decoded as ASCII and stamped with the PC's local time on receipt, not the
        /// device clock. The text box scrolls to the end only when the scrolling checkbox is
        /// ticked.
        /// </summary>
        private void DebugLogReceived(System.Collections.Generic.List<byte> data)
        {
            string deb = Encoding.ASCII.GetString(data.ToArray());
            var entry = $"[{DateTime.Now}]: {deb}";

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                guiDebugLogList.AppendText(entry + "\n");
                
                if (guiDebugLogListScrollingEnabled.IsChecked.Value)
                    guiDebugLogList.ScrollToEnd();
            }));
        }

        /// <summary>
        /// Applies one device event to Gari, formats a readable line for the event list and
        /// console, then asks for a throttled label refresh. Events that change no state still get
        /// a line, and unknown types print as "type (data)". Polarity differs per type: vin-status
        /// and fuse-status treat 1 as OK, ssf-eps-fault and ssf-power-output-fault treat 0 as OK,
        /// and tamper and battery-low treat 1 as the fault.
        /// </summary>
        private void HandleGariLogEventEntry(UsbSystem.GariLogEventEntry entry)
        {
            string type = entry.data.type;
            long data = entry.data.data;
            DateTime stamp = entry.stamp;

            // Update internal state with status changes and buid pretty entry
            string extra_info = "";
            switch(type)
            {
                case "ssf-power-output-fault":
                    this.Gari.vout_state = data == 0 ? GariState.Vout.OK : GariState.Vout.Fail;

                    if (Gari.vout_state == GariState.Vout.OK)
                    {
                        extra_info = "SSF Power Output OK";
                    }
                    else
                    {
                        // On a power-output fault, separate bits flag each cause: bit 24 charge,
                        // bit 16 fuse, bit 8 site voltage and bit 0 input. So 0x00010001 reports
                        // Fuse True and Vin True, with the others False.
                        bool charge = (data & 0x01000000) != 0;
                        bool fuse = (data & 0x00010000) != 0;
                        bool vsite = (data & 0x00000100) != 0;
                        bool vin = (data & 0x00000001) != 0;

                        extra_info = $"FAULT CONDITION: SSF Power Output Fault: Charge {charge} - Fuse {fuse} - VSite {vsite} - Vin {vin}";
                    }

                    break;
                case "ssf-eps-fault":
                    this.Gari.v230_state = data == 0 ? GariState.V230.OK : GariState.V230.Fail;

                    if (Gari.v230_state == GariState.V230.OK)
                        extra_info = "230V Input OK (SSF)";
                    else
                        extra_info = "FAULT CONDITION: 230V Input Fault (SSF)";

                    break;
                case "vin-status":
                    this.Gari.vin_state = data == 1 ? GariState.Vin.OK : GariState.Vin.Fail;

                    if (Gari.vin_state == GariState.Vin.OK)
                        extra_info = "27V Input OK";
                    else
                        extra_info = "FAULT CONDITION: 27V Input Cannot Charge Battery";

                    break;
                // vsite-status only produces text; no Gari field changes. The V-site failure label
                // therefore follows only ssf-power-output-fault.
                case "vsite-status":
                    if (data == 0)
                        extra_info = "FAULT CONDITION: Site Voltage Too Low";
                    else
                        extra_info = "Site Voltage OK";
                    break;
                case "tamper":
                    this.Gari.tamper = data == 1 ? GariState.Tamper.Tamper : GariState.Tamper.OK;
                    break;
                case "battery-low":
                    this.Gari.battery = data == 1 ? GariState.Battery.Low : GariState.Battery.OK;
                    break;
                case "battery-connected":
                    // A 0 marks the battery as Disconnected; any other value resets
                    // it to OK. This overwrites a Low or Forced state.
                    this.Gari.battery = data == 0 ? GariState.Battery.Disconnected : GariState.Battery.OK;
                    break;
                case "charge-start":
                    Gari.charge = GariState.Charge.Started;
                    extra_info = "Charging: Started";
                    break;
                case "charge-done":
                    Gari.charge = GariState.Charge.Done;
                    extra_info = "Charging: Done";
                    break;
                case "charge-bulk":
                    Gari.charge = GariState.Charge.Bulk;
                    extra_info = "Charging: Bulk";
                    break;
                case "charge-abs":
                    Gari.charge = GariState.Charge.ABS;
                    extra_info = "Charging: ABS";
                    break;
                case "charge-find-current":
                    Gari.charge = GariState.Charge.FindCurrent;
                    extra_info = "Charging: Find Current";
                    break;
                case "charge-cancel":
                    Gari.charge = GariState.Charge.Cancel;
                    extra_info = "FAULT CONDITION: Charging: Cancelled";
                    break;
                case "charge-scheduled":
                    Gari.charge = GariState.Charge.Scheduled;
                    break;
                case "current-exceeded":
                    Gari.charge = GariState.Charge.FailCurrentExceeded;
                    extra_info = "FAULT CONDITION: Charging: Current Exceeded!";
                    break;
                // A 0 leaves the battery state untouched. Leaving forced mode only shows once
                // another event, such as battery-low or battery-connected, overwrites the state.
                case "battery-forced":
                    if (data == 1)
                        this.Gari.battery = GariState.Battery.Forced;
                    break;
                case "battery-level":
                    this.Gari.battery_level = data;
                    break;
                case "battery-time":
                    this.Gari.battery_time = data;
                    break;
                case "charge-eta-min-80":
                    this.Gari.charge_eta_80 = data;
                    break;
                case "battery-age-days":
                    this.Gari.battery_age = data;
                    break;
                case "fuse-status":
                    this.Gari.fuse = data == 1 ? GariState.Fuse.OK : GariState.Fuse.Fail;
                    break;
                case "battery-test-active":
                    this.Gari.battery_test_active = data == 1;
                    break;
                case "battery-health":
                    this.Gari.battery_health = data;
                    break;
                // Recognised but changes nothing; with no extra text, it is printed in the raw
                // "type (data)" form.
                case "discharge-critical":
                    break;
            }

            // Lines carry the device's timestamp from the entry. Where extra text exists it
            // replaces the raw type and value, e.g. "Charging: Bulk" instead of "charge-bulk
            // (...)".
            string entry_text = $"[{stamp}]: ";
            if (extra_info != "")
                entry_text += extra_info + "\n";
            else
                entry_text += $"{type} ({data})\n";

            System.Console.Write(entry_text);
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                guiEventList.AppendText(entry_text);
            }));

            // Gari has already changed by this point, so even when this call is throttled, the
            // delayed worker later shows the new state.
            MaybeUpdateGariGuiState();
        }

        /// <summary>
        /// Compares the device clock, with d[0] to d[4] as year, month, day, hour and minute,
        /// against the PC clock and requests a sync when needed. Otherwise it shows the device time
        /// with zero-padded month, day, hour and minute.
        /// </summary>
        private void HandleGariLogDateTime(UsbSystem.GariLogDateTime dt)
        {
            long[] d = dt.d;
            var datestring = string.Format("{0}-{1:D2}-{2:D2} {3:D2}:{4:D2}", d[0], d[1], d[2], d[3], d[4]);

            // No need to sync minutes resolution
            var now = System.DateTime.Now;
            // The test is asymmetric. A device behind the PC by even one minute triggers a sync,
            // but a device ahead does so only when its date is later. With the PC at 10:07, a
            // device reading 10:05 the same day syncs, while 10:09 or 23:00 the same day do not.
            // Seconds are never compared.
            bool needsSync =
                d[0] < now.Year ||
                (d[0] == now.Year && d[1] < now.Month) ||
                (d[0] == now.Year && d[1] == now.Month && d[2] < now.Day) ||
                (d[0] == now.Year && d[1] == now.Month && d[2] == now.Day && d[3] < now.Hour) ||
                (d[0] == now.Year && d[1] == now.Month && d[2] == now.Day && d[3] == now.Hour && d[4] < now.Minute) ||
                d[0] > now.Year ||
                (d[0] == now.Year && d[1] > now.Month) ||
                (d[0] == now.Year && d[1] == now.Month && d[2] > now.Day);

            // After a sync request the label is not updated; it changes with a later date-time log
            // that no longer needs a sync.
            if (needsSync)
            {
                UsbSystem.Instance.SyncDateTime();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    guiLabelDeviceDateTime.Content = datestring;
                }));
            }
        }

        /// <summary>
        /// Entry point for device log messages: decodes the bytes as ASCII, deserializes them into
        /// one of the log entry types and routes them by exact runtime type. A parse exception or a
        /// null result is written to the console and the message is dropped. A derived type would
        /// not match these typeof comparisons and would fall through to "Unhandled log type".
        /// </summary>
        private void LogReceived(System.Collections.Generic.List<byte> data)
        {
            string log = Encoding.ASCII.GetString(data.ToArray());

            UsbSystem.IGariLogType entry = null;
            Type t;

            try
            {
                entry = UsbSystem.DeserializeLog(log);
            }
            catch (Exception e)
            {
                System.Console.WriteLine($"Error parsing log: {e}");
                return;
            }

            if(entry == null)
            {
                System.Console.WriteLine($"Error parsing log: {log}");
                return;
            }
            t = entry.GetType();

            if (t == typeof(UsbSystem.GariLogDateTime))
            {
                HandleGariLogDateTime((UsbSystem.GariLogDateTime)entry);
            }
            else if (t == typeof(UsbSystem.GariLogEventEntry))
            {
                HandleGariLogEventEntry((UsbSystem.GariLogEventEntry)entry);
            }
            else if (t == typeof(UsbSystem.GariLogMovingEntry))
            {
                // A moving entry feeds two UI actions: the 24 h site-voltage traces and the five
                // site-current traces. Each is queued separately with BeginInvoke, and they run in
                // queue order on the UI thread.
                var movingEntry = (UsbSystem.GariLogMovingEntry)entry;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => PopulateSiteVoltage(movingEntry, null)));
                Application.Current.Dispatcher.BeginInvoke(new Action(() => PopulateMovingCurrentEntry(movingEntry)));
            }
            else if (t == typeof(UsbSystem.GariLogOlderEntry))
            {
                // skipping this one
            }
            else if (t == typeof(UsbSystem.GariLogSnapshotEntry))
            {
                // A snapshot is first stored in the file logger on the receiving thread. It is
                // then queued for the site-voltage trace, the battery chart and the temperature
                // chart.
                var snapshotEntry = (UsbSystem.GariLogSnapshotEntry)entry;
                this.m_Logger.AddSnapshot(snapshotEntry.d);
                Application.Current.Dispatcher.BeginInvoke(new Action(() => PopulateSiteVoltage(null, snapshotEntry)));
                Application.Current.Dispatcher.BeginInvoke(new Action(() => PopulateCurrentEntry(snapshotEntry)));
                Application.Current.Dispatcher.BeginInvoke(new Action(() => PopulateCurrentTemperatureEntry(snapshotEntry)));
            }
            else if(t == typeof(UsbSystem.GariJsonScheduledChargeReply))
            {
                // A scheduled-charge reply can also arrive as a log message. It updates the same
                // label as the handshake and the schedule-soon button.
                var scheduledCharge = (UsbSystem.GariJsonScheduledChargeReply)entry;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    this.guiLabelScheduledCharge.Content = scheduledCharge.stamp.ToString();
                }));
            }
            else
                System.Console.WriteLine($"Unhandled log type: {t}");
        }

        int plotMovingSeriesCount = 0;
        int plotDataSeriesCount = 0;

        /// <summary>
        /// Running extremes of the plotted battery values. The smallest starts at 1000000 so the
        /// first sample replaces it. Neither is reset, not even on disconnect.
        /// </summary>
        double plotDataLargestValue = 0;
        double plotDataSmallestValue = 1000000;
        /// <summary>
        /// Counts snapshots so the battery chart redraws on every fifth one: counts 0, 5, 10 and so
        /// on.
        /// </summary>
        int plotDataInvalideCounter = 0;


        /// <summary>
        /// Converts a thousandths value to units with two decimals, truncating instead of rounding.
        /// 12345 / 10 = 1234.5, the int cast makes 1234, and / 100 gives 12.34. The cast truncates
        /// toward zero, so -12345 gives -12.34.
        /// </summary>
        double FromMilli(double d)
        {
            return (double)((int)(d / 10)) / 100;
        }

        /// <summary>
        /// Data logger shared by the snapshot path, which adds every snapshot, and the logging
        /// buttons. Those save, clear and pause it, and read its State, ReadableSize and StartTime
        /// for the label.
        /// </summary>
        FileDataLogger m_Logger = new FileDataLogger(60 * 60 * 24*4);

        /// <summary>
        /// Runs on the UI thread for each snapshot. It converts each DataSampleType reading with
        /// FromMilli, appends battery voltage and current to their series, and at most once per
        /// second copies readings into the value labels. It then slides the x-axis to the five
        /// minutes ending at the snapshot's own timestamp and redraws every fifth call.
        /// </summary>
        void PopulateCurrentEntry(UsbSystem.GariLogSnapshotEntry entry)
        {
            double XValue = DateTimeAxis.ToDouble(entry.stamp);
            bool maybe_update = false;
            if (Minenex.Tools.Timing.ElapsedMilliseconds(m_iLatestGuiUpdateFromRealtimeData) > REALTIME_DATA_UPDATE_DISPLAY_INTERVAL_MS)
            {
                m_iLatestGuiUpdateFromRealtimeData = Minenex.Tools.Timing.Start();
                maybe_update = true;
            }

            foreach (var sampleType in (DataSampleType[])Enum.GetValues(typeof(DataSampleType)))
            {
                // entry.d is read by enum ordinal, so the snapshot array needs at least seven
                // values in DataSampleType order. The series is looked up by the same ordinal,
                // relying on the order in which PlotDataInitialize added them.
                double value = FromMilli(entry.d[(int)sampleType]);  
                var series = (this.plotData.Model.Series[(int)sampleType]) as OxyPlot.Series.LineSeries;

                // Only BatteryVoltage and BatteryCurrent are plotted. This exclusion list matches
                // the legend exclusions in DataSeriesInitialize and must be kept in step with it.
                if (sampleType != DataSampleType.Temperature &&
                    sampleType != DataSampleType.BackupBatteryVoltage &&
                    sampleType != DataSampleType.SiteCurrent &&
                    sampleType != DataSampleType.SystemVoltage &&
                    sampleType != DataSampleType.SiteVoltage)
                {
                    if (value > plotDataLargestValue) plotDataLargestValue = value;
                    if (value < plotDataSmallestValue) plotDataSmallestValue = value;
                    series.Points.Add(new OxyPlot.DataPoint(XValue, value));
                }

                // Labels are refreshed only on the throttled call. Temperature and
                // BackupBatteryVoltage have no case here; temperature is labelled in
                // PopulateCurrentTemperatureEntry instead.
                if (maybe_update)
                {
                    switch (sampleType)
                    {
                        case DataSampleType.BatteryVoltage:
                            guiLabelVbat.Content = value.ToString();
                            break;
                        case DataSampleType.SystemVoltage:
                            guiLabelVin.Content = $"{value.ToString()} V";
                            break;
                        case DataSampleType.BatteryCurrent:
                            guiLabelAbat.Content = value.ToString();
                            break;
                        case DataSampleType.SiteCurrent:
                            guiLabelSiteCurrent.Content = value.ToString();
                            break;
                        case DataSampleType.SiteVoltage:
                            guiLabelSiteVoltage.Content = value.ToString();
                            break;
                    }
                }
            }

            DateTime now = entry.stamp;

            // The x window follows the device timestamps, not the PC clock: five minutes back from
            // the latest snapshot.
            var xAxis = this.plotData.Model.DefaultXAxis;
            xAxis.Maximum = XValue;
            xAxis.Minimum = DateTimeAxis.ToDouble(now.AddMinutes(-5));

            // The y-axis maximum is raised to the largest plotted value when it falls short. The
            // minimum is moved up to the smallest value when it lies below it.
            if (plotData.Model.DefaultYAxis.Maximum < plotDataLargestValue)
                plotData.Model.DefaultYAxis.Maximum = plotDataLargestValue;

            if (plotData.Model.DefaultYAxis.Minimum < plotDataSmallestValue)
                plotData.Model.DefaultYAxis.Minimum = plotDataSmallestValue;

            var current_yAxis = (this.plotData.Model.GetAxisOrDefault("Current", null) as LinearAxis);
            var yAxis = (this.plotData.Model.GetAxisOrDefault("Voltage", null) as LinearAxis);
            var current_series = this.plotData.Model.Series[3] as OxyPlot.Series.LineSeries;
            var chargevoltage_series = this.plotData.Model.Series[2] as OxyPlot.Series.LineSeries;

            // InvalidatePlot(true) runs on counts 0, 5, 10 and so on, so points added in between
            // appear together on the next redraw.
            if (plotDataInvalideCounter % 5 == 0)
            {
                this.plotData.InvalidatePlot(true);
            }
            plotDataInvalideCounter++;
        }

        int plotDataTemperatureInvalideCounter = 0; 
        double plotDataTemperatureLargestValue = 0;

        /// <summary>
        /// Appends the snapshot's temperature to the temperature chart's single series and writes
        /// it to the label with one decimal on every snapshot; for example 21370 becomes 21.37
        /// after FromMilli and shows "21.4 C". The five-minute window and every-fifth redraw mirror
        /// PopulateCurrentEntry, using their own counter.
        /// </summary>
        void PopulateCurrentTemperatureEntry(UsbSystem.GariLogSnapshotEntry entry)
        {
            double XValue = DateTimeAxis.ToDouble(entry.stamp);

            double value = FromMilli(entry.d[(int)DataSampleType.Temperature]);

            var series = (this.plotDataTemperature.Model.Series[0]) as OxyPlot.Series.LineSeries;
            if (value > plotDataTemperatureLargestValue) plotDataTemperatureLargestValue = value;
            series.Points.Add(new OxyPlot.DataPoint(XValue, value));

            this.guiLabelTemperature.Content = value.ToString("0.0") + " C";

            var now = entry.stamp;

            var xAxis = this.plotDataTemperature.Model.DefaultXAxis;
            xAxis.Maximum = XValue;
            xAxis.Minimum = DateTimeAxis.ToDouble(now.AddMinutes(-5));

            if (plotDataTemperatureInvalideCounter % 5 == 0)
            {
                this.plotDataTemperature.InvalidatePlot(true);
            }
            plotDataTemperatureInvalideCounter++;
        }


        /// <summary>
        /// Plots the 24 h maximum site voltage from a moving entry and copies the raw moving values
        /// into the 24 h voltage and current-average labels. It then narrows the moving chart's
        /// x-axis to the minute ending at the entry's timestamp.
        /// </summary>
        void PopulateMovingEntry(UsbSystem.GariLogMovingEntry entry)
        {
            var value = FromMilli(entry.SiteVoltageMinValue);
            var XValue = DateTimeAxis.ToDouble(entry.stamp);
            var siteVoltageMinimum = (this.plotMoving.Model.Series[0]) as OxyPlot.Series.LineSeries;
            XValue = DateTimeAxis.ToDouble(entry.stamp);
            value = FromMilli(entry.SiteVoltageMaxValue);
            var siteVoltageMaximum = (this.plotMoving.Model.Series[1]) as OxyPlot.Series.LineSeries;
            siteVoltageMaximum.Points.Add(new OxyPlot.DataPoint(XValue, value));

            this.guiLabelSiteVoltage24hMin.Content = entry.SiteVoltageMinValue;
            this.guiLabelSiteVoltage24hMax.Content = entry.SiteVoltageMaxValue;

            this.guiLabelSiteCurrent24h.Content = entry.SiteCurrent24h;
            this.guiLabelSiteCurrent4h.Content = entry.SiteCurrent4h;
            this.guiLabelSiteCurrent1h.Content = entry.SiteCurrent1h;

            var xAxis = this.plotMoving.Model.DefaultXAxis;
            if (xAxis != null)
            {
                var now = entry.stamp;
                XValue = DateTimeAxis.ToDouble(now);
                xAxis.Maximum = XValue;
                xAxis.Minimum = DateTimeAxis.ToDouble(now.AddMinutes(-1));
            }

            this.plotMoving.InvalidatePlot(true);
        }

        /// <summary>
        /// Feeds the moving site-voltage chart from either source. A moving entry adds its 24 h
        /// minimum and maximum to Series[1] and Series[2] and fills the 24 h labels with raw,
        /// unconverted values. A snapshot adds its instantaneous site voltage to Series[0].
        /// LogReceived always passes one argument and null for the other, and the axis end comes
        /// from whichever is present, so at least one must be non-null.
        /// </summary>
        void PopulateSiteVoltage(UsbSystem.GariLogMovingEntry moving, UsbSystem.GariLogSnapshotEntry snapshot)
        {
            if (moving != null)
            {
                var value = FromMilli(moving.SiteVoltageMinValue);
                var XValue = DateTimeAxis.ToDouble(moving.stamp);
                var siteVoltageMinimum = (this.plotMoving.Model.Series[1]) as OxyPlot.Series.LineSeries;
                siteVoltageMinimum.Points.Add(new OxyPlot.DataPoint(XValue, value));

                XValue = DateTimeAxis.ToDouble(moving.stamp);
                value = FromMilli(moving.SiteVoltageMaxValue);
                var siteVoltageMaximum = (this.plotMoving.Model.Series[2]) as OxyPlot.Series.LineSeries;
                siteVoltageMaximum.Points.Add(new OxyPlot.DataPoint(XValue, value));

                this.guiLabelSiteVoltage24hMin.Content = moving.SiteVoltageMinValue;
                this.guiLabelSiteVoltage24hMax.Content = moving.SiteVoltageMaxValue;

                this.guiLabelSiteCurrent24h.Content = moving.SiteCurrent24h;
                this.guiLabelSiteCurrent4h.Content = moving.SiteCurrent4h;
                this.guiLabelSiteCurrent1h.Content = moving.SiteCurrent1h;
            }

            if (snapshot != null)
            {
                var value = FromMilli(snapshot.d[(int)DataSampleType.SiteVoltage]);
                var XValue = DateTimeAxis.ToDouble(snapshot.stamp);
                var series = (this.plotMoving.Model.Series[0]) as OxyPlot.Series.LineSeries;
                series.Points.Add(new OxyPlot.DataPoint(XValue, value));
            }

            // The chart shows only the minute before the newest timestamp; older points stay in
            // the series but scroll off-screen.
            var xAxis = this.plotMoving.Model.DefaultXAxis;
            if (xAxis != null)
            {
                var now = moving != null ? moving.stamp : snapshot.stamp;
                var XValueMax = DateTimeAxis.ToDouble(now);
                xAxis.Maximum = XValueMax;
                xAxis.Minimum = DateTimeAxis.ToDouble(now.AddMinutes(-1));
            }

            this.plotMoving.InvalidatePlot(true);
        }

        /// <summary>
        /// Appends five FromMilli-converted values from one moving entry at its timestamp. These
        /// are the 1 s minimum and maximum and the 1 h, 4 h and 24 h averages, written to Series[0]
        /// to Series[4] in the order PlotMovingCurrentInitialize adds them. The chart redraws on
        /// every entry with a one-minute window.
        /// </summary>
        void PopulateMovingCurrentEntry(UsbSystem.GariLogMovingEntry entry)
        {
            var value = FromMilli(entry.SiteCurrentMinValue);
            var XValue = DateTimeAxis.ToDouble(entry.stamp);
            var sampleMin = (this.plotMovingCurrent.Model.Series[0]) as OxyPlot.Series.LineSeries;
            sampleMin.Points.Add(new OxyPlot.DataPoint(XValue, value));

            XValue = DateTimeAxis.ToDouble(entry.stamp);
            value = FromMilli(entry.SiteCurrentMaxValue);
            var sampleMax = (this.plotMovingCurrent.Model.Series[1]) as OxyPlot.Series.LineSeries;
            sampleMax.Points.Add(new OxyPlot.DataPoint(XValue, value));

            XValue = DateTimeAxis.ToDouble(entry.stamp);
            value = FromMilli(entry.SiteCurrent1h);
            var movingCurrentAverage1h = (this.plotMovingCurrent.Model.Series[2]) as OxyPlot.Series.LineSeries;
            movingCurrentAverage1h.Points.Add(new OxyPlot.DataPoint(XValue, value));

            XValue = DateTimeAxis.ToDouble(entry.stamp);
            value = FromMilli(entry.SiteCurrent4h);
            var movingCurrentAverage4h = (this.plotMovingCurrent.Model.Series[3]) as OxyPlot.Series.LineSeries;
            movingCurrentAverage4h.Points.Add(new OxyPlot.DataPoint(XValue, value));

            XValue = DateTimeAxis.ToDouble(entry.stamp);
            value = FromMilli(entry.SiteCurrent24h);
            var movingCurrentAverage24h = (this.plotMovingCurrent.Model.Series[4]) as OxyPlot.Series.LineSeries;
            movingCurrentAverage24h.Points.Add(new OxyPlot.DataPoint(XValue, value));

            var now = entry.stamp;

            var xAxis = this.plotMovingCurrent.Model.DefaultXAxis;
            if (xAxis != null)
            {
                xAxis.Maximum = XValue;
                xAxis.Minimum = DateTimeAxis.ToDouble(now.AddMinutes(-1));
            }

            this.plotMovingCurrent.InvalidatePlot(true);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Binds the shared view model, builds all series dictionaries and adds the site-voltage
        /// series in SiteVoltageType order. That order fixes the series indices PopulateSiteVoltage
        /// writes to.
        /// </summary>
        void PlotMovingInitialize(MainViewModel context)
        {
            this.plotMoving.DataContext = context;

            MovingSeriesInitialize();

            foreach (var sampleType in (SiteVoltageType[])Enum.GetValues(typeof(SiteVoltageType)))
            {
                this.plotMoving.Model.Series.Add(this.siteVoltageSeries[sampleType]);
            }

        }

        /// <summary>
        /// Adds the five site-current series in the order PopulateMovingCurrentEntry indexes:
        /// minimum, maximum, then the 1 h, 4 h and 24 h averages. movingSeries must already be
        /// filled.
        /// </summary>
        void PlotMovingCurrentInitialize(MainViewModel context)
        {
            this.plotMovingCurrent.DataContext = context;

            this.plotMovingCurrent.Model.Series.Add(this.movingSeries[MovingSampleType.SiteCurrentMinimum1s]);
            this.plotMovingCurrent.Model.Series.Add(this.movingSeries[MovingSampleType.SiteCurrentMaximum1s]);
            this.plotMovingCurrent.Model.Series.Add(this.movingSeries[MovingSampleType.SiteCurrentAverage1h]);
            this.plotMovingCurrent.Model.Series.Add(this.movingSeries[MovingSampleType.SiteCurrentAverage4h]);
            this.plotMovingCurrent.Model.Series.Add(this.movingSeries[MovingSampleType.SiteCurrentAverage24h]);
        }

        /// <summary>
        /// Creates one series per DataSampleType. Only battery voltage and battery current appear
        /// in the legend, matching the two that PopulateCurrentEntry plots. Battery current is
        /// bound to the axis keyed "Current"; the rest use the chart's default y-axis.
        /// </summary>
        void DataSeriesInitialize()
        {
            foreach(var sampleType in (DataSampleType[])Enum.GetValues(typeof(DataSampleType)))
            {
                bool renderInLegend = sampleType != DataSampleType.Temperature && sampleType != DataSampleType.BackupBatteryVoltage && sampleType != DataSampleType.SiteCurrent && sampleType != DataSampleType.SystemVoltage && sampleType != DataSampleType.SiteVoltage;
                var series = new LineSeries() { StrokeThickness = 2, Title = G.Enum(sampleType), RenderInLegend = renderInLegend };

                if (sampleType == DataSampleType.BatteryCurrent)
                    series.YAxisKey = "Current";

                dataSeries[sampleType] = series;
            }
        }

        /// <summary>
        /// Binds both data charts to the view model and adds the series from dataSeries, whose
        /// positions PopulateCurrentEntry then indexes by enum ordinal. The temperature chart gets
        /// one series, which PopulateCurrentTemperatureEntry finds as Series[0].
        /// </summary>
        public void PlotDataInitialize(MainViewModel context)
        {
            this.plotData.DataContext = context;

            this.plotDataTemperature.DataContext = context;

            DataSeriesInitialize();

            foreach(var series in this.dataSeries.Values)
            {
                this.plotData.Model.Series.Add(series);
            }

            plotDataSeriesCount = this.plotData.Model.Series.Count;

            var temperature = new LineSeries() { StrokeThickness = 2, Title = DataSampleType.Temperature.ToString() };
            this.plotDataTemperature.Model.Series.Add(temperature);


            var xAxis = this.plotData.Model.GetAxisOrDefault("Time", null) as DateTimeAxis;
            var yAxis = this.plotData.Model.GetAxisOrDefault("Current", null) as LinearAxis;
            var yAxis2 = this.plotData.Model.GetAxisOrDefault("Voltage", null) as LinearAxis;


            var chargingCurrentBatteryLimitsSeries = (this.plotData.Model.Series[3] as OxyPlot.Series.LineSeries);
            var chargingVoltageLimitsSeries = (this.plotData.Model.Series[3] as OxyPlot.Series.LineSeries);

        }


        /// <summary>
        /// Validates the three numeric text boxes and stops with a message at the first one
        /// int.Parse rejects, such as empty text, letters or a number outside int range. It reads
        /// the per-cell voltage from the selected combo item's Tag. Everything, with the four
        /// output and four input choices, goes in one synchronous ConfigSet call on the UI thread.
        /// </summary>
        private void buttonSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Validate as int
            int capacity = 0, charge_rate = 0, cell_rate_mv = 0, max_site_current_ma = 0;
            try { capacity = int.Parse(this.textCapacity.Text); } catch(Exception)
            {
                MessageBox.Show($"Invalid value for capacity ({this.textCapacity.Text})", "Configuration error");
                return;
            }

            try { charge_rate = int.Parse(this.textChargeRate.Text); } catch (Exception)
            {
                MessageBox.Show($"Invalid value for charge rate ({ this.textChargeRate.Text })", "Configuration error");
                return;
            }

            try { max_site_current_ma = int.Parse(this.textMaxSiteCurrentMa.Text); } catch (Exception)
            {
                MessageBox.Show($"Invalid value for max site current ({ this.textMaxSiteCurrentMa.Text})", "Configuration error");
                return;
            }

            // The cell rate comes from the selected item's Tag rather than from a text box, so the
            // checks above do not cover it. A selection must exist.
            cell_rate_mv = int.Parse(((ComboBoxItem)this.guiOptionsCellChargeRate.SelectedItem).Tag.ToString());

            guiLabelSaving.Visibility = Visibility.Visible;
            guiLabelSaving.Content = "Saving...";

            bool success = UsbSystem.Instance.ConfigSet(
                capacity: capacity,
                max_site_current_ma: max_site_current_ma,
                charge_rate: charge_rate,
                cell_rate: cell_rate_mv,
                outs: new string[]{
                    IoFunction.OutIndexToString(this.guiOptionsOutput1.SelectedIndex),
                    IoFunction.OutIndexToString(this.guiOptionsOutput2.SelectedIndex),
                    IoFunction.OutIndexToString(this.guiOptionsOutput3.SelectedIndex),
                    IoFunction.OutIndexToString(this.guiOptionsOutput4.SelectedIndex),
                },
                ins: new string[]
                {
                    IoFunction.InIndexToString(this.guiOptionsInput1.SelectedIndex),
                    IoFunction.InIndexToString(this.guiOptionsInput2.SelectedIndex),
                    IoFunction.InIndexToString(this.guiOptionsInput3.SelectedIndex),
                    IoFunction.InIndexToString(this.guiOptionsInput4.SelectedIndex),
                }
            );

            // The status label reports the outcome. On success a pool thread hides it again five
            // seconds later, sleeping and then dispatching the reset; on failure it stays visible
            // next to a message box.
            guiLabelSaving.Content = success ? "Latest save OK. Charge parameters take effect next charge." : "Error saving!";

            // Only the numeric settings are copied into Gari.config; the I/O strings there keep
            // the values read at connection time.
            if (success)
            {
                // Update internal representation
                Gari.config.cell_charge_rate_mv = cell_rate_mv;
                Gari.config.capacity = capacity;
                Gari.config.charge_rate = charge_rate;
                Gari.config.max_site_current_ma = max_site_current_ma;

                this.guiBatteryMeta.Content = string.Format("Capacity: {0} Ah. Max charge: {1} V", Gari.config.capacity, Gari.config.cell_charge_rate_mv * Gari.CELLS_PER_PACK / 1000.0);
                System.Threading.ThreadPool.QueueUserWorkItem((state) => {
                    System.Threading.Thread.Sleep(5000);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        guiLabelSaving.Content = "";
                        guiLabelSaving.Visibility = Visibility.Collapsed;
                    }));
                });
            }
            else
            {
                MessageBox.Show("Error Saving Settings");
            }
        }

        private void buttonConnect_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonUpgradeFirmware_Click(object sender, RoutedEventArgs e)
        {
        }

        private void guiButtonActionForceCharge_Click(object sender, RoutedEventArgs e)
        {
            UsbSystem.Instance.ForceChargeStart();
        }

        private void guiButtonActionScheduleChargeSoon_Click(object sender, RoutedEventArgs e)
        {
            // Requests a charge soon, then reads back the scheduled time so the label shows the
            // device's timestamp. If the read fails, the label keeps its old text.
            UsbSystem.Instance.ScheduleChargeSoon();

            var scheduledCharge = UsbSystem.Instance.ScheduledChargeGet();
            if (scheduledCharge != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    guiLabelScheduledCharge.Content = scheduledCharge.stamp.ToString();
                }));
            }
        }

        private void guiButtonActionClearEventLog_Click(object sender, RoutedEventArgs e)
        {
            // The local event list is cleared only when the device confirms the clear, so the two
            // stay in step.
            if(UsbSystem.Instance.ClearEventLog())
            {
                guiEventList.Clear();
            }
        }

        /// <summary>
        /// Flashes firmware from a .gari package. It reads the zip's application.hex and
        /// signatures.txt, turns the hex records into one byte array and the signature lines into a
        /// page-to-32-byte map. It then writes both through the bootloader object on a pool thread
        /// and starts the application. The file and restart buttons stay disabled, and the progress
        /// panel visible, from loading until the write ends.
        /// </summary>
        private void guiFirmwareChooseFile_Click(object sender, RoutedEventArgs e)
        {
            Talvorix.TalvorixBootloader talvorix = new Talvorix.TalvorixBootloader(UsbSystem.Instance.Device);

            string filename = null;

            // Configure open file dialog box
            var dlg = new Microsoft.Win32.OpenFileDialog()
            {
                DefaultExt = ".gari", // Default file extension
                Filter = "Gari Application (.gari)|*.gari" // Filter files by extension
            };

            // Show open file dialog box
            var result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                filename = dlg.FileName;
            }

            if (filename == null)
                return;

            guiFirmwareProgressPanel.Visibility = Visibility.Visible;
            guiFirmwareChooseFile.IsEnabled = false;
            guiBootloaderStartApp.IsEnabled = false;

            byte[] hexData;
            var signatures = new Dictionary<uint, byte[]>();
            // Any failure while loading lands in the catch below, which restores the controls and
            // shows an error. This covers a missing entry, a bad hex record or a malformed
            // signature line.
            try {
                using (ZipFile zip = ZipFile.Read(filename))
                {
                    ZipEntry hexFile = zip["application.hex"];
                    ZipEntry txtFile = zip["signatures.txt"];

                    // The whole hex entry is extracted into memory and split into non-empty lines
                    // for any line-ending style. HexParser then turns the records into data bytes.
                    using (MemoryStream ms = new MemoryStream()) {
                        hexFile.Extract(ms);
                        ms.Seek(0, SeekOrigin.Begin);
                        var bytes = new byte[ms.Length];
                        int bytesToRead = (int)ms.Length;
                        int bytesRead = ms.Read(bytes, 0, bytesToRead);

                        string txt = Encoding.UTF8.GetString(bytes);
                        string[] lines = txt.Split(new[]{ "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                        var hexRecords = HexFile.HexParser.ParseHexData(lines);
                        hexData = HexFile.HexParser.ParseData(hexRecords);
                    }

                    using (MemoryStream txtm = new MemoryStream()) {
                        txtFile.Extract(txtm);
                        txtm.Seek(0, SeekOrigin.Begin);
                        var bytes = new byte[txtm.Length];
                        int bytesToRead = (int)txtm.Length;
                        int bytesRead = txtm.Read(bytes, 0, bytesToRead);

                        string txt = Encoding.UTF8.GetString(bytes);
                        string[] lines = txt.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach(var line in lines)
                        {
                            // Each signature line is "<page in hex>: <64 hex digits>". The page
                            // becomes the dictionary key, so "1A" gives key 26, and the first 64
                            // digits become 32 bytes, two digits per byte. A line without ": " or
                            // with fewer than 64 digits throws and aborts the load. A repeated
                            // page keeps the last line's bytes.
                            var parts = line.Split(new[] { ": " }, StringSplitOptions.RemoveEmptyEntries);
                            var page = parts[0];
                            var hex = parts[1];

                            uint pageFromHex = Convert.ToUInt32(page, 16);
                            var bytesFromHex = new byte[32];

                            for (int n = 0; n < 32; n++)
                            {
                                bytesFromHex[n] = Convert.ToByte("0x" + hex.Substring(n * 2, 2), 16);
                            }
                            signatures[pageFromHex] = bytesFromHex;
                        }
                    }
                }
            }
            catch(Exception)
            {
                MessageBox.Show("Failed: Could not load firmware file", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                guiFirmwareProgressPanel.Visibility = Visibility.Collapsed;
                guiFirmwareChooseFile.IsEnabled = true;
                guiBootloaderStartApp.IsEnabled = true;
                return;
            }
            

            // The write runs on a pool thread so the UI keeps processing. The progress and status
            // handlers marshal their updates back with BeginInvoke.
            System.Threading.ThreadPool.QueueUserWorkItem((state) => {

                try
                {
                    talvorix.WriteProgress += FirmwareTransferProgress;
                    talvorix.WriteStatus += FirmwareTransferStatus;
                    if (!talvorix.WriteData(ETalvorixAddress.TALVORIX_FLASH_CODE_ADDRESS, hexData, signatures))
                    {
                        MessageBox.Show("Couldn't upgrade firmware :-/", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        throw new Exception("Could not write settings data");
                    }

                    // Starts the flashed application only after WriteData reports success.
                    UsbSystem.Instance.BootloaderStartApp();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error writing firmware: {ex}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // The controls come back whether the write succeeded or failed.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        guiFirmwareProgressPanel.Visibility = Visibility.Collapsed;
                        guiFirmwareChooseFile.IsEnabled = true;
                        guiBootloaderStartApp.IsEnabled = true;
                    }));
                }
            });
        }

        private void FirmwareTransferStatus(PriviLia talvorix, string status)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                guiLabelFirmwareProgressStatus.Content = status;
            }));
        }

        /// <summary>
        /// Shows current as a whole percentage of max, truncated: 50 of 200 gives 25%, and 199 of
        /// 200 gives 99%.
        /// </summary>
        private void FirmwareTransferProgress(PriviLia talvorix, int min, int max, int current)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                guiLabelFirmwareProgress.Content = $"{(int)(((float)current * 100) / ((float)max))}%";
            }));
        }

        private void guiButtonSettingsLoad_Click(object sender, RoutedEventArgs e)
        {

        }

        private void guiDebugLogListScrollingEnabled_Checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// One button with two roles, chosen by m_ApplicationMode. In Bootloader it starts the
        /// application; in Application it flags the upgrade request and restarts the device. In any
        /// other mode the click does nothing.
        /// </summary>
        private void guiBootloaderStartApp_Click(object sender, RoutedEventArgs e)
        {
            if (m_ApplicationMode == ApplicationMode.Bootloader)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    guiBootloaderStartApp.IsEnabled = false;
                }));
                UsbSystem.Instance.BootloaderStartApp();
            }
            else if (m_ApplicationMode == ApplicationMode.Application)
            {
                m_BootloaderRequestedByGUI = true;

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This queued action sleeps 500 ms on the UI thread before setting the waiting
                    // text. DeviceRestart is called right after queuing it, not after the delay.
                    System.Threading.Thread.Sleep(500);
                    this.labelConnected.Content = "Waiting for Windows to exit...";
                }));

                UsbSystem.Instance.DeviceRestart();
            }
        }

        private void guiButtonActionBatteryTest_Click(object sender, RoutedEventArgs e)
        {
            UsbSystem.Instance.BatteryTestStart();
        }

        private void guiButtonActionBatteryInstallNew_Click(object sender, RoutedEventArgs e)
        {
            // Resets the locally shown battery age to zero only when the device accepts the
            // new-battery notice. The label follows on the next throttled refresh.
            bool success = UsbSystem.Instance.NewBatteryInstalled();

            if (!success)
            {
                MessageBox.Show("Couldn't set new battery installed", "Configuration error");
            }
            else
            {
                Gari.battery_age = 0;
                this.MaybeUpdateGariGuiState();
            }
        }

        private void guiButtonActionSyncDateTime_Click(object sender, RoutedEventArgs e)
        {
            UsbSystem.Instance.SyncDateTime();
        }

        private void guiButtonActionStopCharge_Click(object sender, RoutedEventArgs e)
        {
            UsbSystem.Instance.StopCharge();
        }

        /// <summary>
        /// Derives the pause button text from the logger's State. Any non-empty state, which is
        /// also shown in the paused label, makes the button read Resume; empty text makes it read
        /// Pause. The size label adds the logger's start time as year-month-day
        /// hours:minutes:seconds.
        /// </summary>
        private void LoggingLabelUpdate()
        {
            string pauseText = this.m_Logger.State;

            string buttonText = "Pause";
            if(pauseText.Length > 0)
            {
                buttonText = "Resume";
            }

            this.guiLoggingPauseButton.Content = buttonText;
            this.guiLabelLoggingPaused.Content = pauseText;

            this.guiLabelLogging.Content = $"{this.m_Logger.ReadableSize} since {this.m_Logger.StartTime.ToString("yyyy-MM-dd HH:mm:ss")}";
        }

        private void guiLoggingChooseFile_Click(object sender, RoutedEventArgs e)
        {
            string filename = null;
            
            // Configure save file dialog box
            var dlg = new Microsoft.Win32.SaveFileDialog()
            {
                DefaultExt = ".csv", // Default file extension
                Filter = "Comma-Separated Value (.csv)|*.csv" // Filter files by extension
            };

            // Show save file dialog box
            var result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                filename = dlg.FileName;
                // The logger saves only when the dialog returns true; cancelling leaves it
                // untouched. The label is refreshed afterwards to show the logger's new size and
                // state.
                this.m_Logger.Save(filename);
                this.LoggingLabelUpdate();
            }
        }

        private void guiLoggingClearButton_Click(object sender, RoutedEventArgs e)
        {
            this.m_Logger.Clear();
            this.LoggingLabelUpdate();
        }

        private void guiLoggingPauseButton_Click(object sender, RoutedEventArgs e)
        {
            // Pause is called on every press. LoggingLabelUpdate then reads State to decide
            // whether the button shows Pause or Resume.
            this.m_Logger.Pause();
            this.LoggingLabelUpdate();
        }

        private void cmiClear_Click(object sender, RoutedEventArgs e)
        {

        }

        private void guiDebugLogList_MenuClear_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the debug text box; the event list and the data logger are not touched.
            guiDebugLogList.Clear();
        }
    }
}
