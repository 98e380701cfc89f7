/*
 * Wraps a USB HID device, relays its read, write and disconnect notifications as events of its
 * own, and turns its vendor, product, usage and version fields into readable text. Derived classes
 * hook in through EnabledChanged, Disconnected and the overridable data handlers. They report
 * progress and status through protected Raise methods; the write, progress and status events stay
 * silent once the device reference is cleared. A disconnect runs the Disconnected hook, raises
 * OnDisconnected and then disposes, which aborts work, disables and unsubscribes. A static helper
 * packs bitmaps into 16-bit pixels with a separate alpha array and unpacks them back.
 */
using System;
using System.Drawing;
using UsbHid;

namespace Talvorix
{
    public enum TPriviLiaVendor : ushort
    {
        GalleFenWest = 0x249E,
    }

    public enum TPriviLiaProduct : ushort
    {
        Bootloader = 0x100,
        TTC2 = 0x101,
        DssTouch = 0x102,
        GARI = 0x105,
    }

    public enum TPriviLiaUsage : ushort
    {
        Bootloader = 0x200,
        Console = 0x201,
        CpLegacy = 0x102,
        HidTunnel = 0x103,
        HidPipe = 0x104,
    }

    public enum ETalvorixAddress : Byte
    {
        Application = 1,
        Settings = 2,
        /// <summary>
        /// Alias with the same underlying value as Application, so the two compare equal and
        /// Enum.ToString may return either name.
        /// </summary>
        TALVORIX_FLASH_CODE_ADDRESS = Application,
    };

    public enum TTalvorixControlPanelCapabilities : int
    {
        LoadLogFiles = 0,
    }

    public enum TPriviLiaResult : int
    {
        Success = 0,
        Failure = 1,
        Aborted = 2,
        Timeout = 3,
        InvalidDevice = 4,
        NoOp = 5,
    }

    #region --- class PriviLia ---

    /// <summary>
    /// Base for a device wrapper; it owns the event subscriptions on the HID device it was given,
    /// and Dispose removes them.
    /// </summary>
    public abstract class PriviLia : IDisposable
    {
        public const int PRIVILIA_TIMEOUT_MS = 200;

        private const int USB_HID_PACKAGE_SIZE = 64;

        #region --- Properties ---

        /// <summary>
        /// Set once in the constructor and cleared to null by Dispose; several Raise methods and
        /// FMT test it to tell whether the object is still live.
        /// </summary>
        private UsbHidBaseDevice m_pUsbHidDevice;

        /// <summary>
        /// Marked volatile so that a value written on one thread is seen by readers on another;
        /// change it through Enabled so EnabledChanged runs.
        /// </summary>
        protected volatile bool m_bEnabled = false;

        /// <summary>
        /// Only ever set to true in this class; derived code reads it to stop a running transfer.
        /// </summary>
        protected volatile bool m_bAbortCurrentProgress = false;

        #endregion

        #region --- Functions ---

        /// <summary>
        /// Rejects a null device, then subscribes to its three notifications; the same handlers are
        /// removed in Dispose, so the device stops calling into this object.
        /// </summary>
        public PriviLia(UsbHidBaseDevice pDevice)
        {
            if (pDevice == null) throw new ArgumentNullException("pDevice");
            m_pUsbHidDevice = pDevice;
            m_pUsbHidDevice.OnDisconnected += new Action<UsbHidBaseDevice>(m_pUsbHidDevice_Disconnected);
            m_pUsbHidDevice.OnDataRead += new Action<UsbHidBaseDevice, byte[]>(m_pUsbHidDevice_DataRecv);
            m_pUsbHidDevice.OnDataWrite += new Action<UsbHidBaseDevice, byte[]>(m_pUsbHidDevice_DataSend);

        }

        public virtual void Dispose()
        {
            // Aborting first signals any running operation before the object is disabled and
            // detached.
            AbortCurrentProgress();
            this.Enabled = false;

            // Makes a second Dispose call harmless, for example when the disconnect handler
            // disposes after a caller already did.
            if (m_pUsbHidDevice != null)
            {
                m_pUsbHidDevice.OnDisconnected -= m_pUsbHidDevice_Disconnected;
                m_pUsbHidDevice.OnDataRead -= m_pUsbHidDevice_DataRecv;
                m_pUsbHidDevice.OnDataWrite -= m_pUsbHidDevice_DataSend;
                m_pUsbHidDevice = null;
            }
        }

