/*
 * Tests the event-driven state machine through a traffic light whose state behaviour is set per
 * test. It covers body transitions, accepted and refused events, delayed events and delayed
 * transitions. It also tests FSMHandler indexing machines by id and state, ThreadRegister ids,
 * ObjectIdentifier groups and local progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Minenex.Tools;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Threading;
using Xunit;

namespace Proofs.Tests.Tools
{
	public enum TLight { Red, Green, Yellow }
	public enum TSignal { Go, Stop }

	/// <summary>
	/// A state whose body and event answers are given by the test.
	/// </summary>
	public class LightState : EventFSMState<TLight, TSignal>
	{
		/// <summary>
		/// The state the body moves to; by default it is the state's own value, so a body run stays
		/// put.
		/// </summary>
		public TLight BodyResult;
		public Func<TSignal, TLight> OnEvent;
		public Func<TLight, TLight> OnEnter;
		public int BodyRuns;

		public LightState(TLight eLight) : base(eLight) { BodyResult = eLight; }

		protected override TLight StateEnter(TLight ePrevious)
		{
			// A null hook returns the state's own identifier, which means no change.
			return OnEnter == null ? Identifier : OnEnter(ePrevious);
		}

		protected override TLight StateBody()
		{
			BodyRuns++;
			return BodyResult;
		}

		protected override TLight StateEvent(TSignal eSignal)
		{
			return OnEvent == null ? Identifier : OnEvent(eSignal);
		}
	}

	public class LightFSM : EventFSM<TLight, TSignal>
	{
		/// <summary>
		/// Every event passes through HandleStateEvent; false refuses it whatever the state would
		/// answer.
		/// </summary>
		public bool Accept = true;
		public readonly Dictionary<TLight, LightState> All = new Dictionary<TLight, LightState>();

		public LightFSM()
		{
			// One LightState per enum value is registered, and the states are kept in All so tests
			// can set their hooks.
			foreach (TLight e in Enum.GetValues(typeof(TLight)))
			{
				All[e] = new LightState(e);
				AddState(All[e]);
			}
		}

		protected override bool HandleStateEvent(TSignal eSignal, string sMessage)
		{
			return Accept;
		}
	}

	public class DataStructureTests
	{
		[Fact]
		public void FsmBodyMovesToTheStateItReturnsAndRunsTheNextBodyWhenAsked()
		{
			LightFSM pFSM = new LightFSM();
			pFSM.Start(TLight.Red);
			pFSM.All[TLight.Red].BodyResult = TLight.Green;
			pFSM.All[TLight.Green].BodyResult = TLight.Yellow;

			// Red's body moves the machine to Green. Green's body does not run because running the
			// next body on a transition is off by default.
			pFSM.DoWork();
			Assert.Equal(TLight.Green, pFSM.State);
			Assert.Equal(0, pFSM.All[TLight.Green].BodyRuns);

			pFSM.RunNextStateBodyOnTransisiton = true;
			pFSM.All[TLight.Yellow].BodyResult = TLight.Red;
			// Green's body returns Yellow; with the option on, Yellow's body runs once and returns
			// Red, and Red's body runs once and returns its own state.
			pFSM.DoWork();
			// Green's body moved to Yellow, whose body ran once and moved to Red; no further chain.
			Assert.Equal(TLight.Red, pFSM.State);
			Assert.Equal(1, pFSM.All[TLight.Yellow].BodyRuns);
			Assert.Equal(1, pFSM.All[TLight.Red].BodyRuns);
		}

		[Fact]
		public void EventFsmHandlesEventsThroughTheStateAndReportsTheChange()
		{
			LightFSM pFSM = new LightFSM();
			List<string> pChanges = new List<string>();
			pFSM.OnStateEventChanged += (f, eFrom, eTo, eEvent, sMessage) => pChanges.Add(string.Format("{0}>{1}:{2}:{3}", eFrom, eTo, eEvent, sMessage));
			pFSM.Start(TLight.Red);
			pFSM.All[TLight.Red].OnEvent = e => e == TSignal.Go ? TLight.Green : TLight.Red;

			// Red answers Stop with Red, so the state stays and no change is reported.
			pFSM.StateEvent(TSignal.Stop, "ignored");
			Assert.Equal(TLight.Red, pFSM.State);

			// Red would answer Go with Green, but the machine refuses the event.
			pFSM.Accept = false;
			pFSM.StateEvent(TSignal.Go, "refused");
			Assert.Equal(TLight.Red, pFSM.State);

			pFSM.Accept = true;
			pFSM.StateEvent(TSignal.Go, "go");
			Assert.Equal(TLight.Green, pFSM.State);
			// Only the accepted event was reported as a change.
			Assert.Equal(new[] { "Red>Green:Go:go" }, pChanges);

			// A delayed event is delivered by DoWork once the state has lasted longer than the delay.
			pFSM.All[TLight.Green].OnEvent = e => TLight.Yellow;
			// The delay is 0 and the sleep is 5 ms, so the state has already lasted longer than
			// the delay when DoWork runs.
			pFSM.All[TLight.Green].SetEventTimeout(TSignal.Stop, 0, "late");
			Thread.Sleep(5);
			pFSM.DoWork();
			Assert.Equal(TLight.Yellow, pFSM.State);
			Assert.Equal("Green>Yellow:Stop:late", pChanges.Last());

			// A delayed transition whose target goes straight back fires again when the state sets it anew on entry.
			int iGreenEntries = 0;
			pFSM.All[TLight.Green].OnEnter = e => { iGreenEntries++; return TLight.Yellow; };
			pFSM.All[TLight.Yellow].OnEnter = e => { pFSM.All[TLight.Yellow].SetStateTimeout(TLight.Green, 0); return TLight.Yellow; };
			pFSM.All[TLight.Yellow].SetStateTimeout(TLight.Green, 0);
			// Each round: the timeout moves Yellow to Green, Green's entry returns Yellow, and
			// Yellow's entry sets the timeout again; two rounds give two Green entries and end in
			// Yellow.
			for (int i = 0; i < 2; i++)
			{
				Thread.Sleep(5);
				pFSM.DoWork();
			}
			Assert.Equal(2, iGreenEntries);
			Assert.Equal(TLight.Yellow, pFSM.State);
		}

		[Fact]
		public void FsmHandlerIndexesMachinesByIdAndState()
		{
			FSMHandler<string, LightFSM, TLight> pHandler = new FSMHandler<string, LightFSM, TLight>();
			LightFSM pA = new LightFSM();
			LightFSM pB = new LightFSM();
			Assert.True(pHandler.Add("a", pA, TLight.Red));
			Assert.True(pHandler.Add("b", pB, TLight.Red));
			// Adding the same machine under its id again returns false; another machine under a
			// taken id throws.
			Assert.False(pHandler.Add("a", pA, TLight.Red));
			Assert.Throws<InvalidOperationException>(() => pHandler.Add("a", new LightFSM(), TLight.Red));
			Assert.True(pHandler.Contains(pB));

			pA.All[TLight.Red].BodyResult = TLight.Green;
			// The handler runs every machine: pA moves to Green and pB stays Red.
			pHandler.DoWork();
			Assert.Equal(new[] { pA }, pHandler.GetFSMByState(TLight.Green));
			Assert.Equal(1, pHandler.GetFSMCountByState(TLight.Red));

			// Set with another machine under the same id replaces the first.
			LightFSM pC = new LightFSM();
			Assert.True(pHandler.Set("a", pC, TLight.Yellow));
			Assert.False(pHandler.Contains(pA));
			// Replacing pA also removes it from the Green index.
			Assert.Equal(0, pHandler.GetFSMCountByState(TLight.Green));
			Assert.True(pHandler.Remove("b"));
			Assert.False(pHandler.Contains("b"));
			// pB was removed, so only pC, which started in Yellow, matches Red or Yellow.
			Assert.Equal(new[] { pC }, pHandler.GetFSMByState(TLight.Red, TLight.Yellow));
		}

		[Fact]
		public void ThreadRegisterMapsThreadsAndIdsBothWays()
		{
			long iTid = -1, iAgain = -1, iAfter = 0;
			Exception pDouble = null;
			Thread pThread = new Thread(() =>
			{
				// The thread gets an id when it registers; registering twice throws, and after
				// Unregister the lookup returns another value.
				iTid = ThreadRegister.Register("register test");
				iAgain = ThreadRegister.GetThreadId();
				try { ThreadRegister.Register("twice"); } catch (Exception pEx) { pDouble = pEx; }
				ThreadRegister.Unregister();
				iAfter = ThreadRegister.GetThreadId();
			});
			pThread.Start();
			pThread.Join();

			Assert.True(iTid >= 0);
			Assert.Equal(iTid, iAgain);
			Assert.NotNull(pDouble);
			Assert.NotEqual(iTid, iAfter);
		}

		[Fact]
		public void ObjectIdentifierFindsGroupsByUidAndByObjects()
		{
			ObjectIdentifier pIds = new ObjectIdentifier();
			int iFirst = pIds.GetUID("a", 1);
			int iSecond = pIds.GetUID("b", 2);
			Assert.NotEqual(iFirst, iSecond);
			// The same objects give the same UID again instead of a new one.
			Assert.Equal(iFirst, pIds.GetUID("a", 1));
			Assert.Equal(new object[] { "b", 2 }, pIds.GetObjects(iSecond));

			// A group can be removed by its objects or by its UID, and either way it is gone under
			// both.
			Assert.True(pIds.Remove("a", 1));
			Assert.False(pIds.Contains(iFirst));
			Assert.True(pIds.Remove(iSecond));
			Assert.False(pIds.Contains("b", 2));
			Assert.Equal(0, pIds.Count);
			Assert.Throws<KeyNotFoundException>(() => pIds.GetObjects(iSecond));
		}

		[Fact]
		public void ProgressNodeLocalIgnoresTheParentsFrame()
		{
			ProgressNode pRoot = new ProgressNode(0, 10);
			pRoot.CurrentValue = 3;
			ProgressNode pChild = pRoot.AddChild();
			pChild.CurrentValue = 50;

			// 35 is 3 of the parent's 10 steps (30%) plus half of the next step (5%); Local gives
			// only the child's own 50%.
			Assert.Equal(35d, pChild.ProgressPercent(), 6);
			Assert.Equal(50d, pChild.ProgressPercent(TProgressType.Local), 6);
		}
	}
}
