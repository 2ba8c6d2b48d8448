/*
 * Holds a single current state and switches between states. ChangeStateTo ends the current state,
 * builds the next one from the factory and starts it. A change requested while another change is
 * in progress is logged as an error but still goes ahead.
 */
using UnityEngine;

namespace documents.v2 {
    public class StateMachine<STATE> where STATE : StateMachineStateBase
    {
        private STATE currentState;
        public STATE CurrentState => currentState;

        /// <summary>
        /// Set only between ending the old state and building the new one, so only a change started
        /// within that span is reported as recursive.
        /// </summary>
        private bool isChangingState;

        public void ChangeStateTo(System.Func<STATE> stateGetter)
        {
            if (isChangingState == true)
            {
                Debug.LogError("Change ISectionMode recursive");
            }
            isChangingState = true;
            currentState?.End();

            // The factory runs after the old state has ended. It must not return null, because
            // Start is called on the result.
            currentState = stateGetter();
            // Cleared before Start, so a new state's Start may itself request a change without the
            // error being logged.
            isChangingState = false;
            currentState.Start();
        }
    }

    public abstract class StateMachineStateBase
    {
        public abstract void Start();
        public abstract void End();
    }
}
