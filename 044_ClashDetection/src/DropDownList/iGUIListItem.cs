/*
 * Turns one child object of a drop-down list into a selectable entry. Awake caches the required
 * toggle button and routes its clicks through Action to the list manager, and Initialize then
 * fills in the entry's Id and label.
 */
using UnityEngine;
using iGUI;

namespace DropDownList
{
    [RequireComponent(typeof(iGUIToggleButtonExtented))]
    public class iGUIListItem : MonoBehaviour
    {
        public string Id { get; private set; }
    
        private iGUIToggleButtonExtented button;
        public iGUIListManager controller;
    
        void Awake()
        {
            button = GetComponent<iGUIToggleButtonExtented>();
            button.clickCallback += clickCallBack;
        }
    
        /// <summary>
        /// Needs Awake to have run so button is set. The object is renamed to the index padded to
        /// three digits plus the Id, so index 7 with Id "A" gives "007.A", and names sort in list
        /// order.
        /// </summary>
        public void Initialize(string _id, int index)
        {
            Id = _id;
            name = $"{index:000}.{Id}";
            button.label.text = Id;
        }
    
        public void Select()
        {
            button.CurrentState = 1;
        }
    
        public void UnSelect()
        {
            button.CurrentState = 0;
        }
    
        /// <summary>
        /// Without a controller, clicks do nothing.
        /// </summary>
        public void Action()
        {
            if (controller == null)
            {
                return;
            }
            controller.ProcessItem(this);
        }
    
        private void clickCallBack(iGUIElement caller)
        {
            Action();
        }
    }
}
