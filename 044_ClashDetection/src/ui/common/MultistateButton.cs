/*
 * An Element that carries an integer state for style controllers to follow. CurrentState raises
 * CurrentStateChanged only when the value really changes. CurrentStateSilent and Reset write the
 * field without notifying anyone.
 */
namespace ui.common
{
    using System;
    using UnityEngine;

    [ExecuteInEditMode]
    public class MultistateButton : Element
    {
        [SerializeField]
        private int _currentState;

        public int CurrentState
        {
            get
            {
                return this._currentState;
            }
            set
            {
                if (this._currentState == value)
                {
                    return;
                }

                this.CurrentStateSilent = value;
                this.CurrentStateChanged?.Invoke(this._currentState);
            }
        }

        public virtual void Reset()
        {
            // Returns to state 0 without raising CurrentStateChanged, so a
            // MultistateStyleController following this button keeps its old state until the next
            // notified change.
            this._currentState = 0;
        }
        
        public int CurrentStateSilent
        {
            set
            {
                this._currentState = value;
            }
        }
        public event Action<int> CurrentStateChanged;

        /// <summary>
        /// The online indicator's states (AccountToolbar): offline (the reset state), internet only,
        /// signed in to the server over the internet.
        /// </summary>
        public enum State { OfflineMode, WAN, ServerAndWAN }
    }
}
