using Talvorix;
using UsbHid;

namespace Talvorix
{
	/// <summary>Simulator for Talvorix's control panel</summary>
	public sealed class TalvorixControlPanelSimulator : TalvorixSimulator
	{
		#region Implementation

		/// <summary>Constructor</summary>
		public TalvorixControlPanelSimulator(UsbHidSimulator pSimulator)
			: base(pSimulator)
		{
		}

		/// <summary>Hardware to software reception</summary>
		protected override TUsbResult DataSend(out byte[] pData, int iTimeoutMs)
		{
			// The simulator never produces data, so the host always sees an empty read.
			pData = null;
			return TUsbResult.Empty;
		}

		/// <summary>Software to hardware reception</summary>
		protected override TUsbResult DataRecv(byte[] pData, int iTimeoutMs)
		{
			// Outgoing reports are accepted and ignored.
			return TUsbResult.Empty;
		}

		#endregion
	}
}
