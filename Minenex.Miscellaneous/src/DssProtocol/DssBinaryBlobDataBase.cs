using System;

namespace Minenex.Miscellaneous.DssProtocol
{

	/// <summary>
	/// Abstract base class for classes containing DSS binary blob data.
	/// </summary>
	public abstract class DssBinaryBlobDataBase
	{

		/// <summary>
		/// Binary blob type.
		/// </summary>
		public TDssBinaryBlobType Type { get; private set; }

		/// <summary>
		/// Binary blob target; address to target card reader or 0 = DSS device.
		/// </summary>
		public int Target { get; private set; }

		/// <summary>
		/// Returns binary blob data.
		/// </summary>
		/// <returns>Binary blob data</returns>
		public abstract byte[] GetData();

		/// <summary>
		/// Internal, so only types in this assembly can add blob kinds. The target must be 0 or
		/// more; the upper limit of 255 is checked later in the transfer.
		/// </summary>
		internal DssBinaryBlobDataBase(TDssBinaryBlobType eType, int iTarget)
		{
			if (iTarget < 0)
				throw new ArgumentOutOfRangeException("iTarget", "Target cannot be negative.");

			Type = eType;
			Target = iTarget;
		}

	}

}
