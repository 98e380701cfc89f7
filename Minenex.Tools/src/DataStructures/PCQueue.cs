#region Using Directives

using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

using Minenex.Tools;
using Minenex.Tools.Extensions;

#endregion

namespace Minenex.Tools.DataStructures
{
    /// <summary>
    /// Queue whose items are delivered in batches through OnEnqueuedData on a background worker
    /// thread; the parameterless constructor starts no worker, and the queue is then drained by the
    /// caller through Dequeue or DequeueAll.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        #region Events
        
        /// <summary>
        /// Starts with an empty delegate so the worker can raise it with no null check.
        /// </summary>
        public event Action<T[]> OnEnqueuedData = delegate(T[] a) {};
        
        #endregion

        #region Member Variables

        private Queue<T> m_pQueue = new Queue<T>();
        private int m_iStartupDelayMs;
        private int m_iBatchIntervalMs;
        private int m_iMaxBatchCount;
        private Waiter m_pWaitHandle;
        private Waiter m_pStartupSleeper;
        private Waiter m_pBatchSleeper;
        private Thread m_pWorkerThread = null;
        private volatile bool m_bThreadIsRunning = false;
        private volatile bool m_bDisposed = false;

        #endregion

        #region Constructor

        public PCQueue() {
            m_iBatchIntervalMs = 0;
            m_iMaxBatchCount = 0;
            m_pWaitHandle = new Waiter();
            // Done before Wait must still count, or a signal sent before the worker reaches its
            // Wait would be lost.
            m_pWaitHandle.HandleDoneBeforeWait = true;
            m_pStartupSleeper = new Waiter();
            m_pStartupSleeper.HandleDoneBeforeWait = true;
            m_pBatchSleeper = new Waiter();
            m_pBatchSleeper.HandleDoneBeforeWait = true;
        }

        public PCQueue(ThreadPriority eThreadPriority) : this() {
            // Create the internal thread
            m_pWorkerThread = new Thread(WorkerThread);
            m_pWorkerThread.Name = "PCQueue<T> worker thread";
            m_pWorkerThread.Priority = eThreadPriority;
            m_pWorkerThread.IsBackground = true; // Mark the thread as a background thread
            m_pWorkerThread.Start();

            // Wait for the worker to go into its wait loop
            while (!m_pWaitHandle.IsWaiting)
                Thread.Sleep(0);
        }

        #endregion

        #region Destructor

        public void Dispose() {
            // Already disposed?
            if (m_bDisposed)
                return;
            
            // Mark as disposed
            m_bDisposed = true;

            // Try to stop worker thread
            try {
                // StopInternalThread interrupts the worker and throws TimeoutException if it has not
                // ended within a second; the catch then joins until it has ended.
                StopInternalThread(1000); // Wait one second
            } catch (Exception) {
                // Wait for termination
                m_pWorkerThread.Join();
                m_pWorkerThread = null;
            }

            // Clear queue
            lock (m_pQueue) {
                m_pQueue.Clear();
            }

            // Free sleep handles
            m_pStartupSleeper.Dispose();
            m_pBatchSleeper.Dispose();
            m_pWaitHandle.Dispose();
        }

        #endregion

        #region Helpers

        private void RequireRunning() {
            if (m_bDisposed)
                throw new ObjectDisposedException("PCQueue<T>");

            // Only checked when a worker thread exists; a queue built without one is never
            // reported as terminated.
            if (m_pWorkerThread != null && !m_bThreadIsRunning)
                throw new InvalidProgramException("Worker thread has been terminated");
        }

        #endregion

        #region Worker
        #region Public Worker Members

        public void StopInternalThread(int iTimeoutMs = 1000) {
            // Signal worker to stop
            m_bThreadIsRunning = false;

            // Report remaining data
            ReportPendingData();

            // Thread may have been dettached
            if (m_pWorkerThread == null)
                return;

            // Verify join
            if (!m_pWorkerThread.Join(iTimeoutMs)) {
                // Interrupt timed out worker (Thread.Abort is not supported on .NET Core)
                m_pWorkerThread.Interrupt();

                // Report timeout
                throw new TimeoutException("Failed to terminate worker thread");
            }

            m_pWorkerThread = null;
        }

        public void ReportPendingData() {
            // Awake worker thread
            m_pStartupSleeper.Done();
            m_pBatchSleeper.Done();
            m_pWaitHandle.Done();
        }

        public Thread InternalThread {
            get {
                return m_pWorkerThread;
            }
        }

        public int StartupDelayMs {
            get {
                return m_iStartupDelayMs;
            }
            set {
                m_iStartupDelayMs = value;
            }
        }

        public int BatchIntervalMs {
            get {
                return m_iBatchIntervalMs;
            }
            set {
                m_iBatchIntervalMs = value;
            }
        }

