// Stand-in for the maker's USB HID library (namespace UsbHid), which no registry serves.
// It reaches no physical device: the only devices are the UsbHidSimulator objects made in the
// process, whose device side is whatever handles their OnSend/OnRecv events. Only the members
// that Talvorix and Wasabi call are here. Reports are 64 bytes with no report-id byte.
using System;
using System.Collections.Generic;

namespace UsbHid
{
    public enum TUsbResult
    {
        Success = 0,
        /// <summary>No report ready</summary>
        Empty,
        NotConnected,
    }

    public enum TUsbHidLibrary
    {
        HIDCLASS,
    }

    public abstract class UsbHidBaseDevice
    {
        internal const int REPORT_SIZE = 64;

        public ushort VendorId { get; protected set; }
        public ushort ProductId { get; protected set; }
        public ushort Usage { get; protected set; }
        /// <summary>Three bytes: major in bits 23..16, minor in 15..8, build in 7..0</summary>
        public int Version { get; protected set; }
        public string Product { get; protected set; }

        public string UsageHex { get { return String.Format("0x{0:X4}", Usage); } }
        public string ProductIdHex { get { return String.Format("0x{0:X4}", ProductId); } }

#pragma warning disable 67 // simulated devices are never unplugged
        public event Action<UsbHidBaseDevice> OnDisconnected;
#pragma warning restore 67
        public event Action<UsbHidBaseDevice, byte[]> OnDataRead;
        public event Action<UsbHidBaseDevice, byte[]> OnDataWrite;

        /// <summary>Sends one report to the device</summary>
        public abstract TUsbResult Send(byte[] report, int timeoutMs);

        /// <summary>Reads one report from the device into report (allocated when null); Empty when none is ready within timeoutMs (0 does not block)</summary>
        public abstract TUsbResult Recv(ref byte[] report, int timeoutMs);

        /// <summary>Sends one report, then returns the next report from the device</summary>
        public TUsbResult Write(byte[] report, out byte[] reply, int timeoutMs)
        {
            reply = null;
            return UsbHidBaseDeviceExtensions.Write(this, report, ref reply, timeoutMs);
        }

        public override string ToString()
        {
            return String.Format("{0} [{1:X4}:{2:X4} {3}]", Product, VendorId, ProductId, UsageHex);
        }

        protected void RaiseDataRead(byte[] report)
        {
            if (OnDataRead != null) OnDataRead(this, report);
        }

        protected void RaiseDataWrite(byte[] report)
        {
            if (OnDataWrite != null) OnDataWrite(this, report);
        }
    }

    public static class UsbHidBaseDeviceExtensions
    {
        /// <summary>Sends one report, then reads the next report from the device into reply (allocated when null)</summary>
        public static TUsbResult Write(this UsbHidBaseDevice device, byte[] report, ref byte[] reply, int timeoutMs)
        {
            var eResult = device.Send(report, timeoutMs);
            if (eResult != TUsbResult.Success) return eResult;
            return device.Recv(ref reply, timeoutMs);
        }
    }

    /// <summary>Software to device: the result is Send's</summary>
    public delegate TUsbResult UsbHidSimulatorSend(byte[] data, int timeoutMs);

    /// <summary>Device to software: Empty when the device has nothing to send</summary>
    public delegate TUsbResult UsbHidSimulatorRecv(out byte[] data, int timeoutMs);

    /// <summary>A device whose other side is played in software through OnSend and OnRecv</summary>
    public class UsbHidSimulator : UsbHidBaseDevice
    {
        public event UsbHidSimulatorSend OnSend;
        public event UsbHidSimulatorRecv OnRecv;

        public UsbHidSimulator(ushort iVendorId, ushort iProductId, ushort iUsage, int iVersion = 0, string sProduct = null)
        {
            VendorId = iVendorId;
            ProductId = iProductId;
            Usage = iUsage;
            Version = iVersion;
            Product = sProduct;
            UsbHidHost.Add(this);
        }

        public override TUsbResult Send(byte[] report, int timeoutMs)
        {
            var pHandler = OnSend;
            if (pHandler == null) return TUsbResult.NotConnected;
            RaiseDataWrite(report);
            return pHandler(report, timeoutMs);
        }

        public override TUsbResult Recv(ref byte[] report, int timeoutMs)
        {
            var pHandler = OnRecv;
            if (pHandler == null) return TUsbResult.NotConnected;
            byte[] pData;
            var eResult = pHandler(out pData, timeoutMs);
            if (eResult != TUsbResult.Success) return eResult;
            if (report == null) report = new byte[REPORT_SIZE];
            Array.Copy(pData, report, Math.Min(pData.Length, report.Length));
            RaiseDataRead(report);
            return eResult;
        }
    }

    /// <summary>Reports the simulated devices whose vendor id passes the filter</summary>
    public class UsbHidHost
    {
        private static readonly List<UsbHidSimulator> s_pDevices = new List<UsbHidSimulator>();
        private static readonly List<UsbHidHost> s_pStarted = new List<UsbHidHost>();

        public UInt16[] VendorId { get; set; }

        public event Action<UsbHidBaseDevice> OnDeviceAdded;
#pragma warning disable 67 // simulated devices are never unplugged nor changed
        public event Action<UsbHidBaseDevice> OnDeviceRemoved;
        public event Action<UsbHidBaseDevice> OnDeviceChanged;
#pragma warning restore 67

        public static UsbHidHost Generate(TUsbHidLibrary eLibrary)
        {
            return new UsbHidHost();
        }

        public void Start()
        {
            UsbHidSimulator[] pDevices;
            lock (s_pDevices)
            {
                if (!s_pStarted.Contains(this)) s_pStarted.Add(this);
                pDevices = s_pDevices.ToArray();
            }
            foreach (var pDevice in pDevices)
                Raise(OnDeviceAdded, pDevice);
        }

        public void Stop()
        {
            lock (s_pDevices) s_pStarted.Remove(this);
        }

        internal static void Add(UsbHidSimulator pDevice)
        {
            UsbHidHost[] pHosts;
            lock (s_pDevices)
            {
                s_pDevices.Add(pDevice);
                pHosts = s_pStarted.ToArray();
            }
            foreach (var pHost in pHosts)
                pHost.Raise(pHost.OnDeviceAdded, pDevice);
        }

        private void Raise(Action<UsbHidBaseDevice> pEvent, UsbHidBaseDevice pDevice)
        {
            if (pEvent != null && (VendorId == null || Array.IndexOf(VendorId, pDevice.VendorId) >= 0))
                pEvent(pDevice);
        }
    }

    public class UsbHidBootloaderCommon
    {
        /// <summary>Usage of a device running its bootloader</summary>
        public const ushort DeviceUsageBootloader = 0x200;

        /// <summary>Command byte of the report that starts the application or aborts</summary>
        private const byte COMMAND_START_OR_ABORT = 0x10;

        /// <summary>One report: [0] command, [1] 1 to abort, 0 to start the application</summary>
        public byte[] GenerateStartOrAbort(bool abort)
        {
            var pReport = new byte[UsbHidBaseDevice.REPORT_SIZE];
            pReport[0] = COMMAND_START_OR_ABORT;
            pReport[1] = (byte)(abort ? 1 : 0);
            return pReport;
        }
    }
}
