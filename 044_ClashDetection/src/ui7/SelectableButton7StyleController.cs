/*
 * Maps a selectable button's interactable, hover and selected flags onto styles. The state comes
 * from interactable and hover only, while selection picks style layer 1 instead of 0, so selected
 * and unselected buttons can style each state differently.
 */
using ui7.styles;
using UnityEngine;
using ui6;

namespace ui7
{
    public class SelectableButton7StyleController : UI7StyleControllerBase
    {
        [SerializeField] private InteractableBehaviour interactableBehaviour;
        [SerializeField] private SelectableBehaviour selectableBehaviour;
        [SerializeField] private SimpleHover hoverableBehaviour;
        /// <summary>
        /// Mirror of the selected flag: RefreshState copies it from SelectableBehaviour, and
        /// OnValidate uses it to preview the selected layer in the editor.
        /// </summary>
        [SerializeField] private bool isSelected;

        private void Awake()
        {
            selectableBehaviour.SelectedChanged += (_, _) => RefreshState();

            interactableBehaviour.InteractableChanged += _ => RefreshState();

            hoverableBehaviour.IsHover.OnChanged += _ => RefreshState();


            RefreshState();
        }

        protected override void OnValidate()
        {
            styleLayer = isSelected ? 1 : 0;
            base.OnValidate();
        }

        private void OnEnable()
        {
            RefreshState();
        }

        protected override void RefreshState()
        {
            isSelected = selectableBehaviour.IsSelected;

            //order of ifs is important
            if (!interactableBehaviour.IsInteractable)
            {
                // Disabled wins over hover, so a hovered disabled button stays Disabled; selection
                // never changes the state, only the layer.
                state = StatesEnum.Disabled;
            }
            else if (hoverableBehaviour.IsHover.Value)
            {
                state = StatesEnum.Hover;
            }
            else
            {
                state = StatesEnum.Default;
            }

            styleLayer = isSelected ? 1 : 0;

            RefreshStyle();
        }
    }
}
