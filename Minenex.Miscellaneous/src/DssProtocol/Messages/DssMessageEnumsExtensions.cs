namespace Minenex.Miscellaneous.DssProtocol.Messages
{	public enum TDssDebugMessageLevel : byte	// Debug level
	{	None	= 0,
		Error	= 0x01,
		Warning	= 0x02,
		Info	= 0x03,
		Debug	= 0x04
	}

	public enum TDssExtendedStatusDataType : byte	// Data type of extended status data
	{	UTF8		= 0x00,	// Data is string data in UTF8 format
		Binary		= 0x01,	// Data is unknown
		Integer		= 0x02,	// Data is in integer format
		Undefined	= 0x03  // Data is of undefined data
	}

	public enum TDssExtendedStatusID : byte
	{	Undefined	= 0,	// The ID of the status information is undefined
		OSDPv2		= 1, 	// OSDPv2 specific information
	}

	public enum TDssExtendedStatusOSDPv2 : int
	{
		Undefined					= 0x00000000,
		InstallationMode			= 0x00000001,
		WrongKey					= 0x00000002,
		InitializingSecureChannel	= 0x00000003,
		Connected					= 0x00000004,
		Disconnected				= 0x00000005,
		CardReaderRequiresCrypto	= 0x00000006,
		CardReaderLacksCrypto		= 0x00000007,
		SecureChannelInvalidSettings= 0x00000008
	}
}