        public int MaxBatchCount {
            get {
                return m_iMaxBatchCount;
            }
            set {
                m_iMaxBatchCount = value;
            }
        }

        #endregion
        #region Internal Worker Members

        /// <summary>
        /// Main worker used when dispatching data
        /// </summary>
        private void WorkerThread() {
            // Mark thread as running
            m_bThreadIsRunning = true;

            // Safe thread run
            try {
                // A ThreadAbortException is rethrown at the end of its catch unless ResetAbort is
                // called, which lets the finally and the queue clearing below run.
                try {
                    // Invoke safe worker
                    WorkerThreadSafe();
                } catch (System.Threading.ThreadAbortException) {
                    // Reset internal thread abort. Some internal code apparently does not have an undo for this,
                    // so we have to do it for them.
                    System.Threading.Thread.ResetAbort();
                } catch (Exception pException) {
                    // Report error
                    DebugLog.Error(FMT, "Worker thread unhandled exception: {0}", pException.Message);
                }
            } finally {
                // RequireRunning checks this flag, so once it is cleared every further queue call
                // throws.
                m_bThreadIsRunning = false;
            }

            // Clear queue
            try {
                lock (m_pQueue) {
                        m_pQueue.Clear();
                }
            } catch {
            }
        }

        private void WorkerThreadSafe() {
            // Wait for events
            while (m_bThreadIsRunning) {
                // Wait until more data is ready
                try {
                    m_pWaitHandle.Wait();
                } catch(ObjectDisposedException) {
                    // Wait handle has been destroyed, complete processing thread to let remaining worker threads finish
                    // some operations on the queue instance
                    m_bThreadIsRunning = false;
                    // continue re-tests the loop condition, which is now false, so the worker
                    // ends.
                    continue;
                } catch (ThreadAbortException) {
                    // Propagate abort
                    throw;
                } catch (Exception pException) {
                    // Report error
                    DebugLog.Error(FMT, "Unhandled exception: {0}", pException.Message);

                    // Complete processing thread to prevent runaway error stream
                    m_bThreadIsRunning = false;
                    continue;
                }
                
                // Leading sleep
                if (m_iStartupDelayMs > 0) {
                    try {
                        try {
                            m_pStartupSleeper.Wait(m_iStartupDelayMs);
                        }
                        catch(ObjectDisposedException) {
                            // Wait handle has been destroyed, complete processing thread to let remaining worker threads
                            // finish some operations on the queue instance
                            m_bThreadIsRunning = false;
                            continue;
                        }
                    }
                    finally {
                        // The startup delay applies once only: it is set to zero even when the
                        // sleep was cut short or failed.
                        m_iStartupDelayMs = 0;
                    }
                }

                // Batch sleep
                if (m_iBatchIntervalMs > 0) {
                    // When MaxBatchCount items are already queued the batch sleep is skipped and
                    // they are delivered right away.
                    bool bEnoughReceived = false;

                    // Check if we already got enough data
                    if (m_iMaxBatchCount > 0) {
                        lock(m_pQueue) {
                            // Reached count limit?
                            bEnoughReceived = (m_pQueue.Count >= m_iMaxBatchCount);
                        }
                    }

                    // Batch limit not reached yet?
                    if (!bEnoughReceived) {
                        try {
                            m_pBatchSleeper.Wait(m_iBatchIntervalMs);
                        }
                        catch(ObjectDisposedException) {
                            // Wait handle has been destroyed, complete processing thread to let remaining worker threads finish
                            // some operations on the queue instance
                            m_bThreadIsRunning = false;
                            continue;
                        }
                    }
                }

                // Dequeue range
                T[] pData = null;

                // The Reset is inside the same lock as the drain, so an Enqueue that signals after
                // it is not lost.
                lock (m_pQueue) {
                    // Generate range
                    pData = m_pQueue.DequeueAll().ToArray();
                    
                    // Clear interrupt until there is new work to be done
                    m_pWaitHandle.Reset();
                }

                if (pData != null && pData.Length > 0) {
                    // Exceptions from handlers are swallowed so that one failing handler does not
                    // stop the worker; an abort is still passed on.
                    try {
                        // Dispatch event
                        OnEnqueuedData(pData);
                    } catch (ThreadAbortException) {
                        // Propagate abort
                        throw;
                    } catch (Exception) {
                        // Ignore
                    }
                }
            }
        }
        
        #endregion
        #endregion
        #region Public Queue Members

        public void Clear() {
            RequireRunning();

            lock (m_pQueue) {
                m_pQueue.Clear();
                m_pWaitHandle.Reset();
            }
        }