        /// <summary>
        /// Property to check or change the status of this device
        /// </summary>
        public bool Enabled
        {
            get { return m_bEnabled; }
            set
            {
                // Returns early on an unchanged value, so EnabledChanged fires only on a real
                // transition and a repeated Dispose does not fire it again.
                if (value == m_bEnabled) return;
                m_bEnabled = value;
                EnabledChanged(value);
            }
        }

        /// <summary>
        /// Override point called after the flag has changed; the base does nothing.
        /// </summary>
        protected virtual void EnabledChanged(Boolean bEnabled)
        {

        }

        public void AbortCurrentProgress()
        {
            m_bAbortCurrentProgress = true;
        }

        /// <summary>
        /// Property to access the undlying UsbHid device
        /// </summary>
        public virtual UsbHidBaseDevice UsbHidDevice
        {
            get { return m_pUsbHidDevice; }
        }

        /// <summary>
        /// A tag that can by set by the application using this library
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Event raised when the underlying USB device is disconnected
        /// </summary>
        public event Action<PriviLia> OnDisconnected;

        /// <summary>
        /// Order matters: the hook and subscribers run while the device reference is still set, and
        /// only then does Dispose clear it and unsubscribe.
        /// </summary>
        private void m_pUsbHidDevice_Disconnected(UsbHidBaseDevice pDevice)
        {
            Disconnected();
            if (OnDisconnected != null) OnDisconnected(this);
            Dispose();
        }

        protected virtual void Disconnected() { }

        /// <summary>
        /// Virtual so a derived class can inspect incoming packets before or instead of forwarding
        /// them to DataRead.
        /// </summary>
        protected virtual void m_pUsbHidDevice_DataRecv(UsbHidBaseDevice pDevice, byte[] pData)
        {
            RaiseDataRead(pDevice, pData);
        }

        protected virtual void m_pUsbHidDevice_DataSend(UsbHidBaseDevice pDevice, byte[] pData)
        {
            RaiseDataWrite(pData);
        }

        /// <summary>
        /// Example: product id 0x101 with a device product string "Pad" gives "TTC2 Device (Pad)";
        /// an empty or identical product string leaves the mapped name alone.
        /// </summary>
        public static String DeviceToString(UsbHidBaseDevice pDevice)
        {
            String sProduct = FieldProductToString(pDevice);

            if (!String.IsNullOrEmpty(pDevice.Product) && sProduct != pDevice.Product)
                sProduct = String.Format("{0} ({1})", sProduct, pDevice.Product);

            return sProduct;
        }

        public static String FieldVendorToString(UsbHidBaseDevice pDevice)
        {
            // Casting any id to the enum never fails, so ids outside the enum fall through to the
            // default text.
            var eVendor = (TPriviLiaVendor)pDevice.VendorId;

            switch (eVendor)
            {
                case TPriviLiaVendor.GalleFenWest: return "GalleFen West";
            }

            return "Unknown vendor";
        }

        public static String FieldUsageToString(UsbHidBaseDevice pDevice)
        {
            var eUsage = (TPriviLiaUsage)pDevice.Usage;

            switch (eUsage)
            {
                case TPriviLiaUsage.Bootloader: return "Bootloader";
                case TPriviLiaUsage.Console: return "Log source";
                case TPriviLiaUsage.CpLegacy: return "Legacy";
                case TPriviLiaUsage.HidTunnel: return "Hid Tunnel";
                case TPriviLiaUsage.HidPipe: return "Hid Pipe";
            }

            // Unknown usages keep the raw value in hex so they can still be identified.
            return String.Format("Unknown usage ({0})", pDevice.UsageHex);
        }

