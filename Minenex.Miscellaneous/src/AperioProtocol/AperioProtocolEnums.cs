namespace Minenex.Miscellaneous.AperioProtocol
{	public enum TAperioAddress : byte
	{	BusMaster	= 0,
		/// <summary>
		/// The bus supports 15 device addresses, 1 to 15, with 0 reserved for the bus master.
		/// </summary>
		Address1	= 1,
		Address2	= 2,
		Address3	= 3,
		Address4	= 4,
		Address5	= 5,
		Address6	= 6,
		Address7	= 7,
		Address8	= 8,
		Address9	= 9,
		Address10	= 10,
		Address11	= 11,
		Address12	= 12,
		Address13	= 13,
		Address14	= 14,
		Address15	= 15,
		/// <summary>
		/// 0xFF is outside the address range and marks an address that is not set or not usable.
		/// </summary>
		Invalid		= 0xFF
	}

	public enum TAperioBlockType : int
	{	Unknown							= 0x0000,
		/// <summary>
		/// The high byte looks like a family and the low byte a variant within it; MifareUID and
		/// DynamicData share 0x02.
		/// </summary>
		SourceDetails					= 0x0100,
		MifareUID						= 0x0200,
		DynamicData						= 0x0201,
		IClassAccessID					= 0x0300,
		ISO14443BUID					= 0x0400,
		PicoPass						= 0x0500,
		Legic							= 0x0600
	}

	public enum TAperioCardType : byte
	{	Unknown				= 0,
		MIFAREClassic1K		= 1,
		MIFAREClassic4K		= 2,
		MIFAREUltralight	= 3
	}

	public enum TAperioDoorLockCombo : byte
	{	DoorOpen				= 0x01,
		DoorClosedUnlocked		= 0x02,
		DoorClosedLocked		= 0x03,
		DoorClosedSecured		= 0x04,
	}

	public enum TAperioDoorSide : byte
	{	Unknown				= 0,
		Inside				= 1,
		Outside				= 2,
		BothSides			= 3
	}

	public enum TAperioDoorState : byte
	{	Unknown				= 0,
		NotClosed			= 1,
		Closed				= 2
	}

	public enum TAperioEvent : byte
	{	BatteryFlat							= 17,
		BatteryStatusLow					= 18,
		BatteryStatusOk						= 19,
		DeviceOffline						= 20,
		DeviceOnline						= 21,
		RadioDisturbanceDetected			= 22,
		RadioDisturbanceCleared				= 23,
		/// <summary>
		/// These two values lie outside the 17–23 range and are defined independently of it.
		/// </summary>
		DIUHasRestartedAfterReset			= 0x01,
		DIUWatchdogReset					= 0x41
	}

	public enum TAperioInputState : byte
	{	Unknown				= 0,
		Released			= 1,
		Pressed				= 2
	}

	public enum TAperioLockState : byte
	{	Unknown				= 0,
		Unlocked			= 1,
		Locked				= 2,
		Secured				= 3,
		Jammed				= 4
	}

	public enum TAperioMessageType : byte
	{	Unknown										= 0,		// We don't know the type yet, or we are receiving a malformed/unrecognized data packet.
		GetVersion									= 0x20,		// Bus master -> E100S: Ask for all device information: we need to receive separate Version messages from all addressed devices
		Version										= 0x21,		// E100S -> Bus master: Contains all information, like firmware revision and protocol version
		Result										= 0x28,		// E100S -> Bus master: Report success or failure of a issued command
		Reset										= 0x30,		// Bus master -> E100S: Datasheet states to use this command only if it is necessary to reset a device
		MIFARECredential							= 0x41,		// E100S -> Bus master: Received by a device from a mifare defined by its keys
		MIFARECredentialWithSectorData				= 0x42,		// E100S -> Bus master: Received by a device from a mifare defined by its keys with any special data stored in memory
		Credential									= 0x43,		// E100S -> Bus master: Received by a device from a supported card type
		Deprecated_AccessDecision					= 0x48,		// Not documented
		Deprecated_Keypad							= 0x50,		// Not documented
		Activator									= 0x51,		// Not documented
		IndicateCredentialRequest					= 0x52,		// Bus master -> E100S: Request credential
		GrantAccessSequence							= 0x54,		// Bus master -> E100S: This sequence allows the E100S to open the lock for a specific time and then close it again
		SetScheduledOpening							= 0x55,		// Not documented
		EndScheduledOpening							= 0x56,		// Not documented
		IndicateAccessDenied						= 0x57,		// Bus master -> E100S: Signals a deny request to the E100S
		GetEvent									= 0x60,		// Bus master -> E100S: Instructs the device to send an event
		Event										= 0x61,		// E100S -> Bus master: Sent by a device when an available event has occured
		SetParameter								= 0x70,		// Bus master -> E100S: Sets various parameters to the device.
		GetParameter								= 0x71,		// Bus master -> E100S: Reads parameters
		Parameter									= 0x72,		// E100S -> Bus master: Contents of parameter request
		Keypad										= 0x73,		// E100S -> Bus master: Pin code entered on the keypad of the E100S readed
		GetSupportedLockStates						= 0xA0,		// Bus master -> E100S: Instruct the device to send a SupportedLockStates message.
		SupportedLockStates							= 0xA1,		// E100S -> Bus master: This message contains a bitmap of all the lockstates supported by the device
		GetLockState								= 0xA2,		// Bus master -> E100S: Instructs the device to send a LockState message
		LockState									= 0xA3,		// E100S -> Bus master: This message contains a bitmap of all the lockstates supported by the device
		GetSupportedDoorStates						= 0xA5,		// Bus master -> E100S: Instruct the device to send a SupportedDoorStates message.
		SupportedDoorStates							= 0xA6,		// E100S -> Bus master: This message contains a bitmap of all the door states supported by the device
		GetDoorState								= 0xA7,		// Bus master -> E100S: Instructs the device to send a DoorState message
		DoorState									= 0xA8,		// E100S -> Bus master: This message contains a bitmap of all the door states supported by the device
		GetAllHandleStates							= 0xAA,		// Bus master -> E100S: Instructs the device to send a HandleStates message
		HandleStateForDevice						= 0xAB,		// E100S -> Bus master: This message contains a bitmap of all the door states supported by the device
		GetAllKeyCylinderStates						= 0xAC,		// Bus master -> E100S: Instructs the device to send a KeyCylinderStates message
		KeyCylinderStateForDevice					= 0xAD,		// E100S -> Bus master: This message contains a bitmap of all the key cylinder states supported by the device.
		GetTamperState								= 0xAE,		// Bus master -> E100S: Instructs the device to send a TamperState message for the indicated tamper state
		TamperState									= 0xAF,		// E100S -> Bus master: This message contains a status of a specific tamper switch
		GetAllTamperStates							= 0xB0,		// Bus master -> E100S: Instructs the device to send a TamperStates message
		TamperStateForDevice						= 0xB1,		// E100S -> Bus master: This message contains the status of all tampen indicators connected to the device
		GetDeviceInfo								= 0xB2,		// Bus master -> E100S: Instruct the device to send a DeviceInfo message.
		DeviceInfo									= 0xB3,		// E100S -> Bus master: This message contains extended device information
		GetExtendedDeviceInfo						= 0xB4,		// Bus master -> E100S: Instruct the device to send an ExtendedDeviceInfo message
		ExtendedDeviceInfo							= 0xB5,		// E100S -> Bus master: This message contains extended device information
		GetDTCs										= 0xB6,		// Bus master -> E100S: Instructs the device to send a DTC message
		DTC											= 0xB7,		// E100S -> Bus master: This message contains indication of the firmware detected fault which may not have triggered an event message
		ClearDTC									= 0xB8,		// Bus master -> E100S: Instruct the device to send acknowledged message regarding the clearing of a specific DTC
		SetPermanentIndication						= 0xB9,		// Bus master -> E100S: Control status indicators at a device
		FirmwareUpgrade								= 0xBA,		// Bus master -> E100S: Request to upgrade firmware of device
		FirmwareUpgradeNotification					= 0xBB,		// E100S -> Bus master: Device notify bus master of successful / unsuccessful firmware upgrade result
		BlockDataTransport							= 0xBD,		// Bus master -> E100S: Write/Crypt data
		Poll										= 0xFF		// Bus master -> E100S: Simple message used to signal to devices which addresses are in use on this bus.
	}

	/// <summary>
	/// Indications can be combined; 0x0004 and 0x0100 to 0x0400 are not defined.
	/// </summary>
	[System.Flags]
	public enum TAperioPermanentIndicationFlags : int
	{	None							= 0x0000,
		EnterPin						= 0x0001,
		ShowCard						= 0x0002,
		AccessGranted					= 0x0008,
		AccesDenied						= 0x0010,
		Backlight						= 0x0020,
		AlarmArmed						= 0x0040,
		AlarmDisarmed					= 0x0080,
		SoftBuzzer						= 0x0800,
		AngryBuzzer						= 0x1000
	}

	public enum TAperioResult : byte
	{	OkAcknowledged						= 0x00,
		OkPending							= 0x01,
		Failed								= 0x10,
		UnknownCommand						= 0x11,
		ParameterOutOfRange					= 0x12,
		OperationModeFailure				= 0x14
	}
}
