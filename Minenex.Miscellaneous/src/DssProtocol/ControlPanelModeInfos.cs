/*
 * Holds plain data objects for the control panel: a requested mode with shared preset instances
 * and a walk-test variant that carries alarm zone ids, walk-test section counters, panel
 * configuration settings, global and session status snapshots, and per-section alarm flags. The
 * two status types order themselves field by field through CompareTo, and every type here formats
 * itself for display through ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Minenex.Miscellaneous.DssProtocol
{
	public class ControlPanelRequestedMode
	{
		/// <summary>
		/// Public and mutable, so whatever holds a reference can change the mode after
		/// construction.
		/// </summary>
		public TCpRequestMode Mode;

		public ControlPanelRequestedMode(TCpRequestMode mode)
		{
			Mode = mode;
		}

		public override string ToString()
		{
			return Mode.ToString();
		}

		/// <summary>
		/// These presets are public static fields that can be reassigned, and their Mode field can
		/// be written, so changing one changes it for every caller that uses the same instance.
		/// </summary>
		public static ControlPanelRequestedMode ControlPanel = new ControlPanelRequestedMode(TCpRequestMode.ControlPanel);
		public static ControlPanelRequestedMode CardReader = new ControlPanelRequestedMode(TCpRequestMode.CardReader);
		public static ControlPanelRequestedMode ControlPanelLoggedOut = new ControlPanelRequestedMode(TCpRequestMode.ControlPanelLoggedOut);
		public static ControlPanelRequestedMode ControlPanelTimedOut = new ControlPanelRequestedMode(TCpRequestMode.ControlPanelTimedOut);
	}

	public class WalkModeRequest : ControlPanelRequestedMode
	{
		public IEnumerable<int> AlarmZones;
		/// <summary>
		/// The mode is always WalkTest. The zone sequence is stored as given and is read again each
		/// time ToString runs.
		/// </summary>
		public WalkModeRequest (IEnumerable<int> pAlarmZones)
			: base(TCpRequestMode.WalkTest)
		{
			AlarmZones = pAlarmZones;
		}

		public override string ToString()
		{
			// Zones {3, 7} give "Walk test for alarm zones: 3, 7", and an empty sequence leaves
			// nothing after the colon. A null AlarmZones makes Select throw.
			return string.Format("Walk test for alarm zones: {0}", string.Join(", ", AlarmZones.Select(x => x.ToString())));
		}
	}

	public class CpWalkTestSection
	{
		public Int32 Id;
		/// <summary>
		/// Starts at DateTime.MinValue until a caller assigns a real trigger time.
		/// </summary>
		public DateTime FirstTriggeredAt = DateTime.MinValue;
		public Byte InstanceCount;

		public CpWalkTestSection(Int32 iId, Byte iInstanceCount)
		{
			Id = iId;
				InstanceCount = iInstanceCount;
		}
	};

	public class ControlPanelConfig
	{
		public TCpLanguage Language { get; set; }
		public bool LaymansTerms { get; set; }
		public TCpModeReported Modes { get; set; }
		public TCpGlobalSettingsFlags GlobalSettingsFlags { get; set; }
		public Byte BacklightMaxLevel { get; set; }
		public Byte BacklightDimLevel { get; set; }
		public Byte VolumeLevel { get; set; }
		public TCpScreenSaver ScreenSaver { get; set; }
	}

	public class ControlPanelGlobalStatus : IComparable<ControlPanelGlobalStatus>
	{
		public DateTime CurrentTime { get; set; }
		public TCpAlarmSumStatus GlobalStatus { get; set; }
		public int NewAlarmCount { get; set; }
		public int AcknowledgedAlarmCount { get; set; }

		/// <summary>
		/// Compares GlobalStatus first, then NewAlarmCount, then AcknowledgedAlarmCount, stopping
		/// at the first difference. CurrentTime is never compared, so two snapshots that differ
		/// only in time compare as 0. For example, equal status with 2 new alarms against 5 gives a
		/// negative result. A null argument throws on the first property access.
		/// </summary>
		public int CompareTo(ControlPanelGlobalStatus pObject)
		{
			int iResult;

			iResult = GlobalStatus.CompareTo(pObject.GlobalStatus);
			if (iResult != 0) return iResult;

			iResult = NewAlarmCount.CompareTo(pObject.NewAlarmCount);
			if (iResult != 0) return iResult;

			iResult = AcknowledgedAlarmCount.CompareTo(pObject.AcknowledgedAlarmCount);
			if (iResult != 0) return iResult;

			return 0;
		}

		public override string ToString()
		{
			// The doubled braces print literal braces around the status flags.
			return string.Format("Global Status [ CurrentTime: {0} - GlobalStatus flags: {{ {1} }} - New Alarms: {2} - Acked Alarms: {3} ]", CurrentTime, GlobalStatus.ToString(), NewAlarmCount, AcknowledgedAlarmCount);
		}
	}

	public class ControlPanelSessionStatus : IComparable<ControlPanelSessionStatus>
	{
		public TCpAlarmSumStatus SessionStatus { get; set; }
		public ushort NewAlarmCount { get; set; }
		public ushort AcknowledgedAlarmCount { get; set; }
		public TCpAlarmZoneTimeoutType NextEventType { get; set; }
		public DateTime NextEventAt { get; set; }

		/// <summary>
		/// Orders by all five properties in declaration order, so a change in the next event type
		/// or time alone is enough to make the result non-zero.
		/// </summary>
		public int CompareTo(ControlPanelSessionStatus pObject)
		{
			int iResult;

			iResult = SessionStatus.CompareTo(pObject.SessionStatus);
			if (iResult != 0) return iResult;

			iResult = NewAlarmCount.CompareTo(pObject.NewAlarmCount);
			if (iResult != 0) return iResult;

			iResult = AcknowledgedAlarmCount.CompareTo(pObject.AcknowledgedAlarmCount);
			if (iResult != 0) return iResult;

			iResult = NextEventType.CompareTo(pObject.NextEventType);
			if (iResult != 0) return iResult;

			iResult = NextEventAt.CompareTo(pObject.NextEventAt);
			if (iResult != 0) return iResult;

			return 0;
		}

		public override string ToString()
		{
			// NextEventType and NextEventAt are left out of this text even though CompareTo uses
			// them.
			return string.Format("Session Status [ SessionStatus flags: {{ {0} }} - New Alarms: {1} - Acked Alarms: {2} ]", this.SessionStatus, this.NewAlarmCount, this.AcknowledgedAlarmCount);
		}
	}

	public class ControlPanelSectionState
	{
		public int Id { get; set; }
		public bool Alarm { get; set; }
		public bool Tamper { get; set; }
		public bool Fault { get; set; }
		public bool Forced { get; set; }

		public override string ToString()
		{
			return string.Format("Section {0}, alarm: {1}, tamper: {2}, fault: {3}, forces: {4}", Id, Alarm, Tamper, Fault, Forced);
		}
	}
}
