namespace Minenex.Miscellaneous.DssProtocol
{
	/// <summary>
	/// Master side of the four-step handshake, as DssMessageFactory.MasterCommands.HandshakeSequence
	/// makes it: holds the address and salt it is made with.
	/// </summary>
	public class DssHandshakeMasterSequence
	{
		public TDssAddress Address { get; private set; }
		public byte Salt { get; private set; }

		public DssHandshakeMasterSequence(TDssAddress eAddress, byte iSalt)
		{
			Address = eAddress;
			Salt = iSalt;
		}
	}

	/// <summary>
	/// Slave side of the four-step handshake, as DssMessageFactory.SlaveReplies.HandshakeSequence
	/// makes it: holds the address, salt and key index it is made with.
	/// </summary>
	public class DssHandshakeSlaveSequence
	{
		public TDssAddress Address { get; private set; }
		public byte Salt { get; private set; }
		public int KeyIndex { get; private set; }

		public DssHandshakeSlaveSequence(TDssAddress eAddress, byte iSalt, int iKeyIndex)
		{
			Address = eAddress;
			Salt = iSalt;
			KeyIndex = iKeyIndex;
		}
	}
}
