/*
 * Expandable drop-down built from an expand button and a radio group of items. Clicking the button
 * toggles Expanded after a short delay, while picking an item or clicking outside collapses it.
 * Changes only set a refresh flag, and LateUpdate turns it into one Refresh per frame while the
 * box is visible.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Area))]
    public class ComboBox : MonoBehaviour
    {
        bool _expanded;

        [SerializeField] protected Area expandButton;
        [SerializeField]
        private RadioGroup itemsGroup;
        Area Container;

        public event Action<bool /*_expanded*/> OnExpandedChanged;
        /// <summary>
        /// OnExpandedChanged fires only when the value really changes.
        /// </summary>
        public bool Expanded
        {
            set
            {
                if (_expanded == value)
                    return;
                
                _expanded = value;
                OnExpandedChanged?.Invoke(_expanded);
            }
            get => _expanded;
        }

        public RadioGroup Items => itemsGroup;

        protected virtual void Awake()
        {
            Container = GetComponent<Area>();
        }

        public bool IsVisible => UIHelper.IsVisible(transform);

        protected virtual void Start()
        {
            // No-op handlers make IsClicksHandlerPresent true on the items area, so it queues its
            // mouse events like any clickable area.
            itemsGroup.Holder.clickCallback += () => { };
            itemsGroup.Holder.clickCallbackWithDetails += details => { };
            itemsGroup.Holder.doubleClickCallback += () => { };
            itemsGroup.Holder.OnExternalClick += () =>
            {
                if (IsExternalClick)
                {
                    Expanded = false;
                }
            };

            itemsGroup.OnItemWasClicked += id => { Expanded = false; };
            itemsGroup.OnSelectedItemWasChanged += id => { FireRefreshRequest(); };

            // The toggle lands 0.2 s after the click, not in the same frame.
            expandButton.clickCallback += () => { StartCoroutine(ToggleWithDelay( 0.2f)); };
            OnExpandedChanged += expanded => { FireRefreshRequest(); };
        }

        public virtual bool Interactable { set => Passive = !value; }

        public bool Passive { set => Container.Passive = value; }
        public bool Blocked { set => Container.Blocked = value; }

        IEnumerator ToggleWithDelay(float delay = 0.0f)
        {
            yield return new WaitForSeconds(delay);

            Expanded = !Expanded;
        }

        public void Repaint() => Refresh();

        protected virtual void Refresh()
        {
            // The items area is shown only while expanded.
            itemsGroup.Holder.setEnabled(Expanded);
            itemsGroup.FireRefreshRequest();
        }

        bool doesNeedRefrsh;

        public void FireRefreshRequest() => doesNeedRefrsh = true;

        protected virtual bool IsExternalClick
        {
            get
            {
                // Counts only a fresh left or right press with the middle button not pressed,
                // whose position lies outside both the items rect and the expand button rect.
                if ((!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) || Input.GetMouseButtonDown(2)) return false;
                if(Event.current == null) return false;
                if (Items.Holder.rect.Contains(Event.current.mousePosition)) return false;
                if (expandButton.rect.Contains(Event.current.mousePosition)) return false;

                return true;
            }
        }

        protected virtual void LateUpdate()
        {
            // While hidden the flag stays set, so a pending refresh runs once the box is visible
            // again.
            if (!IsVisible)
            {
                return;
            }
            
            if (doesNeedRefrsh)
            {
                doesNeedRefrsh = false;
                Refresh();
            }
        }
    }
}
