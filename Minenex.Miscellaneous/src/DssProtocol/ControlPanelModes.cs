using System.Collections.Generic;

namespace Minenex.Miscellaneous.DssProtocol
{

	/// <summary>
	/// Groups all available Control Panel mode classes into one place.
	/// </summary>
	public static class ControlPanelModeParameters
	{

		/// <summary>
		/// Card Reader mode parameter container.
		/// </summary>
		/// <param name="eMessage">Message to display to the user</param>
		/// <param name="iTimeout">Mode timeout in seconds, zero means no timeout</param>
		public static ControlPanelCardReaderMode CardReader(ControlPanelCardReaderMode.TCpMessage eMessage, int iTimeout)
		{
			// Timeout is in seconds; 0 means no timeout.
			return new ControlPanelCardReaderMode(eMessage, iTimeout);
		}

		/// <summary>
		/// Logged Out mode parameter container.
		/// </summary>
		/// <param name="eReason">Reason to display to the user</param>
		/// <param name="iTimeout">Mode timeout in seconds, zero means no timeout</param>
		public static ControlPanelLoggedOutMode LoggedOut(ControlPanelLoggedOutMode.TCpReason eReason, int iTimeout = 0)
		{
			return new ControlPanelLoggedOutMode(eReason, iTimeout);
		}

		/// <summary>
		/// Notification mode parameter container.
		/// </summary>
		/// <param name="sMessage">Message to display to the user</param>
		/// <param name="iTimeout">Mode timeout in seconds</param>
		public static ControlPanelNotificationMode Notification(string sMessage, byte iTimeout)
		{
			// The byte timeout limits the value to 255 seconds.
			return new ControlPanelNotificationMode(sMessage, iTimeout);
		}

		/// <summary>
		/// Enter Card mode parameter container.
		/// </summary>
		/// <param name="eMessage">Message to display to the user</param>
		/// <param name="iTimeout">Mode timeout in seconds, zero means no timeout</param>
		/// <param name="iLength">PIN length; only used if <c ref="TCpMessage.EnterPin">eMessage</c> is <c>TCpMessage.EnterPin</c></param>
		public static ControlPanelEnterCardMode ControlPanelEnterCard(ControlPanelEnterCardMode.TCpMessage eMessage, int iTimeout, byte iLength = 0)
		{
			return new ControlPanelEnterCardMode(eMessage, iTimeout, iLength);
		}

		/// <summary>
		/// Session mode parameter container.
		/// </summary>
		/// <param name="iSessionTimeout">Session timeout in seconds, zero means no timeout</param>
		/// <param name="eLanguage">User language identifier</param>
		public static ControlPanelSessionMode Session(int iSessionTimeout, TCpLanguage eLanguage, TCpSessionEnabledFunctions eEnabledFunctions, IEnumerable<ControlPanelSessionMode.ControlPanelAlarmZoneDescription> pAlarmZones)
		{
			return new ControlPanelSessionMode(iSessionTimeout, eLanguage, eEnabledFunctions, pAlarmZones);
		}

		/// <summary>
		/// Walk test mode parameter container without timeout.
		/// </summary>
		public static ControlPanelWalkTestMode WalkTest()
		{
			// The timeout is always 0, meaning none.
			return new ControlPanelWalkTestMode(0);
		}

	}

	/// <summary>
	/// Abstract base class for all types of Control Panel mode parameter containers.
	/// </summary>
	public abstract class ControlPanelMode
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="eMode">Mode identification enumeration value</param>
		/// <param name="iTimeout">Mode timeout</param>
		public ControlPanelMode(TCpModeSet eMode, int iTimeout = 0)
		{
			// The mode and timeout are fixed once built, since both setters are private.
			this.Mode = eMode;
			this.Timeout = iTimeout;
		}

		/// <summary>
		/// Mode identification.
		/// </summary>
		public TCpModeSet Mode
		{
			get;
			private set;
		}

