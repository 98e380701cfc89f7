using System;
using System.Collections.Generic;

namespace Minenex.Miscellaneous.DssProtocol
{	public enum TControlPanelAlarmZoneRequestType : byte
	{	Arm			= 0x01,
		Disarm		= 0x02,
		DelayArm	= 0x03,
	}

	public enum TCpAlarmActions : byte
	{	AllowAcknowledge			= 0x01,
		AllowClose					= 0x02,
		DisallowAcknowledge			= 0x03,
		DisallowClose				= 0x04,
		AlarmClosed					= 0x05,
		DisallowCloseActive			= 0x06
	}

	public enum TCpAlarmInstanceType : byte
	{
		None		= 0x00,
		Intrusion	= 0x01,
		System		= 0x02,
		Fire		= 0x03,
		HoldUp		= 0x04,
		Disorder	= 0x05
	}

	/// <summary>
	/// Closed (0x06) and Tamper (0x18) are combinations of other bits, so HasFlag(Closed) also
	/// needs New and Acknowledged set.
	/// </summary>
	[Flags] public enum TCpAlarmInstanceStatus : byte
	{	Active		= 0x01,
		New			= 0x02,
		Acknowledged= 0x04,
		Closed		= 0x06,
		Alarm		= 0x08,
		Fault		= 0x10,
		Tamper		= 0x18,
		Is24h		= 0x20,
	}

	public enum TCpAlarmRequestStatus : byte
	{	Acknowledged	= 0x01,
		Closed			= 0x02,
	}

	[Flags] public enum TCpAlarmSubscriptionViewOptions : byte
	{	None			= 0,
		SortByPriority	= 0x01
	}

	/// <summary>
	/// The gaps in the bit positions are not defined; keep new values off bits that are already
	/// used.
	/// </summary>
	[Flags] public enum TCpAlarmSumStatus : int
	{	None				= 0,
		Disarmed			= 0x00000001,
		Armed				= 0x00000002,
		TestMode			= 0x00000004,
		// Missing 0x00000008
		// Missing 0x00000010
		// Missing 0x00000020
		// Missing 0x00000040
		// Missing 0x00000080
		NormalPrewarning	= 0x00000100,
		NormalEntry			= 0x00000200,
		NormalExit			= 0x00000400,
		// Missing 0x00000800
		AutoPrewarning		= 0x00001000,
		AutoEntry			= 0x00002000,
		AutoExit			= 0x00004000,
		// Missing 0x00008000
		Alarm				= 0x00010000,
		Tamper				= 0x00020000,
		Fault				= 0x00040000,
		Attention			= 0x00080000,
		Isolated			= 0x00100000,
		ForcedArmed			= 0x00200000,
		// Missing 0x00400000
		// Missing 0x00800000
		InstanceNew			= 0x01000000,
		InstanceAcknowledged= 0x02000000,
		InstanceClosed		= 0x04000000,
	}

	public enum TCpAlarmZoneState : byte
	{	Disarmed			= 0x00,
		DisarmedPreWarning	= 0x01,
		Armed				= 0x02,
		ArmedEntry			= 0x03,
		ArmedExit			= 0x04,
		DisarmedTestMode	= 0x05
	}

	[Flags] public enum TCpAlarmZoneStatusFlag : byte
	{	None		= 0,
		AutoArm		= 0x01,
		MemberAlert = 0x02,
	}

	[Flags] public enum TCpAlarmZoneTimeoutType : byte
	{	None			= 0x00,
		Prewarning		= 0x01,
		Entry			= 0x02,
		Exit			= 0x04,
		AutoArm			= 0x08,
		AutoDisarm		= 0x10
	}

	public enum TCpChangePinResult : byte
	{	Ok						= 0x00,
		IncorrectOldPin			= 0x01,
		InvalidNewPin			= 0x02,
		Unauthorized			= 0x03
	}

	public enum TCpLanguage : byte
	{	en	= 0x01,
		sv	= 0x02,
	}

	[Flags] public enum TCpGlobalSettingsFlags : int
	{
		None = 0,
		DisableMifareReader			= 0x00000001,
		EnableVirtualCardSwitching	= 0x00000002,
		VirtualCardsAreDefault		= 0x00000004,
	}
		
	public enum TCpListResourceTypes : byte
	{	Sections	= 0x01
	}

	[Flags] public enum TCpModeReported : int
	{	None			= 0x00000000,
		ControlPanel	= 0x00000001,
		CardReader		= 0x00000002,
		WalkTest		= 0x00000004
	}

