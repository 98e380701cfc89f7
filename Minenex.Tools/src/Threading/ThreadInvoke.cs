using System;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using System.Threading;
using System.Diagnostics;

namespace Minenex.Tools.Threading
{
/// <summary>
/// Thread invocation and local waiting management.
/// This procedures should be the only functions that access threads directly
/// </summary>
public static class ThreadInvoke
{
    /// <summary>
    /// Used when Invoke is given a non-positive timeout, so -1 means 10 seconds, not an infinite
    /// wait.
    /// </summary>
    private static int METHOD_RESULT_MAX_WAIT_TIMEOUT_MS = 10000;

    private static Dictionary<long, Queue<QueuedMethod>> m_pQueuedMethods = new Dictionary<long, Queue<QueuedMethod>>();
    private static Dictionary<long, Waiter> m_pMethodWaiters = new Dictionary<long, Waiter>();



    /// <summary>
    /// Initializes given ThreadID as a queued thread
    /// </summary>
    /// <param name="iThreadId">Thread ID to initialize</param>
    internal static void ThreadRegistered(long iThreadId)
    {
        lock (m_pQueuedMethods)
        {
            if (!m_pQueuedMethods.ContainsKey(iThreadId))
                m_pQueuedMethods[iThreadId] = new Queue<QueuedMethod>();
        }
    }

    /// <summary>
    /// Uninitializes given ThreadID of a queued thread and clears the queue
    /// </summary>
    /// <param name="iThreadId">Thread ID to uninitialize</param>
    internal static void ThreadUnregistered(long iThreadId)
    {
        lock (m_pQueuedMethods)
        {
            Queue<QueuedMethod> pQueue;
            if (m_pQueuedMethods.TryGetValue(iThreadId, out pQueue))
            {
                if (pQueue.Count > 0)
                {
                    // Methods still queued at unregistration are aborted and their waiters
                    // released so Invoke callers throw instead of waiting for the timeout.
                    DebugLog.Error("Thread ID {0} unregistered with {1} queued methods", iThreadId, pQueue.Count);

                    while(pQueue.Count > 0)
                    {
                        var pMethod = pQueue.Dequeue();
                        // The same per-method lock as Invoke and InvokeQueuedMethods, so the state
                        // change and the notification are seen together.
                        lock (pMethod)
                        {
                            pMethod.State = TQueuedMethodState.Aborted;
                            pMethod.Notifier.Done();
                        }
                    }
                }
            }

            m_pQueuedMethods.Remove(iThreadId);
        }

        lock (m_pMethodWaiters)
        {
            Waiter pWaiter;
            if (m_pMethodWaiters.TryGetValue(iThreadId, out pWaiter))
            {
                // Wakes a thread blocked in WaitForSynchronization before its waiter entry is
                // removed.
                pWaiter.Done();
                m_pMethodWaiters.Remove(iThreadId);
            }
        }
    }

    /// <summary>
    /// Invokes given delegate in given thread without waiting for it to complete
    /// </summary>
    /// <param name="iThreadId">Thread ID to be invoked method in</param>
    /// <param name="pDelegate">Method to invoke in given thread ID</param>
    /// <param name="pArguments">Arguments for the method to invoke</param>
    public static void AsyncInvoke(long iThreadId, Delegate pDelegate, params object[] pArguments)
    {
        if(iThreadId == ThreadRegister.InvalidTid)
            throw new Exception("Invalid target thread ID");

        long iCurrentThreadId = ThreadRegister.GetThreadId();
        if (iThreadId == iCurrentThreadId)
        {
            try {
                // A call targeting the current thread runs inline; queuing it would deadlock
                // because the thread would have to wait on itself.
                pDelegate.DynamicInvoke(pArguments);
            }
            catch (Exception) {
                throw;
            }
        }
        else EnqueueMethod(iThreadId, true, pDelegate, pArguments);
    }

    /// <summary>
    /// Invokes given delegate in given thread and waits for it to complete
    /// </summary>
    /// <typeparam name="T">Return type of the delegate to be invoked and returned by the function</typeparam>
    /// <param name="iThreadId">Thread ID to be invoked method in</param>
    /// <param name="pDelegate">Method to invoke in given thread ID</param>
    /// <param name="pArguments">Arguments for the method to invoke</param>
    /// <returns>Return from the delegate</returns>
    public static T Invoke<T>(long iThreadId, Delegate pDelegate, params object[] pArguments)
    {
        return Invoke<T>(iThreadId, -1, pDelegate, pArguments);
    }
    
