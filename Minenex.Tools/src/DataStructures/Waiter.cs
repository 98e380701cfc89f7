/*
 * Lets one thread block until another calls Done, with an optional timeout. Wait marks a wait as
 * in progress under a lock and then blocks on an auto-reset event outside it. Done, under the same
 * lock, clears that mark and sets the event. When no wait is in progress, Done either fails or,
 * with HandleDoneBeforeWait, stores a pending flag that the next Wait takes and returns true at
 * once. Only one Wait may be in progress at a time.
 */
using System;
using System.Threading;

namespace Minenex.Tools.DataStructures
{
    public class Waiter : IDisposable
    {
        #region Private

        bool m_bIsDisposed;
        bool m_bHandleDoneBeforeWait;
        /// <summary>
        /// Set by Done when no wait is in progress and HandleDoneBeforeWait is on; the next Wait
        /// clears it and returns true without blocking.
        /// </summary>
        bool m_bPendingDone;
        bool m_bInProgress;
        EventWaitHandle m_pWaitForSignal = new AutoResetEvent(false);
        object m_pLocker = new object();

        #endregion
        #region Public

        public Waiter()
        {
            m_bInProgress = false;
        }

        public void Dispose()
        {
            if (m_bIsDisposed) return;
            m_bIsDisposed = true;
            m_pWaitForSignal.Set();
            m_pWaitForSignal.Close();
            m_pWaitForSignal = null;
        }

        public bool HandleDoneBeforeWait
        {
            get
            {
                return m_bHandleDoneBeforeWait;
            }
            set
            {
                m_bHandleDoneBeforeWait = value;
            }
        }

        public bool IsWaiting
        {
            get
            {
                return m_bInProgress;
            }
        }

        public bool Wait(int iTimeoutMs = Timeout.Infinite)
        {
            // A zero timeout never blocks: it only takes a pending Done, if there is one.
            if (iTimeoutMs == 0)
            {
                if (m_bPendingDone)
                {
                    m_bPendingDone = false;
                    return true;
                }
                else return false;
            }
            lock (m_pLocker)
            {
                // A second concurrent Wait throws instead of sharing the event.
                if (m_bInProgress) throw new InvalidOperationException("Only one waiter is allowed simultaneuosly");
                if (m_bPendingDone)
                {
                    m_bPendingDone = false;
                    return true;
                }
                m_bInProgress = true;
            }
            // Blocking happens outside the lock so that Done can take the lock and signal.
            var bSuccess = m_pWaitForSignal.WaitOne(iTimeoutMs, true);
            // Dispose sets the event to wake a blocked waiter, which then throws here.
            if (m_bIsDisposed) throw new ObjectDisposedException("Waiter was disposed");
            lock (m_pLocker)
            {
                // A Done that came after the timeout has already cleared the flag and set the
                // event, so that signal is taken here and not left for the next Wait.
                if (!bSuccess && !m_bInProgress) bSuccess = m_pWaitForSignal.WaitOne(0);
                m_bInProgress = false;
            }
            return bSuccess;
        }

        public bool Done()
        {
            lock (m_pLocker)
            {
                if (!m_bInProgress)
                {
                    // Without HandleDoneBeforeWait, a Done with no wait in progress has no effect
                    // and returns false.
                    if (m_bHandleDoneBeforeWait)
                    {
                        m_bPendingDone = true;
                        return true;
                    }
                    return false;
                }
                m_bInProgress = false;
                m_pWaitForSignal.Set();
            }
            return true;
        }

        public void Reset()
        {
            lock (m_pLocker)
            {
                // Drops a stored early Done; the event itself is left as it is.
                m_bPendingDone = false;
            }
        }

        #endregion
    }
}
