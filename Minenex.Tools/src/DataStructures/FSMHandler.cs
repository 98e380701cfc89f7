/*
 * Runs a set of state machines under IDs and keeps an index from each state to the machines
 * currently in it, so lookups by state need no scan. Add registers a machine, files it under its
 * initial state and subscribes to its OnStateChanged before starting it, so a transition made
 * during start already moves it in the index. Each later transition arrives through
 * FSM_OnStateChanged, which moves the machine between index sets before raising the handler's own
 * OnStateChanged. DoWork drives all machines in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.DataStructures
{
    public class FSMHandler<ID, FSM, STATES>
        where FSM : Minenex.Tools.DataStructures.FSM<STATES>
    {
        private string m_sName;

        public event Action<FSMHandler<ID, FSM, STATES>, Minenex.Tools.DataStructures.FSM<STATES>, STATES, STATES, string> OnStateChanged = (a, b, c, d, e) => { };

        private BiMap<ID, FSM> m_pStateMachines = new BiMap<ID, FSM>();

        /// <summary>
        /// Each registered machine is kept in the set of its current state. Sets stay in the
        /// dictionary once created, even when empty.
        /// </summary>
        private Dictionary<STATES, HashSet<FSM>> m_pCurrentStates = new Dictionary<STATES, HashSet<FSM>>();

        public FSMHandler()
        {
            m_sName = "FSMHandler";
        }

        public FSMHandler(string sName)
        {
            m_sName = sName;
        }

        public bool Contains(ID pId)
        {
            return m_pStateMachines.ContainsKey(pId);
        }
        public bool Contains(FSM pFSM)
        {
            return m_pStateMachines.ContainsValue(pFSM);
        }

        /// <summary>
        /// Replaces a different machine under the same ID, and returns false when that same
        /// instance is already there.
        /// </summary>
        public bool Set(ID pId, FSM pFSM, STATES pInitialState)
        {
            if (pFSM == null)
                throw new ArgumentNullException("pFSM");

            FSM pFSMExisting;
            if (m_pStateMachines.TryGetByKey(pId, out pFSMExisting))
            {
                if (pFSM == pFSMExisting)
                    return false;

                Remove(pId);
            }

            return Add(pId, pFSM, pInitialState);
        }

        public bool Add(ID pId, FSM pFSM, STATES pInitialState)
        {
            if (pFSM == null)
                throw new ArgumentNullException("pFSM");

            FSM pFSMExisting;
            if (m_pStateMachines.TryGetByKey(pId, out pFSMExisting))
            {
                // The same ID with the same instance returns false; with a different instance it
                // throws.
                if(pFSM != pFSMExisting)
                    throw new InvalidOperationException("Cannot add state machine: State machine ID already added together with another state machine");
                
                return false;
            }

            // The initializer's no-op handler makes 1 the count for a machine with no listeners. A
            // higher count means other code already listens and could run before the index update.
            if (pFSM.OnStateChangedSubscriberCount() > 1)
                throw new InvalidOperationException("No previous listeners to event FSM.OnStateChanged is allowed. Listeners executed before the FSMHandler can alter the state and mess up caching. Preferably use FSMHandler.OnStateChanged instead!");

            m_pStateMachines.Add(pId, pFSM);
            // This must happen before Start: a transition during Start raises OnStateChanged, and
            // FSM_OnStateChanged throws if the machine is not in the set of the state it leaves.
            AddToState(pFSM, pInitialState);

            pFSM.OnStateChanged += FSM_OnStateChanged;

            // Start throws if the machine was already started.
            pFSM.Start(pInitialState);

            return true;
        }
        public bool Remove(ID pId)
        {
            if (!m_pStateMachines.ContainsKey(pId))
                return false;

            FSM pFSM = m_pStateMachines[pId];
            pFSM.OnStateChanged -= FSM_OnStateChanged;

            // Removes the machine from the set of its current State, which is where it is kept.
            RemoveFromState(pFSM, pFSM.State);
            
            return m_pStateMachines.RemoveByKey(pId);
        }

        public void DoWork()
        {
            foreach (FSM pFSM in m_pStateMachines.Values)
                pFSM.DoWork();

        }

        /// <summary>
        /// Returns the live internal set, so it reflects later transitions. Enumerating it while
        /// DoWork changes states can throw.
        /// </summary>
        public IEnumerable<FSM> GetFSMByState(STATES pState)
        {
            if (!m_pCurrentStates.ContainsKey(pState))
                return new FSM[] { };

            return m_pCurrentStates[pState];
        }

        /// <summary>
        /// Collects into a new set, so a state listed twice still yields each machine once.
        /// </summary>
        public IEnumerable<FSM> GetFSMByState(params STATES[] pStates)
        {
            HashSet<FSM> pResult = new HashSet<FSM>();
            foreach (STATES pState in pStates)
            {
                if (!m_pCurrentStates.ContainsKey(pState))
                    continue;

                foreach (FSM m in m_pCurrentStates[pState])
                    pResult.Add(m);
            }

            return pResult;
        }

        public int GetFSMCountByState(STATES pState)
        {
            if (!m_pCurrentStates.ContainsKey(pState))
                return 0;

            return m_pCurrentStates[pState].Count;
        }

        /// <summary>
        /// Sums the count for each listed state, so a state listed twice is counted twice: passing
        /// (A, A) with 3 machines in A gives 6.
        /// </summary>
        public int GetFSMCountByState(params STATES[] pStates)
        {
            int iCount = 0;
            foreach (STATES pState in pStates)
            {
                if (!m_pCurrentStates.ContainsKey(pState))
                    continue;

                iCount += m_pCurrentStates[pState].Count;
            }

            return iCount;
        }


        private void FSM_OnStateChanged(Minenex.Tools.DataStructures.FSM<STATES> pFSM, STATES pTransitFrom, STATES pTransitTo, string sMessage)
        {
         
            // A failed remove or add means the index no longer matches the machine, so both cases
            // throw.
            bool bRemoved = RemoveFromState(pFSM as FSM, pTransitFrom);
            if (!bRemoved)
                throw new InvalidOperationException(string.Format("Failed to remove \"{0}\" from state \"{1}\"", pFSM, pTransitFrom));

            bool bAdded = AddToState(pFSM as FSM, pTransitTo);
            if (!bAdded)
                throw new InvalidOperationException(string.Format("Failed to add \"{0}\" to state \"{1}\"", pFSM, pTransitTo));
            // Raised after the index update, so listeners already see the machine in its new set.
            OnStateChanged(this, pFSM, pTransitFrom, pTransitTo, sMessage);
        }

        private bool AddToState(FSM pFSM, STATES pState)
        {
            if (!m_pCurrentStates.ContainsKey(pState))
                m_pCurrentStates[pState] = new HashSet<FSM>();

            return m_pCurrentStates[pState].Add(pFSM);
        }

        private bool RemoveFromState(FSM pFSM, STATES pState)
        {
            if (!m_pCurrentStates.ContainsKey(pState))
                return false;

            return m_pCurrentStates[pState].Remove(pFSM);
        }

        private string FMT(string sMessage)
        {
            return string.Format("{0}: {1}", m_sName, sMessage);
        }

    }
}