        public static String FieldProductToString(UsbHidBaseDevice pDevice)
        {
            var eProduct = (TPriviLiaProduct)pDevice.ProductId;

            switch (eProduct)
            {
                case TPriviLiaProduct.Bootloader: return "Talvorix Bootloader";
                case TPriviLiaProduct.TTC2: return "TTC2 Device";
                case TPriviLiaProduct.DssTouch: return "DSS Touch";
                case TPriviLiaProduct.GARI: return "GARI Device";
            }

            return String.Format("Unknown device ({0})", pDevice.ProductIdHex);
        }

        public static String FieldVersionToString(UsbHidBaseDevice device)
        {
            // Only the low 24 bits are used; for example Version 0x010203 gives "v1.2.3", and
            // anything above bit 23 is dropped.
            var major = (Byte)((device.Version & 0xFF0000) >> 16);
            var minor = (Byte)((device.Version & 0xFF00) >> 8);
            var build = (Byte)((device.Version & 0xFF) >> 0);

            return String.Format("v{0}.{1}.{2}", major, minor, build);
        }

        public static String ToHumanReadable(UsbHidBaseDevice device)
        {
            var vendor = FieldVendorToString(device);
            var usage = FieldUsageToString(device);
            var product = FieldProductToString(device);

            // Example output: "<vendor> TTC2 Device (Bootloader)".
            return String.Format("{0} {1} ({2})", vendor, product, usage);
        }

        #endregion

        #region --- Events & Event raising ---

        public event Action<PriviLia, Byte[]> DataRead;
        protected void RaiseDataRead(UsbHidBaseDevice pDevice, Byte[] pData)
        {
            if (DataRead != null) DataRead(this, pData);
        }

        public event Action<PriviLia, Byte[]> DataWrite;
        protected void RaiseDataWrite(Byte[] pData)
        {
            if ((DataWrite != null) && (m_pUsbHidDevice != null)) DataWrite(this, pData);
        }

        public event Action<PriviLia, Int32, Int32, Int32> ReadProgress;
        protected void RaiseReadProgress(Int32 iMin, Int32 iMax, Int32 iCurrent)
        {
            if ((ReadProgress != null) && (m_pUsbHidDevice != null)) ReadProgress(this, iMin, iMax, iCurrent);
        }
        /// <summary>
        /// Shorthand for a percentage: the range is fixed at 0 to 100.
        /// </summary>
        protected void RaiseWriteProgress(int iCurrent)
        {
            RaiseWriteProgress(0, 100, iCurrent);
        }

        public event Action<PriviLia, Int32, Int32, Int32> WriteProgress;
        protected void RaiseWriteProgress(Int32 iMin, Int32 iMax, Int32 iCurrent)
        {
            if ((WriteProgress != null) && (m_pUsbHidDevice != null)) WriteProgress(this, iMin, iMax, iCurrent);
        }

        public event Action<PriviLia, String> ReadStatus;
        protected void RaiseReadStatus(String sStatus)
        {
            if ((ReadStatus != null) && (m_pUsbHidDevice != null)) ReadStatus(this, sStatus);
        }

        public event Action<PriviLia, String> WriteStatus;
        protected void RaiseWriteStatus(String status)
        {
            if ((WriteStatus != null) && (m_pUsbHidDevice != null)) WriteStatus(this, status);
        }

        /// <summary>
        /// Prefixes a message with the device description, or with "PriviLia" once the device has
        /// been released by Dispose.
        /// </summary>
        protected String FMT(String sMessage)
        {
            return String.Format("{0}: {1}", (m_pUsbHidDevice != null) ? m_pUsbHidDevice.ToString() : "PriviLia", sMessage);
        }

        #endregion
    }

    #endregion

    #region --- ImageConvert ---

    /// <summary>
    /// A class for converting between image formats
    /// </summary>
    public static class ImageConvert
    {
        public static bool ToRGBA(Image pImage, int iBitDepth, out Byte[] pRGB, out Byte[] pAlpha)
        {
            // The cast throws InvalidCastException if the image is not a Bitmap.
            return ToRGBA((Bitmap)pImage, iBitDepth, out pRGB, out pAlpha);
        }

