/*
 * Exercises three threading helpers: a producer-consumer queue (with and without its own worker
 * thread), a one-shot value handover with a wait/signal object, and method calls run on another
 * registered thread. Each test drives a second thread and syncs with it through
 * ManualResetEventSlim, Task waits or SpinWait. Those waits have timeouts of several seconds, so a
 * hang fails an assertion instead of stalling the run. The queue test reads a private wait handle
 * by reflection so it can act only once a reader is really blocked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Threading;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class ThreadingTests
	{
		[Fact]
		public void PCQueue_DeliversBatchesAndDisposeStopsWorker()
		{
			var pBatches = new List<int[]>();
			using var pDelivered = new ManualResetEventSlim();
			// The batch interval gives both Enqueue calls below time to arrive before delivery.
			// The assertion at the end of this block expects them merged into one array {1, 2, 3}.
			var pQueue = new PCQueue<int>(ThreadPriority.Normal) { BatchIntervalMs = 100 };
			// The handler runs on the queue's worker thread; reading pBatches after
			// pDelivered.Wait relies on the event's set/wait ordering.
			pQueue.OnEnqueuedData += a => { pBatches.Add(a); pDelivered.Set(); };
			pQueue.Enqueue(1);
			pQueue.Enqueue(new[] { 2, 3 });
			Assert.True(pDelivered.Wait(5000));
			Assert.Equal(new[] { new[] { 1, 2, 3 } }, pBatches);
			pQueue.Dispose();
			// A disposed queue rejects further items instead of silently dropping them.
			Assert.Throws<ObjectDisposedException>(() => pQueue.Enqueue(4));

			// A handler that never returns must not keep Dispose from stopping the worker
			using var pEntered = new ManualResetEventSlim();
			// This handler blocks forever after it signals, so Dispose has to end a worker that is
			// stuck inside user code.
			var pStuck = new PCQueue<int>(ThreadPriority.Normal);
			pStuck.OnEnqueuedData += a => { pEntered.Set(); Thread.Sleep(Timeout.Infinite); };
			pStuck.Enqueue(1);
			Assert.True(pEntered.Wait(5000));
			// The thread is captured before Dispose so its liveness can still be checked
			// afterwards.
			Thread pWorker = pStuck.InternalThread;
			// Dispose runs on a task with a 10 s bound, so a Dispose that waits on the stuck
			// handler fails here instead of hanging the test.
			Assert.True(Task.Run(pStuck.Dispose).Wait(10000));
			Assert.False(pWorker.IsAlive);

			// Without a worker the caller drains the queue itself
			var pPlain = new PCQueue<string>();
			Assert.Empty(pPlain.DequeueAll(0));
			// With nothing queued, a 20 ms Dequeue ends in TimeoutException rather than returning
			// a default.
			Assert.Throws<TimeoutException>(() => pPlain.Dequeue(20));
			pPlain.Enqueue(new[] { "a", "b", "c" });
			Assert.Equal("a", pPlain.Dequeue());
			Assert.Equal(new[] { "b", "c" }, pPlain.DequeueAll());
			// A wake-up with nothing queued leaves a reader without timeout waiting for the next item
			Task<string> pReader = Task.Run(() => pPlain.Dequeue());
			// The field is looked up by its name string, so renaming it in PCQueue breaks this
			// test at run time.
			var pWaitHandle = (Waiter)typeof(PCQueue<string>).GetField("m_pWaitHandle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pPlain);
			// Waiting until the reader is blocked makes sure the wake-up below hits a waiting
			// reader instead of racing ahead of it.
			Assert.True(SpinWait.SpinUntil(() => pWaitHandle.IsWaiting, 5000));
			pPlain.ReportPendingData();
			// After the empty wake-up the reader must either wait again or have finished. Only the
			// value check below tells the two apart: it must be "d", not an empty result.
			Assert.True(SpinWait.SpinUntil(() => pReader.IsCompleted || pWaitHandle.IsWaiting, 5000));
			pPlain.Enqueue("d");
			Assert.Equal("d", pReader.Result);
			pPlain.Dispose();
		}

		[Fact]
		public void PCObjectAndWaiter_HandOverAcrossThreads()
		{
			// "none" is what Wait returns when it times out before Done.
			var pObject = new PCObject<string>("none");
			Assert.Equal("none", pObject.Wait(20));
			Task.Run(() => { Thread.Sleep(20); pObject.Done("value"); });
			Assert.Equal("value", pObject.Wait(5000));
			// A PCObject takes one Done only; a second call throws.
			Assert.Throws<InvalidOperationException>(() => pObject.Done("again"));
			// A Wait right after the released one still gets the value, even while Done has not returned yet
			for (int i = 0; i < 200; i++)
			{
				var pHandOver = new PCObject<string>("none");
				Task pDone = Task.Run(() => pHandOver.Done("value"));
				// The tuple is evaluated left to right: first the blocking Wait, then at once a
				// Wait(0), which must still see the stored value.
				Assert.Equal(("value", "value"), (pHandOver.Wait(5000), pHandOver.Wait(0)));
				// Joining the Done task surfaces any exception from it and keeps the rounds from
				// overlapping.
				pDone.Wait();
			}

			using var pWaiter = new Waiter();
			// Without HandleDoneBeforeWait a Done before the Wait is lost
			Assert.False(pWaiter.Done());
			Assert.False(pWaiter.Wait(20));
			// The helper polls IsWaiting every millisecond so that its Done lands only once the
			// Wait below is blocked.
			Task.Run(() => { while (!pWaiter.IsWaiting) Thread.Sleep(1); pWaiter.Done(); });
			Assert.True(pWaiter.Wait(5000));
			// With this flag a Done that comes before any Wait is kept, so the following Wait(0)
			// returns true at once.
			pWaiter.HandleDoneBeforeWait = true;
			Assert.True(pWaiter.Done());
			Assert.True(pWaiter.Wait(0));
		}

		[Fact]
		public void ThreadInvoke_RunsCallsOnRegisteredThread()
		{
			long iTid = ThreadRegister.InvalidTid;
			using var pRegistered = new ManualResetEventSlim();
			bool bStop = false;
			Exception pAsyncError = null;
			// The target thread registers, pumps queued calls in 50 ms slices until bStop is set,
			// and unregisters on exit. It stores any exception thrown out of the pump for the
			// check at the end.
			var pTarget = new Thread(() =>
			{
				iTid = ThreadRegister.Register("invoke target");
				pRegistered.Set();
				// Volatile.Read makes the flag written by the test thread visible to this loop.
				while (!Volatile.Read(ref bStop))
					try { ThreadInvoke.InvokeQueuedMethods(iTid, 50); } catch (Exception pEx) { pAsyncError = pEx; }
				ThreadRegister.Unregister();
			});
			pTarget.Start();
			Assert.True(pRegistered.Wait(5000));
			Assert.Equal(iTid, ThreadRegister.GetThreadId(pTarget));
			Assert.True(iTid >= ThreadRegister.LowestDynamicTid);
			// The test thread never registered, so its own lookup gives InvalidTid.
			Assert.Equal(ThreadRegister.InvalidTid, ThreadRegister.GetThreadId());

			// Runs on the target thread and returns its result
			Assert.Equal(iTid + 5, ThreadInvoke.Invoke<long>(iTid, new Func<long, long>(i => ThreadRegister.GetThreadId() + i), 5L));
			using var pAsyncRan = new ManualResetEventSlim();
			long iAsyncTid = 0;
			ThreadInvoke.AsyncInvoke(iTid, new Action(() => { iAsyncTid = ThreadRegister.GetThreadId(); pAsyncRan.Set(); }));
			Assert.True(pAsyncRan.Wait(5000));
			Assert.Equal(iTid, iAsyncTid);
			// An exception from a synchronous call comes back wrapped in
			// TargetInvocationException, with the original as InnerException.
			var xEx = Assert.Throws<TargetInvocationException>(() => ThreadInvoke.Invoke<int>(iTid, new Func<int>(() => throw new ArgumentException("bad"))));
			Assert.IsType<ArgumentException>(xEx.InnerException);
			// Assert.Throws checks the exact type, so an unknown thread id must raise a plain
			// Exception.
			Assert.Throws<Exception>(() => ThreadInvoke.Invoke<int>(ThreadRegister.InvalidTid, new Func<int>(() => 1)));
			// An async method that throws lets the rest of its batch run before its exception comes out
			using var pBlocked = new ManualResetEventSlim();
			using var pGate = new ManualResetEventSlim();
			using var pAfterRan = new ManualResetEventSlim();
			// This call holds the target thread until pGate is set, so the two calls queued next
			// wait together as one batch.
			ThreadInvoke.AsyncInvoke(iTid, new Action(() => { pBlocked.Set(); pGate.Wait(); }));
			Assert.True(pBlocked.Wait(5000));
			ThreadInvoke.AsyncInvoke(iTid, new Action(() => throw new ArgumentException("async")));
			ThreadInvoke.AsyncInvoke(iTid, new Action(pAfterRan.Set));
			pGate.Set();
			// The call queued after the throwing one still ran, which shows the exception did not
			// cut the batch short.
			Assert.True(pAfterRan.Wait(5000));

			Volatile.Write(ref bStop, true);
			Assert.True(pTarget.Join(5000));
			// The async exception left InvokeQueuedMethods on the target thread, wrapped, and the
			// loop stored it.
			Assert.IsType<ArgumentException>(pAsyncError.InnerException);
			Assert.Equal(ThreadRegister.InvalidTid, ThreadRegister.GetThreadId(pTarget));
		}
	}
}