    /// <summary>
    /// Invokes given delegate in given thread and waits for it to complete
    /// </summary>
    /// <typeparam name="T">Return type of the delegate to be invoked and returned by the function</typeparam>
    /// <param name="iThreadId">Thread ID to be invoked method in</param>
    /// <param name="iTimeoutMs">Maximum number of milliseconds to wait for a return value from the method</param>
    /// <param name="pDelegate">Method to invoke in given thread ID</param>
    /// <param name="pArguments">Arguments for the method to invoke</param>
    /// <returns>Return from the delegate</returns>
    public static T Invoke<T>(long iThreadId, int iTimeoutMs, Delegate pDelegate, params object[] pArguments)
    {
        if(iThreadId == ThreadRegister.InvalidTid)
            throw new Exception("Invalid target thread ID");

        long iCurrentThreadId = ThreadRegister.GetThreadId();
        if (iThreadId == iCurrentThreadId)
        {
            object pResult;
            try {
                pResult = pDelegate.DynamicInvoke(pArguments);
            } catch (Exception) {
                throw;
            }
            // The cast throws InvalidCastException if the delegate returns a different type, or
            // NullReferenceException for a null result when T is a value type.
            return (T)pResult;
        }

        var pQueuedMethod = EnqueueMethod(iThreadId, false, pDelegate, pArguments);

        int iWaitTimeout = (iTimeoutMs > 0) ? iTimeoutMs : METHOD_RESULT_MAX_WAIT_TIMEOUT_MS;
        // Notifier uses HandleDoneBeforeWait, so a method finished before this wait starts still
        // releases it.
        bool bTimeout = !pQueuedMethod.Notifier.Wait(iWaitTimeout);

        lock (pQueuedMethod)
        {
            if (bTimeout)
            {
                // A method that finished between the wait expiring and taking the lock is not
                // overwritten, so its result is still returned.
                if (pQueuedMethod.State != TQueuedMethodState.Invoked)
                    pQueuedMethod.State = TQueuedMethodState.Timeout;
            }

            switch (pQueuedMethod.State)
            {
                case TQueuedMethodState.Timeout:
                    // With a debugger attached a timeout only breaks out and returns the default
                    // Result, so breakpoints in the target thread do not raise false deadlocks.
                    if (!Debugger.IsAttached)
                        throw new InvalidProgramException(String.Format("Deadlock detected! Method not executed after {0}ms: {1}", iWaitTimeout, pQueuedMethod.ToString()));
                    break;

                case TQueuedMethodState.Aborted:
                    throw new TimeoutException(String.Format("Method execution aborted. Method: {0}", pQueuedMethod));

                case TQueuedMethodState.Exception:
                    // Rethrowing the stored exception replaces its original stack trace with this
                    // one.
                    throw pQueuedMethod.Exception;
            }

            return (T)pQueuedMethod.Result;
        }
    }

    /// <summary>
    /// Waits for currently queued methods to invoke.
    /// If no methods are queued waits until next one comes or interrupted or timeout passes
    /// Should be run only from target thread itself
    /// </summary>
    /// <param name="iThreadId">Current thread ID</param>
    /// <param name="iWaitTimeoutMs">Timeout, in milliseconds, for waiting to 
    /// achieve state when any methods are queued</param>
    /// <returns>
    /// True if any method was enqueued during waiting and a sync call can be made.
    /// False if waiting timed out.
    /// </returns>
    public static bool WaitForSynchronization(long iThreadId, int iWaitTimeoutMs = 0)
    {
        // A zero timeout never blocks and always reports that a sync call can be made.
        if (iWaitTimeoutMs == 0)
            return true;

        // Go look for any leftover queued methods
        Waiter pSyncWaiter = null;
        Queue<QueuedMethod> pQueuedMethods = GetThreadQueue(iThreadId);
        lock (pQueuedMethods)
        {
            // Work already queued returns at once, without creating a waiter.
            if (pQueuedMethods.Count > 0)
                return true;
        }

        lock (m_pMethodWaiters)
        {
            if (!m_pMethodWaiters.TryGetValue(iThreadId, out pSyncWaiter))
            {
                pSyncWaiter = new Waiter();
                // HandleDoneBeforeWait lets an enqueue that happens between the queue check and
                // the Wait below still release it.
                pSyncWaiter.HandleDoneBeforeWait = true;
                m_pMethodWaiters[iThreadId] = pSyncWaiter;
            }
        }

        // The waiter is kept in the dictionary after use so later enqueues and interrupts can
        // reach it.
        bool bTimeout = !pSyncWaiter.Wait(iWaitTimeoutMs);
        if (bTimeout)
            return false;

        // Since synchronization was not interrupted but instead resumed by a method invoke add an small delay
        // so the thread can continue using COM objects through ThreadInvoke procedures.
        // It has been noticed that some thinks that worked well in Invoker() do not work in
        // here and this is a fix to this issue
        System.Threading.Thread.Sleep(3);
        return true;
    }

