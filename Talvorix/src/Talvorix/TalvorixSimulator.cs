using System;
using UsbHid;

namespace Talvorix
{
	/// <summary>Base class for simulators which hooks into UsbHidSimulator properly</summary>
	public abstract class TalvorixSimulator : PriviLia
	{
		#region Implementation

		/// <summary>Constructor</summary>
		public TalvorixSimulator(UsbHidSimulator pSimulator)
			: base(pSimulator)
		{
			// The simulator is passed to the base constructor before this check runs.
			if (pSimulator == null)
				throw new ArgumentNullException("pSimulator");

			m_pSimulator = pSimulator;
			// The names are seen from the simulated device's side: software sending is a receive
			// for the device, and the reverse.
			m_pSimulator.OnSend += DataRecv; // data going into device == software -> hardware
			m_pSimulator.OnRecv += DataSend; // data coming out of device == hardware -> software
		}

		/// <summary>Hardware to software reception</summary>
		protected abstract TUsbResult DataSend(out byte[] pData, int iTimeoutMs);

		/// <summary>Software to hardware reception</summary>
		protected abstract TUsbResult DataRecv(byte[] pData, int iTimeoutMs);
		
		private UsbHidSimulator m_pSimulator;
		#endregion
	}
}