		/// <summary>
		/// Mode timeout.
		/// </summary>
		public int Timeout
		{
			get;
			private set;
		}

	}

	/// <summary>
	/// Walk test mode; it has no parameters other than the timeout.
	/// </summary>
	public class ControlPanelWalkTestMode : ControlPanelMode
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="iTimeout">Mode timeout</param>
		public ControlPanelWalkTestMode(int iTimeout = 0) :
			base(TCpModeSet.WalkTest, iTimeout)
		{
		}
	}

	/// <summary>
	/// Control Panel mode parameter class for Logged Out mode.
	/// </summary>
	public class ControlPanelLoggedOutMode : ControlPanelMode
	{
		/// <summary>
		/// Log-out reason code.
		/// </summary>
		public enum TCpReason : byte
		{
			None										= 0,
			ConnectionEstablished		= 1,
			NoSession								= 2,
			Unauthorized						= 3,
			OperatorTerminatedUserSession = 4,
			Blocked									= 5
		}

		/// <summary>
		/// Reason ID describing the reason for logging out.
		/// </summary>
		public ControlPanelLoggedOutMode.TCpReason Reason
		{
			get;
			private set;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public ControlPanelLoggedOutMode(ControlPanelLoggedOutMode.TCpReason eReason, int iTimeout = 0) :
			base(TCpModeSet.ControlPanelLogOut, iTimeout)
		{
			this.Reason = eReason;
		}
	}

	/// <summary>
	/// Control Panel mode parameter class for Notification mode.
	/// </summary>
	public class ControlPanelNotificationMode : ControlPanelMode
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sMessage">Message to display to the user</param>
		public ControlPanelNotificationMode(string sMessage, int iTimeout)
			: base(TCpModeSet.ControlPanelNotification, iTimeout)
		{
			this.Message = sMessage;
		}
		/// <summary>
		/// Message to display to the user.
		/// </summary>
		public string Message
		{
			get;
			private set;
		}
	}

	/// <summary>
	/// Control Panel mode parameter class for the Card Reader mode.
	/// </summary>
	public class ControlPanelCardReaderMode : ControlPanelMode
	{
		/// <summary>
		/// Valid Card Reader mode messages.
		/// </summary>
		public enum TCpMessage : byte
		{
			None											= 0,
			Card											= 1,
			InvalidCard								= 2,
			InvalidPIN								= 3,
			DoubleCard								= 4,
			DoorAccessGranted					= 5,
			EnterPin									= 6,
			DoorAccessDenied					= 7,
			OperatorVerificationPending = 8,
			OperatorVerificationTimeout = 9,
			OperatorVerificationDenied	= 10
		}

		/// <summary>
		/// Card Reader mode message to be displayed.
		/// </summary>
		public ControlPanelCardReaderMode.TCpMessage Message
		{
			get;
			private set;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public ControlPanelCardReaderMode(ControlPanelCardReaderMode.TCpMessage eMessage, int iTimeout) :
			base(TCpModeSet.CardReader, iTimeout)
		{
			this.Message = eMessage;
		}
	}

	/// <summary>
	/// Enter Card mode parameters. PinLength matters only for EnterPin.
	/// </summary>
	public class ControlPanelEnterCardMode : ControlPanelMode
	{
		/// <summary>
		/// Valid Control Panel Enter Card mode messages.
		/// </summary>
		public enum TCpMessage : byte
		{
			None						= 0,
			InvalidCard			= 1,
			InvalidPin			= 2,
			EnterPin				= 3
		}

		/// <summary>
		/// Card Reader mode message to be displayed.
		/// </summary>
		public ControlPanelEnterCardMode.TCpMessage Message
		{
			get;
			private set;
		}

		/// <summary>
		/// PIN length; only used if <c ref="Message" />
		/// is <c ref="TCpMessage.EnterPin">TCpMessage.EnterPin</c>.
		/// </summary>
		public byte PinLength
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public ControlPanelEnterCardMode(ControlPanelEnterCardMode.TCpMessage eMessage, int iTimeout, byte iLength ) :
			base(TCpModeSet.ControlPanelEnterCard, iTimeout)
		{
			this.Message = eMessage;
			this.PinLength = iLength;
		}
	}

	/// <summary>
	/// Control Panel mode parameter class for Session mode.
	/// </summary>
	public class ControlPanelSessionMode : ControlPanelMode
	{
		/// <summary>
		/// Fields, unlike the other modes, so they can be changed after the object is built.
		/// </summary>
		public TCpLanguage Language;
		public IEnumerable<ControlPanelAlarmZoneDescription> AlarmZones;
		public TCpSessionEnabledFunctions EnabledFunctions;

		/// <summary>
		/// Constructor.
		/// </summary>
		public ControlPanelSessionMode(int iSessionTimeout, TCpLanguage eLanguage, TCpSessionEnabledFunctions eSessionEnabledFunctions, IEnumerable<ControlPanelAlarmZoneDescription> pAlarmZones) :
			base(TCpModeSet.ControlPanelSession, iSessionTimeout)
		{
			this.Language = eLanguage;
			this.AlarmZones = pAlarmZones;
			EnabledFunctions = eSessionEnabledFunctions;
		}

		/// <summary>
		/// Class describing Control Panel alarm zones.
		/// </summary>
		public class ControlPanelAlarmZoneDescription
		{
			/// <summary>
			/// Alarm zone ID.
			/// </summary>
			public int ID;
			/// <summary>
			/// Raw permission byte, passed on without being interpreted here.
			/// </summary>
			public byte Permissions;
		}
	}

}
