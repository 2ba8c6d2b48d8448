/*
 * Turns the hover and interactable flags delivered to its Refresh override into a change event:
 * each call stores them and raises OnStateChanged only if either differs, so aggregators recompute
 * only on real changes.
 */
using UnityEngine;

namespace ui6.styles
{
    public class SelectableStateProvider : BaseSelectableStyleController6
    {
        public bool IsHover => isHover;
        public event System.Action OnStateChanged;
        
        [SerializeField] private bool isHover;
        [SerializeField] private bool isInteractable;

        /// <summary>
        /// Inspector edits always raise the event, letting aggregators pick up hand-set values.
        /// </summary>
        private void OnValidate()
        {
            OnStateChanged?.Invoke();
        }

        protected override void Refresh(bool isHover, bool isInteractable)
        {
            bool isChanged = false;
            if (this.isHover != isHover)
            {
                this.isHover = isHover;
                isChanged = true;
            }

            if (this.isInteractable != isInteractable)
            {
                this.isInteractable = isInteractable;
                isChanged = true;
            }

            if (isChanged)
            {
                OnStateChanged?.Invoke();
            }
        }
    }
}
