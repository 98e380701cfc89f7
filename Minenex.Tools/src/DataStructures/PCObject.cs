/*
 * Passes one value from a producer to waiting consumers: Done stores the value, sets m_bDone and
 * signals the Waiter, and Wait returns that value. A Wait that runs out of time returns the
 * default given to the constructor instead. Done may run only once, and a second call throws
 * InvalidOperationException.
 */
#region Using Directives

using System;
using Minenex.Tools;

#endregion

namespace Minenex.Tools.DataStructures
{
    public class PCObject<T>
    {
        #region Member Variables

        private Waiter m_pWaitHandle;
        private T m_pObject;
        private T m_pDefault;
        private bool m_bDone;

        #endregion

        #region Properties

        public bool IsWaiting {
            get {
                return m_pWaitHandle.IsWaiting;
            }
        }

        public bool IsDone {
            get {
                return m_bDone;
            }
        }

        #endregion

        #region Constructor

        public PCObject(T pDefault = default(T)) {
            m_pWaitHandle = new Waiter();
            m_pWaitHandle.HandleDoneBeforeWait = true;
            m_pObject = pDefault;
            m_pDefault = pDefault;
        }

        #endregion

        #region Public Members

        public T Wait(int iTimeoutMs = -1) {
            // Once Done has run, the value is returned without touching the wait handle.
            if (m_bDone)
                return m_pObject;
            else if (m_pWaitHandle.Wait(iTimeoutMs))
                return m_pObject;
            else
                return m_pDefault;
        }

        public void Done(T pObject) {
            // Verify not done
            if (m_bDone)
                throw new InvalidOperationException("PCObject.Done() already executed");

            // Set object
            m_pObject = pObject;

            // Mark as done (before the signal, so a Wait after the released one sees it)
            m_bDone = true;

            // Signal done
            m_pWaitHandle.Done();
        }

        #endregion
    }
}
