using Minenex.Tools.DataStructures;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Minenex.Tools.Threading
{
	/// <summary>
	/// Assigns ids to threads and keeps track of the registered ones.
	/// </summary>
	public static class ThreadRegister
	{
		#region Constants

		/// <summary>
		/// Special value which is never assigned to any thread
		/// </summary>
		public const long InvalidTid = -1;

		/// <summary>
		/// The first value of dynamically assigned thread ids. Those which are explicitly assigned
		/// at thread creation have to stay below this value.
		/// </summary>
		public const long LowestDynamicTid = int.MaxValue + 1L;

		#endregion // Constants

		/// <summary>
		/// Get all threads which have been explicitly registered with a tid.
		/// 
		/// CAUTION: This depends on the registering thread actually unregistering it.
		/// </summary>
		public static Thread[] GetRegisteredThreads()
		{
			// Snapshot of the keys is taken under the lock so callers can iterate it while other
			// threads register or unregister.
			Thread[] pRegisteredThreads;
			lock (m_pRegisteredThreads)
			{
				pRegisteredThreads = m_pRegisteredThreads.Keys.ToArray();
			}
			return pRegisteredThreads;
		}

		#region Register methods

		/// <summary>
		/// Register the calling thread with a dynamically assigned tid.
		/// </summary>
		/// <param name="sName">Human readable name which is retrievable by calling ThreadToString() of this class.</param>
		/// <returns>The tid assigned to the calling thread.</returns>
		public static long Register(string sName)
		{
			Thread pThread = Thread.CurrentThread;
			return Register(pThread, sName);
		}

		/// <summary>
		/// Register a thread on a dynamically assigned tid.
		/// </summary>
		/// <param name="sName">Human readable name which is retrievable by calling ThreadToString() of this class.</param>
		/// <returns>The tid assigned to the given thread.</returns>
		/// <exception cref="InvalidThreadException">If the thread has already been registered.</exception>
		public static long Register(Thread pThread, string sName)
		{
			if (string.IsNullOrEmpty(pThread.Name))
				pThread.Name = sName;

			long iTid;
			// The check and the mapping share one lock, so two concurrent registrations of the
			// same thread cannot both pass the check.
			lock (m_pRegisteredThreads)
			{
				/* The thread must not already be registered */
				long iExistingThreadId;
				if (m_pRegisteredThreads.TryGetByKey(pThread, out iExistingThreadId))
					throw new InvalidThreadException(pThread, iExistingThreadId, "Thread has already been registered");

				// Starts from the last handed out value and probes upward until a tid not in use is
				// found; freed dynamic tids below the counter are never reused.
				iTid = m_iCurrentTid;
				lock (m_pUsedTids)
				{
					while (!m_pUsedTids.Add(iTid))
					{
						// Checked before incrementing so the counter cannot wrap to a negative value.
						if (iTid == long.MaxValue)
							throw new System.OverflowException("Dynamic thread ID overflow: unable to generate another dynamic tid");
						iTid = ++m_iCurrentTid;
					}
				}

				// The tid is reserved in the used set before the thread is mapped, so a concurrent
				// caller cannot be given the same value in between.
				m_pRegisteredThreads[pThread] = iTid;
			}

			/* If thread hasn't been set to background thread by code, it will anyway */
			pThread.IsBackground = true;

			// Listeners are notified only after both collections are updated, so a lookup from the
			// callback finds the new tid.
			ThreadInvoke.ThreadRegistered(iTid);
			Tools.DebugLog.Info("Thread registered: {0}", ThreadToString(pThread));
			return iTid;
		}

		/// <summary>
		/// Register the calling thread on the given, fixed, tid.
		/// </summary>
		/// <param name="iTid">Must not be ThreadRegister.InvalidTid.</param>
		/// <param name="sName">Human readable name which is retrievable by calling ThreadToString() of this class.</param>
		public static long Register(long iTid, string sName)
		{
			Thread pThread = Thread.CurrentThread;
			return Register(pThread, iTid, sName);
		}

		/// <summary>
		/// Register a thread on the given, fixed, tid.
		/// </summary>
		/// <param name="iTid">Must not be ThreadRegister.InvalidTid.</param>
		/// <param name="sName">Human readable name which is retrievable by calling ThreadToString() of this class.</param>
		public static long Register(Thread pThread, long iTid, string sName)
		{
			if (string.IsNullOrEmpty(pThread.Name))
				pThread.Name = sName;

			// The check and the mapping share one lock, as in the dynamic registration.
			lock (m_pRegisteredThreads)
			{
				/* The thread must not already be registered */
				if (m_pRegisteredThreads.ContainsKey(pThread))
					throw new InvalidThreadException(pThread, InvalidTid, "Thread has already been registered");

				/* If the tid shall be registered statically, it must be within the range allowed for static values */
				if (iTid < 0L)
					throw new InvalidThreadIdException(pThread, iTid, "Negative tid of thread is not allowed during registration");
				// Static tids must stay in 0..int.MaxValue; values from LowestDynamicTid upward belong
				// to the dynamic allocator.
				if (iTid >= LowestDynamicTid)
					throw new InvalidThreadIdException(pThread, iTid, "Requested tid of thread is not allowed because it is in the range of the dynamic ones");

				/* Register on given tid */
				lock (m_pUsedTids)
				{
					// A duplicate static tid is rejected here; the thread mapping stays untouched in
					// that case.
					if (!m_pUsedTids.Add(iTid))
						throw new InvalidThreadIdException(pThread, iTid, "Attempt to register tid which has already been registered");
				}

				m_pRegisteredThreads[pThread] = iTid;
			}

			ThreadInvoke.ThreadRegistered(iTid);
			Tools.DebugLog.Info("Thread registered: {0}", ThreadToString(pThread));

			return iTid;
		}

		#endregion // Register methods

		#region Unregister methods

		/// <summary>
		/// Unregister current thread.
		/// </summary>
		/// <exception cref="InvalidThreadException">If the thread has not previously been registered.</exception>
		public static long Unregister()
		{
			Thread pThread = Thread.CurrentThread;
			return Unregister(pThread);
		}

		/// <summary>
		/// Unregister the given thread.
		/// </summary>
		/// <exception cref="InvalidThreadException">If the thread has not previously been registered.</exception>
		public static long Unregister(Thread pThread)
		{
			// Logged before removal so the message still shows the tid; it also appears when the
			// thread turns out to be unregistered.
			Tools.DebugLog.Info("Thread unregistered: {0}", ThreadToString(pThread));

			long iThreadId;
			lock (m_pRegisteredThreads)
			{
				if (!m_pRegisteredThreads.TryGetByKey(pThread, out iThreadId))
					throw new InvalidThreadException(pThread, InvalidTid, "Thread has not been registered and can therefore not be unregistered");
				// Thread mapping is removed before the tid is released, so a released tid never
				// points at a thread still in the map.
				m_pRegisteredThreads.RemoveByKey(pThread);
			}

			/* Release the tid */
			lock (m_pUsedTids)
			{
				m_pUsedTids.Remove(iThreadId);
			}

			ThreadInvoke.ThreadUnregistered(iThreadId);
			return iThreadId;
		}

		/// <summary>
		/// Unregister current thread.
		/// </summary>
		/// <exception cref="InvalidThreadException">If the thread has not previously been registered
		/// or has been registered with another tid than the given one.</exception>
		public static long Unregister(long iTid)
		{
			Thread pThread = Thread.CurrentThread;
			return Unregister(pThread, iTid);
		}

		/// <summary>
		/// Unregister the given thread, which must have been registered with the given tid.
		/// </summary>
		/// <exception cref="InvalidThreadException">If the thread has not previously been registered
		/// or has been registered with another tid than the given one.</exception>
		public static long Unregister(Thread pThread, long iTid)
		{
			Tools.DebugLog.Info("Thread unregistered: {0}", ThreadToString(pThread));

			/* Check that tid is valid */
			if (iTid < 0L)
				throw new InvalidThreadIdException(pThread, iTid, "Negative tid is not allowed when unregister thread");

			lock (m_pRegisteredThreads)
			{
				long iRegisteredTid;
				// The given tid must match the registered one; on mismatch nothing is removed.
				if (!m_pRegisteredThreads.TryGetByKey(pThread, out iRegisteredTid))
					throw new InvalidThreadException(pThread, iTid, "Thread has not been registered and can therefore not be unregistered");
				else if (iRegisteredTid != iTid)
					throw new InvalidThreadException(pThread, iTid, "Thread has been registered with another tid than the given one, and can therefore not be unregistered");

				m_pRegisteredThreads.RemoveByKey(pThread);
			}

			/* Release the tid */
			lock (m_pUsedTids)
			{
				m_pUsedTids.Remove(iTid);
			}

			ThreadInvoke.ThreadUnregistered(iTid);
			return iTid;
		}

		#endregion // Unregister methods

		#region Get methods

		/// <summary>
		/// Get thread id of current thread.
		/// </summary>
		public static long GetThreadId()
		{
			Thread pThread = Thread.CurrentThread;
			return GetThreadId(pThread);
		}

		/// <summary>
		/// Get thread id of given thread.
		/// </summary>
		/// <returns>The registered tid of the thread or ThreadRegister.InvalidTid if the thread has not been registered.</returns>
		public static long GetThreadId(Thread pThread)
		{
			// A null thread yields InvalidTid instead of an exception.
			if (pThread == null)
				return InvalidTid;

			long iValue;
			if (m_pRegisteredThreads.TryGetByKey(pThread, out iValue))
				return iValue;
			else
				return InvalidTid;
		}

		#endregion // Get methods

		/// <summary>
		/// Throws InvalidThreadIdException if the calling thread is not registered on exactly the
		/// expected tid.
		/// </summary>
		public static void AssertThreadId(long iExpectedTid)
		{
			Thread pThread = Thread.CurrentThread;
			AssertThreadId(pThread, iExpectedTid);
		}

		public static void AssertThreadId(Thread pThread, long iExpectedTid)
		{
			// InvalidTid cannot be asserted, since unregistered threads report it and would pass.
			if (iExpectedTid == InvalidTid)
				throw new InvalidThreadIdException(pThread, iExpectedTid, string.Format("Attempt to assert on invalid thread ID: {0}", ThreadIdToString(iExpectedTid)));

			long iTid = GetThreadId(pThread);
			if (iTid != iExpectedTid)
				throw new InvalidThreadIdException(pThread, InvalidTid, string.Format("Expected thread ID: {0}, actual thread ID: {1}", ThreadIdToString(iExpectedTid), ThreadIdToString(iTid)));
		}

		#region ToString

		/// <summary>
		/// Get human readable string for current thread
		/// </summary>
		public static string ThreadToString()
		{
			Thread pThread = Thread.CurrentThread;
			return ThreadToString(pThread);
		}

		/// <summary>
		/// Get human readable string for the thread with the given id
		/// </summary>
		public static string ThreadToString(long iThreadId)
		{
			Thread pThread;
			if (!m_pRegisteredThreads.TryGetByValue(iThreadId, out pThread))
				return string.Format("Thread {{ ID: {0}, Thread: <unregistered> }}", ThreadIdToString(iThreadId));
			else
				return ThreadToString(pThread);
		}

		/// <summary>
		/// Get human readable string for the given thread
		/// </summary>
		public static string ThreadToString(Thread pThread)
		{
			// Thread names can be null; only a null name is replaced here, an empty one is kept.
			string sName = pThread.Name ?? "<unamed>";
			long iTid = GetThreadId(pThread);

			return string.Format("Thread {{ ID: {0}, Name: \"{1}\" }}", ThreadIdToString(iTid), sName);
		}

		/// <summary>
		/// Formats as hex, for example 5 becomes "0x5 (static)" and int.MaxValue + 1 becomes
		/// "0x80000000"; InvalidTid becomes "&lt;unset&gt;".
		/// </summary>
		public static string ThreadIdToString(long iThreadId)
		{
			string sTidToString = string.Format("0x{0:X}", iThreadId);

			if (iThreadId == InvalidTid)
				sTidToString = "<unset>";
			else if (iThreadId < LowestDynamicTid)
				sTidToString = string.Format("{0} (static)", sTidToString);

			return sTidToString;
		}

		#endregion // ToString

		#region Fields

		/// <summary>
		/// Next value a dynamically assigned tid should bear.
		/// Tids are not nessecarily allocated in sequential order.
		/// </summary>
		private static long m_iCurrentTid = LowestDynamicTid;

		/// <summary>
		/// We need fast lookup for checking whether a tid has already been registered or not
		/// </summary>
		private static HashSet<long> m_pUsedTids = new HashSet<long>();

		/// <summary>
		/// Bidirectional mapping between thread references and their assigned tids.
		/// </summary>
		private static BiMap<Thread, long> m_pRegisteredThreads = new BiMap<Thread, long>();

		#endregion // Fields
	} // end class ThreadRegister
}