    /// <summary>
    /// Interrupts waiting for synchronization.
    /// Same action if no waiting operation is currently running
    /// </summary>
    /// <param name="iThreadId">Thread ID to be interrupted</param>
    public static void InterruptSynchronization(long iThreadId)
    {
        lock (m_pMethodWaiters)
        {
            Waiter pWaiter;
            if(m_pMethodWaiters.TryGetValue(iThreadId, out pWaiter))
            {
                pWaiter.Done();
            }
        }
    }



    /// <summary>
    /// Invokes all delegates queued in given thread ID. Should be run only from target thread itself
    /// </summary>
    /// <param name="iThreadId">Thread ID to be invoked methods</param>
    /// <param name="iWaitTimeoutMs">Timeout, in milliseconds, for waiting to 
    /// achieve state when any methods are queued</param>
    /// <param name="iMaxMethodCount">Maximum number of methods to be invoked at once</param>
    public static void InvokeQueuedMethods(long iThreadId, int iWaitTimeoutMs, int iMaxMethodCount = -1)
    {
        if (iWaitTimeoutMs != 0)
        {
            bool bSync = WaitForSynchronization(iThreadId, iWaitTimeoutMs);
            if(!bSync)
                return;
        }

        var pQueue = GetThreadQueue(iThreadId);

        QueuedMethod[] pQueuedMethods;
        lock (pQueue)
        {
            // A positive limit dequeues at most that many and leaves the rest for the next call;
            // any other value drains the whole queue.
            if (iMaxMethodCount > 0)
            {
                var pQueuedList = new List<QueuedMethod>(iMaxMethodCount);
                for (int i = 0; i < iMaxMethodCount && pQueue.Count > 0; ++i)
                    pQueuedList.Add(pQueue.Dequeue());

                pQueuedMethods = pQueuedList.ToArray();
            }
            else
            {
                // The batch is copied out so delegates run without holding the queue lock and may
                // enqueue more methods, which wait for the next call.
                pQueuedMethods = pQueue.ToArray();
                pQueue.Clear();
            }
        }

        if (pQueuedMethods.Length > 100)
            DebugLog.Warning("{0} had {1} methods to invoke, too much?", ThreadRegister.ThreadToString(iThreadId), pQueuedMethods.Length);

        System.Runtime.ExceptionServices.ExceptionDispatchInfo pAsyncException = null;
        foreach (var pQueuedMethod in pQueuedMethods)
        {
            lock (pQueuedMethod)
            {
                // Any state other than Timeout lets the result be stored; setting Invoking here
                // does not block a waiter from timing out meanwhile.
                pQueuedMethod.State = TQueuedMethodState.Invoking;
            }

            Exception pException = null;
            object pResult = null;
            try {
                pResult = pQueuedMethod.Method.DynamicInvoke(pQueuedMethod.Arguments);
            }
            catch (Exception e) {
                DebugLog.Error(e.ToString());
                // Async callers are not waiting, so the first of their exceptions propagates out
                // of this method once the rest of the batch has run.
                if (pQueuedMethod.IsAsync && pAsyncException == null) pAsyncException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
                pException = e;
                pResult = null;
            }

            lock (pQueuedMethod)
            {
                // Once the caller has given up with Timeout, the result is dropped and only
                // logged.
                if (pQueuedMethod.State != TQueuedMethodState.Timeout)
                {
                    pQueuedMethod.Result = pResult;
                    pQueuedMethod.Exception = pException;
                    pQueuedMethod.State = (pException != null) ? TQueuedMethodState.Exception : TQueuedMethodState.Invoked;
                    pQueuedMethod.Notifier.Done();
                }
                else {
                    DebugLog.Error("{0} was too slow to execute method: {1}", ThreadRegister.ThreadToString(iThreadId), pQueuedMethod.ToString());
                }
            }
        }
        if (pAsyncException != null)
            pAsyncException.Throw();
    }



