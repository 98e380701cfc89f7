/*
 * Generic finite state machine keyed by state identifiers. States are registered with AddState,
 * and the machine is started once in an initial state. DoWork is then called repeatedly: it runs
 * the StepStateMachine hook, fires a due delayed transition and runs the current state's body.
 * Every transition goes through ChangeState, which asks the old state's exit for the final target,
 * switches the current state, clears the old state's delayed transition, checks optional
 * restrictions and raises OnStateChanged. It then enters the new state, whose enter may chain a
 * further transition. States ask for timed transitions through SetStateTimeout, which the machine
 * records against whichever state is current at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.DataStructures
{
    [Serializable]
    [Obsolete("Use standard ArgumentException instead.")]
    public class KeyAlreadyExistsException
        : Exception
    {
        public KeyAlreadyExistsException(string sMessage)
            : base(sMessage)
        {

        }
    }

    /// <summary>
    /// Base for one state. Each hook returns a state identifier: the own identifier means "stay"
    /// and any other means "move there".
    /// </summary>
    public abstract class FSMState<STATES>
    {
        private STATES m_pIdentifier;

        /// <summary>
        /// Both times hold Timing.NotStartedValue until the first enter or exit.
        /// </summary>
        private long m_iEnterTime;
        private long m_iExitTime;

        /// <summary>
        /// A no-op until the machine subscribes to it in StateAdded.
        /// </summary>
        public Action<FSMState<STATES>, STATES, int> OnRequestStateChange = (a, b, c) => { };



        public FSMState(STATES pIdentifier)
        {
            m_pIdentifier = pIdentifier;

            m_iEnterTime = Timing.NotStartedValue;
            m_iExitTime = Timing.NotStartedValue;
        }

        public STATES Identifier
        {
            get { return m_pIdentifier; }
        }

        /// <summary>
        /// The enter time is taken before StateEnter runs, so StateDurationMs already counts from
        /// this enter inside the hook.
        /// </summary>
        internal STATES ExecuteEnter(STATES pPrevious)
        {
            m_iEnterTime = Timing.Start();
            return StateEnter(pPrevious);
        }
        internal STATES ExecuteExit(STATES pNext)
        {
            m_iExitTime = Timing.Start();
            return StateExit(pNext);
        }
        internal STATES ExecuteBody()
        {
            return StateBody();
        }

        protected long EnterTime { get { return m_iEnterTime; } }
        protected long ExitTime { get { return m_iExitTime; } }

        /// <summary>
        /// Returns 0 until the state has been entered once, and after that the milliseconds since
        /// the latest enter.
        /// </summary>
        public long StateDurationMs
        {
            get 
            {
                if (!Timing.IsStarted(m_iEnterTime))
                    return 0;

                return Timing.ElapsedMilliseconds(m_iEnterTime); 
            }
        }

        protected virtual STATES StateEnter(STATES pPrevious)
        {
            return m_pIdentifier;
        }
        /// <summary>
        /// Returning pNext accepts the transition and returning another state redirects it.
        /// Returning the own identifier is ignored with a warning.
        /// </summary>
        protected virtual STATES StateExit(STATES pNext)
        {
            return pNext;
        }
        protected virtual STATES StateBody()
        {
            return m_pIdentifier;
        }

        /// <summary>
        /// pState is the target, not the state that times out. A negative delay clears the pending
        /// transition.
        /// </summary>
        public void SetStateTimeout(STATES pState, int iDelayMs)
        {
            OnRequestStateChange(this, pState, iDelayMs);
        }

        public override string ToString()
        {
            return string.Format("FSMState {0}", m_pIdentifier.ToString());
        }
    }

    public abstract partial class FSM<STATES>
    {
        private bool m_bStarted;
        private STATES m_pCurrentState;

        /// <summary>
        /// Null until the first AddTransitionRestriction, so by default no transition is checked.
        /// </summary>
        private Dictionary<STATES, HashSet<STATES>> m_pValidTransitions;

        /// <summary>
        /// Off by default.
        /// </summary>
        private bool m_bRunNextStateBodyOnTransisiton;

        /// <summary>
        /// The count includes the no-op handler from the initializer, so a machine with no other
        /// subscribers returns 1; FSMHandler relies on this.
        /// </summary>
        public int OnStateChangedSubscriberCount()
        {
            return OnStateChanged.GetInvocationList().Length;
        }
        public event Action<FSM<STATES>, STATES, STATES, string> OnStateChanged = (a, b, c, d) => { };

        private Dictionary<STATES, FSMState<STATES>> m_pStates = new Dictionary<STATES,FSMState<STATES>>();

        private sealed class FSMDelayedTransition
        {
            public STATES NextState;
            public long TimeoutMs;
        }
        /// <summary>
        /// At most one pending transition per source state, keyed by the state that was current
        /// when it was requested.
        /// </summary>
        private Dictionary<STATES, FSMDelayedTransition> m_pDelayedTransition = new Dictionary<STATES, FSMDelayedTransition>();

        public FSM()
        {
        }

        public bool RunNextStateBodyOnTransisiton
        {
            get { return m_bRunNextStateBodyOnTransisiton; }
            set { m_bRunNextStateBodyOnTransisiton = value; }
        }

        public STATES State
        {
            get { return m_pCurrentState; }
        }

        /// <summary>
        /// Uses the dictionary indexer, so an unregistered current identifier throws
        /// KeyNotFoundException.
        /// </summary>
        protected FSMState<STATES> CurrentState()
        {
            return m_pStates[m_pCurrentState];
        }

        protected IDictionary<STATES, FSMState<STATES>> States
        {
            get { return m_pStates; }
        }

        /// <summary>
        /// Throws on the first required state that is not registered.
        /// </summary>
        public void VerifyStates(IEnumerable<STATES> pRequiredStates)
        {
            foreach (STATES pState in pRequiredStates)
                if (!m_pStates.ContainsKey(pState))
                    throw new InvalidOperationException(string.Format("Required state \"{0}\" not defined in state machine \"{1}\"", pState.ToString(), ToString()));
        }

        /// <summary>
        /// States must be added before this call, and it may run only once.
        /// </summary>
        public void Start(STATES pInitialState)
        {
            if (m_bStarted)
                throw new InvalidOperationException("State machine already started");
            if (!m_pStates.ContainsKey(pInitialState))
                throw new InvalidOperationException(string.Format("Cannot start state machine: state \"{0}\" does not exist", pInitialState.ToString()));

            m_bStarted = true;

            // The current state is set before enter runs. A timeout set in the enter hook is
            // therefore recorded against the initial state, and a chained transition starts from
            // it.
            m_pCurrentState = pInitialState;

            STATES pEnter = m_pStates[pInitialState].ExecuteEnter(pInitialState);
            if(!pEnter.Equals(pInitialState))
                ChangeState(pEnter, "Startup transition");
        }

        public virtual void DoWork()
        {
            if (!m_bStarted)
                throw new InvalidOperationException("Cannot do work on not started state machine");

            // The hook runs before the delayed check, so the check sees any state change the
            // subclass step makes.
            StepStateMachine();

            FSMState<STATES> pState = CurrentState();

            FSMDelayedTransition pTransisiton;
            if (m_pDelayedTransition.TryGetValue(pState.Identifier, out pTransisiton))
            {
                // The comparison is strict: with a 1000 ms timeout the transition fires on the
                // first DoWork after more than 1000 ms in the state.
                if (pState.StateDurationMs > pTransisiton.TimeoutMs)
                {
                    // A refused delayed transition is dropped here so it is not retried. A performed
                    // one was dropped by StateTransitionPerformed, and one set anew by a state
                    // entered on the way back must stay.
                    if (!ChangeState(pTransisiton.NextState, "Delayed transition"))
                        m_pDelayedTransition.Remove(pState.Identifier);
                }
            }

            // The body runs after any delayed transition, so a newly entered state's body already
            // runs in this call.
            DoSomeBodyWork(false);
        }

        protected virtual void StepStateMachine()
        {

        }

        /// <summary>
        /// Runs the current state's body and moves to the state it returns. With
        /// RunNextStateBodyOnTransisiton set, the body of the state moved to runs once as well.
        /// </summary>
        private void DoSomeBodyWork(bool bAfterTransition)
        {
            FSMState<STATES> pState = CurrentState();
            STATES pNext = pState.ExecuteBody();
            if (pNext.Equals(pState.Identifier))
                return;

            // bAfterTransition allows only one extra run. If A's body moves to B and B's body
            // returns C, the machine moves to C, but C's body waits for the next DoWork.
            if (ChangeState(pNext, "Body transition") && m_bRunNextStateBodyOnTransisiton && !bAfterTransition)
                DoSomeBodyWork(true);
        }

        protected bool ChangeState(STATES pTransitTo, string sMessage = null, string sDebugPrintout=null)
        {
            if(!m_bStarted)
                throw new InvalidOperationException("Cannot do work on not started state machine");

            STATES pTransitFrom = m_pCurrentState;

            // A transition to the current state is refused before exit runs.
            if (pTransitTo.Equals(pTransitFrom))
            {
                DebugLog.Warning(FMT, "Cannot make state transition [{0}] ---> [{1}]: states are equal", pTransitFrom.ToString(), pTransitTo.ToString());
                return false;
            }


            // An undefined target is also refused before exit, so exit runs only for transitions
            // that go ahead.
            if (!m_pStates.ContainsKey(pTransitTo))
            {
                DebugLog.Error(FMT, "Cannot make state transition [{0}] ---> [{1}]: state \"{2}\" not defined", pTransitFrom.ToString(), pTransitTo.ToString(), pTransitTo.ToString());
                return false;
            }

            STATES pRequested;
            try
            {
                pRequested = m_pStates[pTransitFrom].ExecuteExit(pTransitTo);
                // The exit result overrides the target: if A is asked to go to B and its exit
                // returns C, the machine goes to C.
                if (!pRequested.Equals(pTransitFrom))
                    pTransitTo = pRequested;
                else
                    DebugLog.Warning(FMT, "State \"{0}\" requested itself in exit function (return \"base.StateExit(eNext)\" instead), ignoring...", pTransitFrom.ToString());
            }
            catch (Exception pEx)
            {
                DebugLog.Error(FMT, "Failed to execute exit function of state \"{0}\": {1}", pTransitFrom.ToString(), pEx.ToString());
                throw;
            }

            // The log label falls back from sDebugPrintout to sMessage and then to a fixed text;
            // listeners receive only sMessage.
            if (string.IsNullOrEmpty(sDebugPrintout))
            {
                if (string.IsNullOrEmpty(sMessage))
                    sDebugPrintout = "Undefined transistion";
                else
                    sDebugPrintout = sMessage;
            }

            DebugLog.Info(FMT, "{0} [{1}] ---> [{2}]", sDebugPrintout, pTransitFrom.ToString(), pTransitTo.ToString());
            
            // Set before StateTransitionPerformed and enter, so listeners and the enter hook see
            // the new state as current, and a timeout set in enter is keyed to it.
            m_pCurrentState = pTransitTo;
            StateTransitionPerformed(pTransitFrom, pTransitTo, sMessage);

            try
            {
                // If enter throws, the exception is logged and rethrown with the machine already
                // in the new state and listeners already notified.
                pRequested = m_pStates[pTransitTo].ExecuteEnter(pTransitFrom);
            }
            catch(Exception pEx)
            {
                DebugLog.Error(FMT, "Failed to execute enter function of \"{0}\": {1}", pTransitTo.ToString(), pEx.ToString());
                throw;
            }
            // A chained transition runs as a nested ChangeState. Its result is not checked, so
            // this call still returns true.
            if (!pRequested.Equals(pTransitTo))
                ChangeState(pRequested, "Recursive transition");
            
            return true;
            
        }

        /// <summary>
        /// Steps run in this order: drop the left state's delayed transition, check the
        /// restriction, call the StateChanged hook, then raise the event.
        /// </summary>
        protected virtual void StateTransitionPerformed(STATES pTransitFrom, STATES pTransitTo, string sMessage)
        {
            m_pDelayedTransition.Remove(pTransitFrom);

            // Violations are only logged, because the transition has already happened. Sources
            // without a restriction may move anywhere.
            if (m_pValidTransitions != null)
            {
                HashSet<STATES> pValid;
                if (m_pValidTransitions.TryGetValue(pTransitFrom, out pValid))
                    if (!pValid.Contains(pTransitTo))
                        DebugLog.Error(FMT, "State transition violation detected: [{0}] ---> [{1}]", pTransitFrom.ToString(), pTransitTo.ToString());
            }

            StateChanged(pTransitFrom, pTransitTo, sMessage);
            OnStateChanged(this, pTransitFrom, pTransitTo, sMessage);
        }

        protected virtual void StateChanged(STATES pTransitFrom, STATES pTransitTo, string sMessage)
        {

        }
	
        /// <summary>
        /// A duplicate identifier throws. StateAdded runs after the insert, so overrides see the
        /// state already registered.
        /// </summary>
        public void AddState(FSMState<STATES> pState)
        {
            STATES pIdentifier = pState.Identifier;

            if(m_pStates.ContainsKey(pIdentifier))
                throw new InvalidOperationException(string.Format("State \"{0}\" already defined", pIdentifier.ToString()));

            m_pStates[pIdentifier] = pState;
            StateAdded(pState);
        }

        protected virtual void StateAdded(FSMState<STATES> pState)
        {
            // Overrides must call this base method, or the state's SetStateTimeout reaches no
            // machine.
            pState.OnRequestStateChange += pState_OnRequestStateChange;
        }

        void pState_OnRequestStateChange(FSMState<STATES> pState, STATES pRequestedState, int iDelayMs)
        {
            // A timeout back to the requesting state itself is ignored.
            if (pState.Identifier.Equals(pRequestedState))
            {
                DebugLog.Warning(FMT, "State \"{0}\" requested delayed transition to itself, ignoring...", pState.ToString());
            }
            else
                AddDelayedTransition(pRequestedState, iDelayMs);
        }

        /// <summary>
        /// Keyed by the current State, not by the requesting state. Asking again logs a warning and
        /// overwrites; a negative delay removes the entry.
        /// </summary>
        protected void AddDelayedTransition(STATES pState, int iDelayMs)
        {
            STATES pCurrent = State;
            if (iDelayMs >= 0)
            {
                if (m_pDelayedTransition.ContainsKey(pCurrent))
                    DebugLog.Warning(FMT, "Delayed transition by \"{0}\" already exists in state machine, overwriting with target \"{1}\"...", pCurrent, pState.ToString());
                
                FSMDelayedTransition pOutput = new FSMDelayedTransition();
                pOutput.TimeoutMs = iDelayMs;
                pOutput.NextState = pState;
                m_pDelayedTransition[pCurrent] = pOutput;
            }
            else
            {
                m_pDelayedTransition.Remove(pCurrent);
            }
        }

        /// <summary>
        /// Each source may be restricted only once. An empty target list makes every transition out
        /// of pSource a logged violation.
        /// </summary>
        protected void AddTransitionRestriction(STATES pSource, params STATES[] pValidTargets)
        {
            if (m_pValidTransitions == null)
                m_pValidTransitions = new Dictionary<STATES, HashSet<STATES>>();

            if (m_pValidTransitions.ContainsKey(pSource))
                throw new InvalidOperationException(string.Format("Restriction \"{0}\" already set on state machine \"{1}\"", pSource.ToString(), ToString()));

            m_pValidTransitions[pSource] = new HashSet<STATES>(pValidTargets);
        }

        /// <summary>
        /// Prefixes log messages with the machine's ToString.
        /// </summary>
        protected virtual string FMT(string sMessage)
        {
            return string.Format("FSM \"{0}\": {1}", ToString(), sMessage);
        }

    }
}