	public enum TCpModeSet : byte
	{	CardReader					= 0x01,
		ControlPanelEnterCard		= 0x02,
		ControlPanelSession			= 0x04,
		ControlPanelLogOut			= 0x05,
		ControlPanelNotification	= 0x06,
		WalkTest					= 0x07,
		ReservedTimedout			= 0xFF,

	}

	public enum TCpRequestMode : byte
	{
		CardReader					= 0x01,
		ControlPanel				= 0x02,
		ControlPanelLoggedOut		= 0x03,
		ControlPanelTimedOut		= 0x04,
		WalkTest					= 0x05,
		WalkTestRestart				= 0x06,
		WalkTestExit				= 0x07,
	}

	public enum TCpResources : byte
	{
		AlarmZone	= 0x01,
		Section		= 0x02,
		Alarm		= 0x03,
		Setting		= 0x04,
		Operator	= 0x05,
	}

	public enum TCpScreenSaver : byte
	{	None		= 0x00,
		PowerOff	= 0x01,
		Image		= 0x02,
	}

	/// <summary>
	/// Only the values from 0x08 up are single bits. The 0–5 values are a state kept in the low
	/// three bits, so Armed (0) always passes HasFlag.
	/// </summary>
	[Flags] public enum TCpSectionStatus : byte
	{	Armed				= 0x00,
		DisarmedByZone		= 0x01,
		Isolated			= 0x02,
		Inhibited			= 0x03,
		Disarmed			= 0x04,
		Disabled			= 0x05,
		PhysicalAlarm		= 0x08,
		PhysicalTamper		= 0x10,
		PhysicalFault		= 0x20,
	}

	[Flags] public enum TCpSessionEnabledFunctions : int
	{	None				= 0x00000000,
		ChangePin			= 0x00000001,
		WalkTest			= 0x00000002,
		SetClearance		= 0x00000004,
		AlarmZoneOverview	= 0x00000008,
	}

	public enum TCpSettings : int
	{
		SystemPinLength			= 0x00000001,
		CurrentUserPinLength	= 0x00000002,
		SiteName				= 0x00000003,
		CurrentUserName			= 0x00000004,
	}

	/// <summary>
	/// Each address is n times 0x0F, so the high and low nibbles add up to 15; for example,
	/// Address3 is 0x2D.
	/// </summary>
	public enum TDssAddress : byte
	{	Address1		= 0x0F,
		Address2		= 0x1E,
		Address3		= 0x2D,
		Address4		= 0x3C,
		Address5		= 0x4B,
		Address6		= 0x5A,
		Address7		= 0x69,
		Address8		= 0x78,
		Address9		= 0x87,
		Address10		= 0x96,
		Address11		= 0xA5,
		Address12		= 0xB4,
		Address13		= 0xC3,
		Address14		= 0xD2,
		Address15		= 0xE1,
		/// <summary>
		/// EndOfPoll and Broadcast share 0xEE, so this value formats as one name either way.
		/// </summary>
		EndOfPoll		= 0xEE,
		Broadcast		= 0xEE,
		Invalid			= 0xFF		// Not a valid DSS address
	}

	public enum TDssBinaryBlobType : byte
	{	DssDeviceConfiguration		= 0x00,
		CardReaderConfiguration		= 0x01,
		OSDPv2Key					= 0x02
	}

	public enum TDssBootloaderCommand : byte
	{	Undefined					= 0x00,
		AbortStartup				= 0x01,
		StartApplication			= 0x02,
		EraseApplication			= 0x03,
		ProgramApplication			= 0x04,
		ReadFlashChecksum			= 0x05,
		ReadApplicationVersion		= 0x06,
		ReadUnitData				= 0x07,
		WriteUnitData				= 0x08,
		BootloaderVersion			= 0x09,
		FinalizeWrite				= 0x0A,
		EraseSecureSettings			= 0x0B,
		GetHardwareType				= 0x0C,
	}

	public enum TDssCardReaderType : byte
	{	None							= 0xFF,
		AutoDetect						= 0x00,
		Wiegand							= 0x10,
		WiegandAsciiKeys				= 0x11,
		WiegandHeartbeat				= 0x12,
		KL90							= 0x30,
		CR485							= 0x50,
		OSDPV1							= 0x60,
		OSDPV2							= 0x61,
		/// <summary>
		/// The values are not in order; the enum is matched by value, not by position.
		/// </summary>
		CurrentLoop400					= 0x40,
		MagnetOEM						= 0x20
	}

