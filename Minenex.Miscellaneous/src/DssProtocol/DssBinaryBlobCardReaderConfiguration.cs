/*
 * Wraps a caller-supplied byte array as a card reader configuration blob for the given target,
 * rejecting null. GetData returns the stored array itself rather than a copy.
 */
using System;
namespace Minenex.Miscellaneous.DssProtocol
{

	/// <summary>
	/// Class containing card reader configuration blob.
	/// </summary>
	public class DssBinaryBlobCardReaderConfiguration : DssBinaryBlobDataBase
	{

		private byte[] m_pConfigurationData;


		public DssBinaryBlobCardReaderConfiguration(int iTarget, byte[] pConfigurationData)
			: base(TDssBinaryBlobType.CardReaderConfiguration, iTarget)
		{
			if (pConfigurationData == null)
				throw new ArgumentNullException("pConfigurationData");

			m_pConfigurationData = pConfigurationData;
		}

		public override byte[] GetData()
		{
			return m_pConfigurationData;
		}

	}

}