        public int Count {
            get {
                RequireRunning();

                lock (m_pQueue) {
                    return m_pQueue.Count;
                }
            }
        }

        public T Peek() {
            RequireRunning();
            lock (m_pQueue) {
                return m_pQueue.Peek();
            }
        }

        /// <summary>
        /// The signal is sent inside the lock and before the item is added; a reader cannot take
        /// the lock until the item is in the queue.
        /// </summary>
        public void Enqueue(T pItem, bool bPreventNotification = false) {
            RequireRunning();

            lock(m_pQueue) {
                // Signal worker, if desired. Done may also be executed from outside the queue, to wake it up.
                if (!bPreventNotification)
                    m_pWaitHandle.Done();

                m_pQueue.Enqueue(pItem);
            }
        }

        public void Enqueue(IEnumerable<T> pData, bool bPreventNotification = false) {
            RequireRunning();
            // Returns without signalling when the sequence is empty or null.
            if (pData == null || pData.IsEmpty())
                return;

            lock(m_pQueue) {
                // Signal worker, if desired. Done may also be executed from outside the queue, to wake it up.
                if (!bPreventNotification)
                	m_pWaitHandle.Done();

                m_pQueue.EnqueueRange(pData);
            }
        }

        public T Dequeue(int iTimeoutMs = -1) {
            RequireRunning();

            // Check if there already is data waiting in the queue
            lock(m_pQueue) {
                // Fast path: an item already waiting is returned without blocking.
                if (m_pQueue.Count > 0) {
                    // Dequeue value
                    T pValue = m_pQueue.Dequeue();

                    // Clear interrupt until there is new work to be done
                    if (m_pQueue.Count == 0)
                        m_pWaitHandle.Reset();

                    return pValue;
                } else
                    // Clear interrupt until there is new work to be done
                    m_pWaitHandle.Reset();
            }

            // Wait until more data is ready, again for the time left if a signal finds nothing
            long iStart = Timing.Start();
            while (m_pWaitHandle.Wait(iTimeoutMs < 0 ? iTimeoutMs : (int)Math.Max(0, iTimeoutMs - Timing.ElapsedMilliseconds(iStart)))) {
                // The signal can come from ReportPendingData with nothing queued, or another
                // reader may have taken the item, so the queue is checked again.
                lock(m_pQueue) {
                    if (m_pQueue.Count > 0) {
                        // Dequeue value
                        T pValue = m_pQueue.Dequeue();

                        // Clear interrupt until there is new work to be done
                        if (m_pQueue.Count == 0)
                            m_pWaitHandle.Reset();

                        return pValue;
                    }
                }
            }

            // Failed to wait, wait timed out
            throw new TimeoutException(string.Format("PCQueue.Dequeue() timeout after {0}ms", iTimeoutMs));
        }

        /// <summary>
        /// With data waiting, sleeps BatchIntervalMs first so more items can gather; with none and
        /// a timeout of 0 it returns an empty array, otherwise it waits and throws TimeoutException
        /// if nothing comes.
        /// </summary>
        public IEnumerable<T> DequeueAll(int iTimeoutMs = -1) {
            RequireRunning();

            // Check if there already is data waiting in the queue
            bool bHadData = false;

            lock(m_pQueue) {
                // Had data waiting?
                bHadData = m_pQueue.Count > 0;

                // Clear interrupt until there is new work to be done
                if (!bHadData)
                    m_pWaitHandle.Reset();
            }

            if (bHadData) {
                // Wait until more data is ready
                if (m_iBatchIntervalMs > 0)
                    Thread.Sleep(m_iBatchIntervalMs);

                lock (m_pQueue) {
                    // Dequeue all items
                    IEnumerable<T> pValues = m_pQueue.DequeueAll();

    	            // Clear interrupt until there is new work to be done
    	            m_pWaitHandle.Reset();

                    return pValues;
                }
            } else if (iTimeoutMs == 0)
                // No wait was requested, return empty set
                return new T[0];

            // Wait until more data is ready
            if (!m_pWaitHandle.Wait(iTimeoutMs))
                throw new TimeoutException(string.Format("PCQueue.DequeueAll() timeout after {0}ms", iTimeoutMs));
            
            // Extra wait period to encourage batching
            if (m_iBatchIntervalMs > 0)
                Thread.Sleep(m_iBatchIntervalMs);

            lock(m_pQueue) {
                // Dequeue all items
                IEnumerable<T> pValues = m_pQueue.DequeueAll();

    	        // Clear interrupt until there is new work to be done
    	        m_pWaitHandle.Reset();

                return pValues;
            }
        }

        #endregion
        #region Private Members
        
        private string FMT(string sMessage) {
            return string.Format("PCQueue: {0}", sMessage);
        }
        
        #endregion
    }
}
