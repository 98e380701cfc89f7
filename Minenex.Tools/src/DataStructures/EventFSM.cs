/*
 * Extends the state machine with events. A state maps an incoming event to the state to move to,
 * and the machine makes that move through the base ChangeState. Events arrive either at once
 * through StateEvent, or later, when a state uses SetEventTimeout to ask for one to fire after it
 * has been current for a set time. Pending events are kept one per state, checked at the start of
 * every DoWork before the base step, and dropped when that state is left. A hook lets a subclass
 * refuse any event before the state sees it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.DataStructures
{
    /// <summary>
    /// State base whose StateEvent override decides each event's target. The machine subscribes to
    /// OnRequestDelayedEvent in StateAdded, so SetEventTimeout reaches a machine only after
    /// AddState.
    /// </summary>
    public abstract class EventFSMState<STATES, EVENTS> : FSMState<STATES>
    {
        /// <summary>
        /// Starts as a no-op, so SetEventTimeout on a state not yet added to a machine does
        /// nothing.
        /// </summary>
        public Action<FSMState<STATES>, EVENTS, int, string> OnRequestDelayedEvent = (_a, _b, _c, _d) => { };

        public EventFSMState(STATES pIdentifier)
            : base(pIdentifier)
        {

        }

        internal STATES ExecuteEvent(EVENTS pEvent)
        {
            return StateEvent(pEvent);
        }

        /// <summary>
        /// Returning the own identifier means "stay", and HandleEvent then makes no transition.
        /// </summary>
        protected virtual STATES StateEvent(EVENTS pEvent)
        {
            return Identifier;
        }

        /// <summary>
        /// A negative delay clears this state's pending event instead of setting one; see
        /// AddDelayedEvent.
        /// </summary>
        public void SetEventTimeout(EVENTS pEvent, int iDelayMs, string sMessage = "")
        {
            OnRequestDelayedEvent(this, pEvent, iDelayMs, sMessage);
        }



    }

    
    public abstract partial class EventFSM<STATES, EVENTS> : FSM<STATES>
    {
        /// <summary>
        /// Raised after the base OnStateChanged, with the state left, the state reached, the event
        /// and the message.
        /// </summary>
        public event Action<EventFSM<STATES, EVENTS>, STATES, STATES, EVENTS, string> OnStateEventChanged = (_a, _b, _c, _d, _e) => { };

        /// <summary>
        /// Holds the same state objects as the base dictionary, typed as event states, and is
        /// filled by StateAdded.
        /// </summary>
        private Dictionary<STATES, EventFSMState<STATES, EVENTS>> m_pStates = new Dictionary<STATES, EventFSMState<STATES, EVENTS>>();

        private sealed class EventFSMDelayedEvent
        {
            public EVENTS Event;
            public long TimeoutMs;
            public string Message;
        }
        /// <summary>
        /// One entry per state identifier, so a second timeout from the same state replaces the
        /// first.
        /// </summary>
        private Dictionary<STATES, EventFSMDelayedEvent> m_pDelayedEvents = new Dictionary<STATES, EventFSMDelayedEvent>();

        public EventFSM()
        {

        }

        /// <summary>
        /// Hides the base CurrentState method and throws rather than returning null when the
        /// current identifier has no event state.
        /// </summary>
        protected EventFSMState<STATES, EVENTS> CurrentState
        {
            get
            {
                EventFSMState<STATES, EVENTS> pState;
                if (m_pStates.TryGetValue(State, out pState))
                    return pState;
                
                throw new InvalidOperationException(string.Format("Could not find current state: State \"{0}\" not defined", State));
            }
        }

        protected IDictionary<STATES, EventFSMState<STATES, EVENTS>> States
        {
            get { return m_pStates; }
        }

        protected override void StateAdded(FSMState<STATES> pState)
        {
            base.StateAdded(pState);

            // Rejects any state that is not derived from EventFSMState.
            EventFSMState<STATES, EVENTS> pEventState = pState as EventFSMState<STATES, EVENTS>;
            if (pEventState == null)
                throw new InvalidOperationException(string.Format("State not derived from event state class added to event state FSM"));

            m_pStates[pEventState.Identifier] = pEventState;

            pEventState.OnRequestDelayedEvent += pState_OnRequestDelayedEvent;
        }


        void pState_OnRequestDelayedEvent(FSMState<STATES> pState, EVENTS pEvent, int iDelayMs, string sMessage)
        {
            AddDelayedEvent(pState.Identifier, pEvent, iDelayMs, sMessage);
        }

        /// <summary>
        /// Keyed by the requesting state rather than the current one, so the event can only fire
        /// while that state is current.
        /// </summary>
        protected void AddDelayedEvent(STATES pState, EVENTS pEvent, int iDelayMs, string sMessage)
        {
            if (iDelayMs >= 0)
            {
                DebugLog.Info(FMT, "Setting timeout of event state \"{0}\" to {1}ms", pState.ToString(), iDelayMs);

                EventFSMDelayedEvent pEventInfo = new EventFSMDelayedEvent();
                pEventInfo.Event = pEvent;
                pEventInfo.TimeoutMs = iDelayMs;
                pEventInfo.Message = sMessage;

                m_pDelayedEvents[pState] = pEventInfo;
            }
            else
            {
                DebugLog.Info(FMT, "Clearing timeout of event state \"{0}\"", pState.ToString());
                m_pDelayedEvents.Remove(pState);
            }
        }

        protected override void StateTransitionPerformed(STATES pTransitFrom, STATES pTransitTo, string sMessage)
        {
            base.StateTransitionPerformed(pTransitFrom, pTransitTo, sMessage);
            // Dropping the left state's pending event keeps a timeout set during one visit from
            // firing on a later visit to the same state.
            m_pDelayedEvents.Remove(pTransitFrom);
        }

        public override void DoWork()
        {
            EventFSMState<STATES, EVENTS> pState = CurrentState;

            EventFSMDelayedEvent pEventInfo;
            if (m_pDelayedEvents.TryGetValue(pState.Identifier, out pEventInfo))
            {


                // The comparison is strict: with a 500 ms timeout the event fires on the first
                // DoWork after more than 500 ms in the state. The entry is removed before
                // handling, so a timeout the state sets again while handling the event is kept.
                if (pState.StateDurationMs > pEventInfo.TimeoutMs)
                {
                    m_pDelayedEvents.Remove(pState.Identifier);
                    HandleEvent(pState, pEventInfo.Event, pEventInfo.Message);
                }
            }

            // Base work runs afterwards, so a state reached through the event gets its
            // delayed-transition check and its body in this same call.
            base.DoWork();
        }

        /// <summary>
        /// Passes the event to the current state at once; it throws when CurrentState finds no
        /// event state.
        /// </summary>
        public void StateEvent(EVENTS pEvent, string sMessage = "")
        {
            EventFSMState<STATES, EVENTS> pState = CurrentState;
            HandleEvent(pState, pEvent, sMessage);
        }


        /// <summary>
        /// Returning false drops the event before the state sees it.
        /// </summary>
        protected virtual bool HandleStateEvent(EVENTS pEvent, string sMessage)
        {
            return true;
        }

        /// <summary>
        /// HandleStateEvent sees the event first; when it returns true the state handles it, and
        /// the state it returns is moved to and reported through OnStateEventChanged.
        /// </summary>
        private void HandleEvent(EventFSMState<STATES, EVENTS> pState, EVENTS pEvent, string sMessage)
        {
            if (!HandleStateEvent(pEvent, sMessage))
                return;

            STATES pTransitFrom = pState.Identifier;
            STATES pTransitTo = pState.ExecuteEvent(pEvent);
            if (pTransitTo.Equals(pTransitFrom))
                return;

            // OnStateEventChanged reports State, the state actually reached. This can differ from
            // pTransitTo when the exit redirects or the entered state chains on. Nothing is raised
            // when ChangeState refuses, for example for an undefined target.
            if (ChangeState(pTransitTo, sMessage, string.Format("Event \"{0}\"", pEvent)))
                OnStateEventChanged(this, pTransitFrom, State, pEvent, sMessage);
        }

    }
}