    private static QueuedMethod EnqueueMethod(long iTargetThreadId, bool bIsAsync, Delegate pDelegate, params object[] pArguments)
    {
        long iSourceThreadId = ThreadRegister.GetThreadId();
        var pMethod = new QueuedMethod(iTargetThreadId, iSourceThreadId, bIsAsync, pDelegate, pArguments);

        var pQueue = GetThreadQueue(iTargetThreadId);
        lock (pQueue)
        {
            pQueue.Enqueue(pMethod);
        }

        lock (m_pMethodWaiters)
        {
            Waiter pSyncWaiter;
            // Wakes a target thread blocked in WaitForSynchronization; no waiter means it is not
            // sleeping there and the call is queued only.
            if(m_pMethodWaiters.TryGetValue(iTargetThreadId, out pSyncWaiter))
                pSyncWaiter.Done();
        }

        return pMethod;
    }

    private static Queue<QueuedMethod> GetThreadQueue(long iThreadId)
    {
        if (iThreadId == ThreadRegister.InvalidTid)
            throw new InvalidOperationException(String.Format("Thread with ID {0} attempted to access methods queue", iThreadId));

        Queue<QueuedMethod> pQueue;
        lock (m_pQueuedMethods)
        {
            // Creates a queue on demand, so enqueuing to an unregistered thread ID succeeds and
            // waits until that thread drains it.
            if (!m_pQueuedMethods.TryGetValue(iThreadId, out pQueue))
            {
                pQueue = new Queue<QueuedMethod>();
                m_pQueuedMethods[iThreadId] = pQueue;
            }
        }

        return pQueue;
    }

    private enum TQueuedMethodState
    {
        Queued,
        Invoking,
        Invoked,

        Timeout,
        Aborted,

        Exception
    }

    private class QueuedMethod
    {
        public readonly bool IsAsync;
        public readonly Waiter Notifier;

        public readonly long TargetThreadId;
        public readonly long SourceThreadId;

        public readonly System.Delegate Method;
        public readonly object[] Arguments;
        public TQueuedMethodState State;

        public Object Result;
        public Exception Exception;

        public readonly StackFrame[] StackFrames;

        public QueuedMethod(long iTargetThreadId, long iSourceThreadId, bool bIsAsync, Delegate pMethod, params object[] pArguments)
        {
            Notifier = new Waiter();
            Notifier.HandleDoneBeforeWait = true;

            IsAsync = bIsAsync;
            
            TargetThreadId = iTargetThreadId;
            SourceThreadId = iSourceThreadId;

            State = TQueuedMethodState.Queued;
            Method = pMethod;
            Arguments = pArguments;

            // The caller's stack is captured at enqueue time for diagnostics, at a cost on every
            // queued call.
            var pStackTrace = new System.Diagnostics.StackTrace();
            StackFrames = pStackTrace.GetFrames();
        }

        public override string ToString()
        {
            List<string> pStackFrames = new List<string>(StackFrames.Length);
            foreach (StackFrame pStackFrame in StackFrames)
                        pStackFrames.Add(pStackFrame.ToString());

            return String.Format("QueuedMethod {{\nSource: {0}, Target: {1}, State: {2}\n\nStack trace:\n{3}\n}}",
                                           ThreadRegister.ThreadToString(SourceThreadId),
                                           ThreadRegister.ThreadToString(TargetThreadId),
                                           State,
                                           String.Join(Environment.NewLine, pStackFrames.ToArray())
                                  );
        }
    }
}



[Serializable]
public abstract class ThreadRegisterException : Exception
{
    public System.Threading.Thread Thread;
    public long ThreadId;

    /// <summary>
    /// The message appends thread name and ID to sMessage; pThread must not be null because its
    /// Name is read here.
    /// </summary>
    public ThreadRegisterException(System.Threading.Thread pThread, long iThreadId, string sMessage = "")
        : base(String.Format("{0}. Thread name: \"{1}\". Thread ID: {2}.",
        sMessage, pThread.Name, ThreadRegister.ThreadIdToString(iThreadId)))
    {
        Thread = pThread;
        ThreadId = iThreadId;
    }

    protected ThreadRegisterException(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context)
        : base(info, context) { }
}

[Serializable]
public class InvalidThreadIdException : ThreadRegisterException
{
    public InvalidThreadIdException(System.Threading.Thread pThread, long iThreadId, string sMessage = "")
        : base(pThread, iThreadId, sMessage) { }
}

[Serializable]
public class InvalidThreadException : ThreadRegisterException
{
    public InvalidThreadException(System.Threading.Thread pThread, long iThreadId, string sMessage = "")
        : base(pThread, iThreadId, sMessage) { }
}

}