	public enum TDssHwType : byte
	{	DSS19IOCrystal		= 0,
		DSSDoor				= 1,
		DSSDoorSlim			= 2,
		DSSTouch			= 3,
		DSSIO82				= 4,
		DSSPid				= 5,
		WiegandTIF			= 6,
		DSSMux				= 7,
		DSS19IO				= 8,
		Virtual				= 9,
		DSSIO28				= 10,
		DSS19_mk2			= 11,
		DSS19IO_24k			= 12,
		DSSDoor_mk2			= 13,
		DSS19_mk2_Test		= 14,
		DSSPSU				= 15,
		MilleteknikPSU		= 200,
		Rollock				= 201,
		DC1					= 210,
		Unknown				= 255
	}

	public enum TDssInputStatus : int
	{	Normal					= 0x00000000,
		Active					= 0x00000001,
		Tamper					= 0x00000010,
		/// <summary>
		/// NewAnalogValue is Active combined with Tamper in bits, but it is not marked as a flags
		/// enum.
		/// </summary>
		NewAnalogValue			= 0x00000011,
		/// <summary>
		/// -1 lies outside every value the device sends and stands for a status not yet known.
		/// </summary>
		Undefined				= -1
	}

	public enum TDssMessageType : byte
	{	Unknown							= 0x00, // We don't know the type yet, or we are receiving a malformed/unrecognized data packet.
		GetUnitInfo						= 0xC1, // Query the status of the device(s) on the communication chain.
		GetInputStatus					= 0xC2, // Polls the input status on the addressed device(s).
		GetAnalogValues					= 0xC3, // Polls the analog input(s) on the addressed device/s.
		SetOutputs						= 0xC4, // Controls the output(s) on the addressed device(s).
		Init							= 0xC5, // Resets a device and zeroises its configuration.
		Reset							= 0xC6, // Signals the addressed device(s) to reset.
		GetCRInfo						= 0xC7, // Request reader information
		SetCROutput						= 0xC8, // Controls the output on a card reader connected to DSS units
		Send485Data						= 0xC9, // Sends data to a CR485 module connected to a DSS unit
		BootloaderData					= 0xCF, // Used to send firmware update data
		Ack								= 0xA1, // Acknowledges a correct hand-shake.
		NAck							= 0xA3, // The DSS unit sends this message to acknowledge an incorrect hand-shake.
		UnitInfoReply					= 0xD1, // Response to GetUnitInfo
		InputStatusReply				= 0xD2, // Response to GetInputStatus
		AnalogStatusReply				= 0xD3, // Response to GetAnalogValues
		CrInfoReply						= 0xD7, // Response to GetCRInfo
		DebugMessage					= 0xDE, // This provides readable information from a DSS unit
		Poll							= 0xA5, // Sends a poll to a DSS unit to see if its responsive.
		InitAck							= 0xA2, // Sends an ACK on a initialisation.
		BootloaderDataReply				= 0xDF, // Acknowledges receipt of firmware update data.
		StartBinaryBlobTransfer			= 0x40, // Signals the start of a transfer of a binary blob
		ContinueBinaryBlobTransfer		= 0x41, // Sends a chunk of data (or the last chunk) of a binary blob
		GetBinaryBlobHash				= 0x42, // Requests the MD5 hash of a binary blob stored in persistent memory
		BinaryBlobHashReply				= 0x43, // Response to GetBinaryBlobHash
		EnableExtendedStatus			= 0x44, // Enables an extended status type (from GetUnitInfo)
		GetExtendedStatus				= 0x45, // Request extended device status of a certain dss unit
		ExtendedStatusReply				= 0x46, // Response to GetExtendedStatus
		ApplyBinaryBlob					= 0x47, // Applies a binary blob - reboots device
		CpRequestModeEvent				= 0xE1, // Indicates request mode changed
		CpAlarmZoneRequestAborted		= 0xE2, // Indicates alarm zone request aborted
		CpRequestText					= 0xE6, // Request text for text id
		CpAlarmZoneRequest				= 0xE7, // Request control on an alarm zone
		CpAlarmGetPage					= 0xE8, // Get page of alarms from list
		CpAlarmUnsubscribe				= 0xE9, // Tell host to stop sending alarm notifications
		CpAlarmGetDetails				= 0xEA, // Get details for a specific alarm
		CpAlarmRequest					= 0xEB, // Request to act on an alarm
		CpChangePinRequest				= 0xED, // Request to change pin
		CpClearanceListRequest			= 0xEE, // Request a list of clearances available for use
		CpSetClearanceRequest			= 0xEF, // Request to set a clearance
		CpGetListPage					= 0xF0, // Request a page from a generic list
		CpStopListPage					= 0xF1, // Tell host to stop sending list page notifications
		CpConfig						= 0xB1, // Configure control panel
		CpSetMode						= 0xB2, // Used by host to indicate mode e.g. card reader or control panel
		CpGlobalStatus					= 0xB3, // Global system status update with alarm sums
		CpAlarmZoneStatus				= 0xB4, // Status of an alarm zone
		CpSectionStatus					= 0xB5, // Status of a section
		CpRequestTextReply				= 0xB6, // Text reply to CpRequestText
		CpAlarmZoneReply				= 0xB7, // Response to CpAlarmZoneRequest
		CpAlarmPage						= 0xB8, // Send page of alarms to host
		CpAlarmPageInvalidated			= 0xB9, // Used to tell hosts that a page is no longer valid
		CpAlarmDetails					= 0xBA, // Details of an alarm
		CpAlarmReply					= 0xBB, // Response to CpAlarmRequest
		CpSessionStatus					= 0xBC, // Tells host about a session start/stop and its limitations
		CpChangePinReply				= 0xBD, // Reply from attemt at changing pin
		CpClearanceListReply			= 0xBE, // Reply from an attempt at retrieving the list of clearances available
		CpSetClearanceReply				= 0xBF, // Reply from an attempt to set a clearance
		CpWalkTestSectionsUpdated		= 0xB0, // List of sections updated
		CpListPage						= 0x30, // Return a page from a generic list
		CpListPageInvalidated			= 0x31, // Tell host that a list page is no longer valid
		/// <summary>
		/// Routed requests use 0x1x and their replies use 0x2x.
		/// </summary>
		RoutedInit						= 0x10, // Sends an INIT to one or all routed units.
		RoutedRequestCapabilities		= 0x11, // Requests the capabilities of the main controller or a routed device.
		RoutedCapabilities				= 0x21, // Sent in response to routedRequestCapabilities.
		RoutedMessage					= 0x12, // Wraps a normal DSS message for addressing with a main controller address.
		RoutedReply						= 0x22, // Wraps a normal DSS message acknowledge for addressing with a main controller address.
		RoutedDeviceEvent				= 0x20, // Used by controllers to indicate presence of or changes to device or node addresses
		RoutedRequestPresentDevices		= 0x17, // Used by the main controller to request information about what devices are currently present
		RoutedRequestPresentDevicesReply	= 0x27, // Interface controller replies on above given addresses connected.
		Merged							= 0x13, // Sent by a main controller to merge multiple routed messages in the same packet
		MergedRouted					= 0x14, // Indicates the merged message is routed or non-routed
		ChunkedStart					= 0x15, // Indicates the following message was too long and will be split into multiple messages
		ChunkedData						= 0x16, // Contains a chunk of a larger (chunked) message.
		HandshakeMasterOne				= 0xCB, // Used to start an authentication handshake. Send by master.
		HandshakeMasterThree			= 0xCC, // Used to send encrypted session key from master to the slave. Send by master.
		HandshakeSlaveTwo				= 0xDB, // Used to send nonce from slave to master. Send by slave.
		HandshakeSlaveFour				= 0xDC, // Reply message by slave to acknowledge handshake message receipt. Send by slave.
	}

