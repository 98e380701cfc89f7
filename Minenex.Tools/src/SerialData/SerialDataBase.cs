/*
 * Splits a byte stream into frames. Feed appends bytes to a locked queue, and GetNextFrame feeds
 * them one at a time to the subclass's ParseByte. Rejected or returned-as-discarded bytes are
 * collected alongside.
 */
using System.Collections.Generic;

namespace Minenex.Tools.SerialData
{
	public abstract class SerialDataBase : ISerialDataFrame
	{
		protected SerialDataBase()
		{
		}

		private Queue<byte> m_pUnhandledData = new Queue<byte>();

		public void Feed(byte[] pData)
		{
			if (pData == null)
				return;

			lock (m_pUnhandledData)
			{
				foreach (byte iByte in pData)
					m_pUnhandledData.Enqueue(iByte);
			}
		}

		public bool GetNextFrame(out byte[] pFrame, out byte[] pDiscarded)
		{
			pFrame = null;
			pDiscarded = null;

			List<byte> pDiscardedData = new List<byte>();

			// Stops at the first completed frame and leaves later bytes queued; if the queue
			// empties first, false is returned with any discards.
			while (m_pUnhandledData.Count > 0)
			{
				byte iByteIn;
				lock (m_pUnhandledData)
				{
					iByteIn = m_pUnhandledData.Dequeue();
				}

				byte[] pValid, pDiscard;
				bool bConsumed = ParseByte(iByteIn, out pValid, out pDiscard);

				if (pDiscard != null)
					pDiscardedData.AddRange(pDiscard);

				if (pValid != null)
					pFrame = pValid;

				if (bConsumed == false) // not part of frame
					pDiscardedData.Add(iByteIn);

				if (pFrame != null)
				{
					break; // got one packet
				}
			}

			if (pDiscardedData.Count > 0)
				pDiscarded = pDiscardedData.ToArray();

			return pFrame != null;
		}

		protected abstract bool ParseByte(byte iByte, out /*valid*/ byte[] pValid, out /*discarded*/ byte[] pDiscarded);
	} // end class SerialDataBase
}
