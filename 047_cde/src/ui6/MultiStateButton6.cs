/*
 * Wraps a Unity Button with an integer state kept in both an EventedProperty and the public
 * State__ field, and exposes the button's click event and interactable flag.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6
{
    [RequireComponent(typeof(UnityEngine.UI.Button))]
    public class MultiStateButton6: MonoBehaviour
    {
        [SerializeField] UnityEngine.UI.Button button;

        public EventedProperty<int> stateProp { get; private set; }

        /// <summary>
        /// Runs when the component is created, so stateProp exists and holds 0 before any SetState
        /// call.
        /// </summary>
        MultiStateButton6() 
        {
            stateProp = new EventedProperty<int>(0);
        }

        public Button.ButtonClickedEvent OnClick => button.onClick;
        
        public int State__;

        public void SetState(int state)
        {
            stateProp.Value = state;
            // Both copies are written so readers of either see the same state.
            State__ = state;
        } 

        public void SetInteractable(bool isInteractable)
        {
            button.interactable = isInteractable;
        }

        public UnityEngine.UI.Button GetAreaForHotKey() => button;
    }
}
