/*
 * Plain data holders for alarm zones, alarm instances, alarm details and user login clearance.
 * Only CpAlarmZoneInfo defines an ordering, so zone snapshots can be compared field by field.
 */
using System;
using System.Collections.Generic;

namespace Minenex.Miscellaneous.DssProtocol
{
	public class CpAlarmZoneInfo : IComparable<CpAlarmZoneInfo>
	{
		public TCpAlarmZoneState State;
		public TCpAlarmZoneStatusFlag StatusFlags;
		public DateTime TimeoutTimestamp;
		public TCpAlarmZoneTimeoutType TimeoutType;

		/// <summary>
		/// Compares State, then StatusFlags, then TimeoutTimestamp, then TimeoutType, and returns
		/// the first non-zero result. Every field takes part, so a result of 0 means all four are
		/// equal. A null argument throws on the first field access.
		/// </summary>
		public int CompareTo(CpAlarmZoneInfo other)
		{
			int iCompared;

			iCompared = State.CompareTo(other.State);
			if (iCompared != 0) return iCompared;

			iCompared = StatusFlags.CompareTo(other.StatusFlags);
			if (iCompared != 0) return iCompared;

			iCompared = TimeoutTimestamp.CompareTo(other.TimeoutTimestamp);
			if (iCompared != 0) return iCompared;

			iCompared = TimeoutType.CompareTo(other.TimeoutType);
			if (iCompared != 0) return iCompared;

			return 0;
		}

	}

	public class CpAlarmInstance
	{
		public Int32 Id;
		public byte Priority;
		public TCpAlarmInstanceStatus Status;
		public TCpAlarmInstanceType AlarmType;
		public String Date;
		public Int32 Count;
	};

	public class CpUserClearance
	{
		public int Id;
		public bool AllowLogin;

		public override string ToString()
		{
			return string.Format("Id: {0}, cleared: {1}", this.Id, this.AllowLogin);
		}
	}

	public class CpAlarmDetails
	{
		public CpAlarmInstance AlarmInstance;
		public TCpAlarmActions Actions;
		public String Event;
		public IEnumerable<int> AlarmZones;
		public String Message;
	};
}
