/*
 * Sets a menu row's visual state and passes it to each child colour controller. The state is
 * Disabled when the row is not interactable, otherwise Pressed when it is passively selected,
 * otherwise Default. It is recomputed on Awake, on enable and whenever interactability changes.
 */
using UnityEngine;
using ui7.dropdown;
using AppProfiler;

namespace Split
{
    public class SplitContextMenuItemStyleController : ui7.UI7StyleControllerBase
    {
        [SerializeField]
        private ui7.InteractableBehaviour interactableBehaviour;
        
        [SerializeField]
        private DropdownElement7ColorController[] elementStyleControllers;
 
        
        private bool isPassiveSelected;

        private void Awake()
        {
            interactableBehaviour.InteractableChanged += _ =>
            {
                RefreshState(); 
            };

            RefreshState();
        }
        
        private void OnEnable()
        {
            RefreshState();
        }

        protected override void RefreshState()
        {
            if (!interactableBehaviour.IsInteractable)
            {
                state = ui7.styles.StatesEnum.Disabled;
            }
            else if (isPassiveSelected)
            {
                state = ui7.styles.StatesEnum.Pressed;
            }
            else
            {
                state = ui7.styles.StatesEnum.Default;
            }
            
            RefreshStyle();
        }
        
        public void SetIsPassiveSelected(bool isPassiveSelected)
        {
            // The flag is always stored, but with no child controllers the refresh is skipped and
            // the new state waits for the next RefreshState.
            this.isPassiveSelected = isPassiveSelected;
            
            if(aux.ListUtil.IsNullOrEmpty(elementStyleControllers)) return;
            
            RefreshState();
        }

        protected override void RefreshStyle()
        {
            base.RefreshStyle();

            // Each child receives the same state with the Normal dropdown style.
            foreach (var elementStyleController in elementStyleControllers)
            {
                elementStyleController.RefreshStyle(state, DropdownOptions.StyleEnum.Normal);
            }
        }
        

        [ContextMenu("Collect dropdown style controllers")]
        private void CollectStyleControllers()
        {
            elementStyleControllers = GetComponentsInChildren<DropdownElement7ColorController>();
        }
    }
}
