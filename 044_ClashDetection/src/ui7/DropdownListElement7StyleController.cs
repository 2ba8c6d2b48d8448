/*
 * Chooses the style state of a dropdown list element from its interactable, toggled and hover
 * flags. It recomputes the state whenever any of these flags or the view changes.
 */
using UnityEngine;
using ui6;

namespace ui7
{
    public class DropdownListElement7StyleController : UI7StyleControllerBase
    {
        [SerializeField] private SelectedDropdownListElement7Base selectedDropdownListElement7Base;
        [SerializeField] private InteractableBehaviour interactableBehaviour;
        [SerializeField] private SelectableBehaviour selectableBehaviour;
        [SerializeField] private SimpleHover hoverableBehaviour;

        private void Awake()
        {
            selectedDropdownListElement7Base.ViewRefreshed += RefreshState;
            selectableBehaviour.SelectedChanged += (_, _) => RefreshState();
            interactableBehaviour.InteractableChanged += (_) => RefreshState();
            hoverableBehaviour.IsHover.OnChanged += _ => RefreshState();
        }

        private void OnEnable()
        {
            // Recomputes on enable so the element shows its current flags when it appears.
            RefreshState();
        }

        /// <summary>
        /// Priority runs Disabled, then Selected for a toggled element, then Hover, then Default,
        /// so a toggled, hovered element shows Selected. Separately, the style layer is 1 while the
        /// selectable behaviour reports selection and 0 otherwise.
        /// </summary>
        protected override void RefreshState()
        {
            if (!interactableBehaviour.IsInteractable)
            {
                state = ui7.styles.StatesEnum.Disabled;
            }
            else if (selectedDropdownListElement7Base.IsToggled)
            {
                state = ui7.styles.StatesEnum.Selected;
            }
            else if (hoverableBehaviour.IsHover.Value)
            {
                state = ui7.styles.StatesEnum.Hover;
            }
            else
            {
                state = ui7.styles.StatesEnum.Default;
            }
            
            styleLayer = selectableBehaviour.IsSelected ? 1 : 0;
            
            RefreshStyle();
        }
    }
}
