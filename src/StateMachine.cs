using System;
using System.Collections.Generic;

namespace Asteroids
{
    /// <summary>
    ///  Simple state machine class.
    /// </summary>
    public class State<T>
    {
        /// <summary>
        /// Either callback may be null; the machine checks before invoking.
        /// </summary>
        internal readonly Action OnEnter;
        internal readonly Action OnExit;
        internal readonly List<Transition<T>> Transitions = new List<Transition<T>>();

        public State(string name, T tag, Action onEnter = null, Action onExit = null)
        {
            OnEnter = onEnter;
            OnExit = onExit;
            Name = name;
            Tag = tag;
        }

        public string Name
        {
            get;
            private set;
        }
        public T Tag
        {
            get;
            set;
        }

        /// <summary>
        /// Transitions are tested in the order added; the first whose condition is true wins.
        /// </summary>
        public void AddTransition(State<T> nextState, Func<bool> condition)
        {
            Transitions.Add(new Transition<T>(nextState, condition));
        }
    }

    internal class Transition<T>
    {
        internal readonly Func<bool> Condition;
        internal readonly State<T> NextState;

        internal Transition(State<T> nextState, Func<bool> condition)
        {
            NextState = nextState;
            Condition = condition;
        }
    }

    public class StateMachine<T>
    {
        public StateMachine(State<T> currentState)
        {
            CurrentState = currentState;
        }

        public State<T> CurrentState
        {
            get;
            private set;
        }

        /// <summary>
        /// Update logic for the state machine
        /// </summary>
        public void Update()
        {
            // Collate the transitions until we move to a state that
            // doesn't want to transition any more.
            while (MoveToNext());
        }

        /// <summary>
        /// Moves the machine to the next state if there is
        /// a valid transition from the current state.
        /// </summary>
        /// <returns>True if the state was changed, false if not.</returns>
        private bool MoveToNext()
        {
            // Changes state on the first true condition only, running OnExit of the old state
            // before OnEnter of the new.
            for (int i = 0; i < CurrentState.Transitions.Count; ++i)
            {
                Transition<T> t = CurrentState.Transitions[i];
                if (t.Condition())
                {
                    // Call exit method
                    if (CurrentState.OnExit != null)
                        CurrentState.OnExit();

                    // Move to next state
                    CurrentState = t.NextState;

                    // Call entry method
                    if (CurrentState.OnEnter != null)
                        CurrentState.OnEnter();

                    // Returning true makes Update test again from the new state, so chains resolve
                    // in one Update; conditions that stay true in a cycle loop forever.
                    return true;
                }
            }
            return false;
        }
    }
}