	public enum TDssNAckReason : byte
	{	Undefined					= 0x00,	// NAck sent to indicate that the NAck reason is not defined or unknown
		BadCRC						= 0x01,	// NAck sent to indicate that the external CRC attached to a received message is incorrect
		MalformedMessage			= 0x02,	// NAck sent to indicate that the message format received is incorrect.
		UnknownCommand				= 0x03,	// NAck sent to indicate that the command received is not understood by slave node.
		BadInternalCRC				= 0x04,	// NAck sent to indicate that the internal CRC stored in the message (such as boot data) is incorrect.
		HandshakeRequiredFirst		= 0x05,	// The message is not understood until a handshake has happened. The master may have restarted.
		InternalError				= 0x06,	// The unit had an internal error and cannot carry out the request.
		RequiresInitialization		= 0x07,	// The unit or device requires configuration before it can perform the request.
		NotHandledByBootloader		= 0x08,	// Message type is not handled when a unit is in bootloader mode.
		InputsNotStable				= 0x09,	// Reader inputs not stable above reader detect threshold for abortCR485InputWatchdogRequired
		InvalidParameters			= 0x0A,	// Indicates that the format or content of the request had errors.
		UnknownExtendedStatusType	= 0x0B,	// Indicates an attempt to access an unsupported extended status type
		StatusUnavailable			= 0x0C,	// Indicates that the extended status is not available on the controller or device, e.g. because the device is in an unexpected state
	}
}