        public static bool ToRGBA(Bitmap pBitmap, int iBitDepth, out Byte[] pRGBResult, out Byte[] pAlpha)
        {
            // Only 16 bits per pixel is handled, giving 2 bytes per pixel below.
            if (iBitDepth != 16) throw new NotImplementedException();
            var iBytesPerRGBA = (int)Math.Ceiling(iBitDepth / 8.0);

            var pixelCount = pBitmap.Width * pBitmap.Height;
            ushort[] pRGB = new ushort[pixelCount];
            pAlpha = new Byte[pixelCount];

            bool bHasAlpha = false;

            for (int y = 0; y < pBitmap.Height; y++)
            {
                for (int x = 0; x < pBitmap.Width; x++)
                {
                    /*
                     *  A: 1 bit, B: 5 bit, G: 5 bit, R: 5 bit
                     */
                    var pPixel = pBitmap.GetPixel(x, y);
                    // Layout: blue in bits 10 to 14, green in bits 5 to 9, red in bits 0 to 4,
                    // each keeping its top 5 bits; for example R=255, G=128, B=0 gives 0x021F
                    // before bit 15 is added.
                    pRGB[(y * pBitmap.Width) + x] = (UInt16)((pPixel.B & (UInt32)0xF8) << 7);
                    pRGB[(y * pBitmap.Width) + x] |= (UInt16)((pPixel.G & (UInt32)0xF8) << 2);
                    pRGB[(y * pBitmap.Width) + x] |= (UInt16)(pPixel.R >> 3);
                    // Bit 15 is set on every pixel regardless of alpha, so the example becomes
                    // 0x821F; real alpha goes to the separate array.
                    pRGB[(y * pBitmap.Width) + x] |= 0x8000;

                    pAlpha[(y * pBitmap.Width) + x] = pPixel.A;
                    if (pPixel.A != 255) bHasAlpha = true;
                }
            }

            var pResult = new Byte[pixelCount * iBytesPerRGBA];
            // Copies the raw ushort memory, so each pixel lands in the platform's byte order;
            // FromRGBA reads the low byte first.
            Buffer.BlockCopy(pRGB, 0, pResult, 0, pixelCount * iBytesPerRGBA);

            pRGBResult = pResult;

            // A fully opaque image yields a null alpha array, which FromRGBA treats as alpha 255
            // everywhere.
            if (bHasAlpha == false)
                pAlpha = null;

            return true;
        }

        public static Image FromRGBA(int iBitDepth, Byte[] pRGB, Byte[] pAlpha, int iWidth, int iHeight)
        {
            if (iBitDepth != 16) throw new NotImplementedException();
            // Expects exactly 2 bytes per pixel, for example 4 by 3 pixels needs 24 bytes,
            // otherwise it throws before creating the bitmap.
            Int32 iExpectedLen = (iWidth * iHeight * (iBitDepth / 8));
            if (pRGB.Length != iExpectedLen) throw new Exception(String.Format("Image data length does not correspond to width and height. Expected: {0}, Actual: {1}", iExpectedLen, pRGB.Length));

            var pBitmap = new Bitmap(iWidth, iHeight);

            for (int y = 0; y < iHeight; y++)
            {
                for (int x = 0; x < iWidth; x++)
                {
                    int pixelIndex = (y * iWidth) + x;
                    int iA = 255;
                    int iR;
                    int iG = 0;
                    int iB = 0;

                    if (pAlpha != null)
                    {
                        iA = pAlpha[pixelIndex];
                    }

                    // Alpha is indexed per pixel, but colour data is indexed per byte pair, so the
                    // index is doubled only after alpha is read.
                    pixelIndex *= 2;
                    // Rebuilds the 16-bit value low byte first; the masks below ignore bit 15, so
                    // its sign does not matter.
                    Int16 iRGB = (Int16)(pRGB[pixelIndex] | (pRGB[pixelIndex + 1]) << 8);

                    // Shifting each 5-bit field back to the top of a byte loses the low 3 bits:
                    // 0x821F gives R=248, G=128, B=0.
                    iR = (iRGB & 0x1f) << 3;
                    iG = (iRGB & 0x3e0) >> 2;
                    iB = (iRGB & 0x7c00) >> 7;

                    pBitmap.SetPixel(x, y, Color.FromArgb(iA, iR, iG, iB));
                }
            }

            return pBitmap;
        }
    }

    #endregion

}
