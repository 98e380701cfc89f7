/*
 * Plain data for one credential block, which the Credential message builder writes out.
 */
using System;

namespace Minenex.Miscellaneous.AperioProtocol
{
	public class CredentialBlock
	{
		public TAperioBlockType Type;
		public int NumberOfBytes;
		public int NumberOfBits;
		public byte[] Data;
	}
}
