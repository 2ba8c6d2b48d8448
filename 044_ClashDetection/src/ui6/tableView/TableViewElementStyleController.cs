/*
 * Drives a table element's style from three inputs: hover across one or more SimpleHover
 * behaviours, interactability, and selection. Any change to these inputs recomputes the state and
 * the style layer, then calls RefreshStyle. Register lets other views join both the hover set and
 * the set of controllers being styled.
 */
namespace ui6.tableView
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using ui7.styles;

    public class TableViewElementStyleController : ui7.UI7StyleControllerBase
    {
        /// <summary>
        /// True while any registered hover behaviour is hovered.
        /// </summary>
        private IsHoveredProp hoverProp = new();

        [SerializeField]
        private SimpleHover hoverableBehaviour;
        [SerializeField]
        private ui7.InteractableBehaviour interactableBehaviour;
        [SerializeField]
        private ui7.SelectableBehaviour selectableBehaviour;
        /// <summary>
        /// Serialized so that OnValidate can preview the selected layer in the editor; at runtime
        /// RefreshState overwrites it from selectableBehaviour.
        /// </summary>
        [SerializeField]
        private bool isSelected;

        void Awake()
        {
            // The element's own hover is added before the subscriptions, and Add refreshes the
            // value at once.
            hoverProp.Add(hoverableBehaviour);

            hoverProp.OnChanged += _ => RefreshState();
            interactableBehaviour.InteractableChanged += _ => RefreshState();
            selectableBehaviour.SelectedChanged += (_, _) => RefreshState();

            // Applies the initial style, because no change event has fired yet.
            RefreshState();
        }

        protected override void OnValidate()
        {
            styleLayer = isSelected ? 1 : 0;
            base.OnValidate();
        }

        public void Register(SimpleHover hoverableBeh, System.Collections.Generic.IReadOnlyList<ui7.styles.BaseStyleController> styleControllers)
        {
            hoverProp.Add(hoverableBeh);
            controllers.AddRange(styleControllers);
            // The new controllers receive the current state at once, since they missed earlier
            // RefreshStyle calls.
            foreach (var controller in styleControllers)
            {
                controller.Refresh(state, styleLayer);
            }
        }

        protected override void RefreshState()
        {
            isSelected = selectableBehaviour.IsSelected;
            // Layer 1 is used while selected and layer 0 otherwise, independent of the state
            // chosen below.
            styleLayer = isSelected ? 1 : 0;

            // The state is chosen in priority order: Disabled, then Hover, then Normal. A hovered
            // but non-interactable element is therefore Disabled.
            if (!interactableBehaviour.IsInteractable)
            {
                state = StatesEnum.Disabled;
            }
            else if (hoverProp.Value)
            {
                state = StatesEnum.Hover;
            }
            else
            {
                state = StatesEnum.Normal;
            }

            RefreshStyle();
        }

        private class IsHoveredProp : EventedProperty<bool>
        {
            /// <summary>
            /// Add does not check for duplicates, and Remove drops a single entry.
            /// </summary>
            private List<SimpleHover> hoverableBehaviours = new();

            public void Add(SimpleHover behaviour)
            {
                this.hoverableBehaviours.Add(behaviour);
                behaviour.IsHover.OnChanged += HoverChangedHandler;
                Refresh();
            }

            public void Remove(SimpleHover behaviour)
            {
                this.hoverableBehaviours.Remove(behaviour);
                behaviour.IsHover.OnChanged -= HoverChangedHandler;
                Refresh();
            }

            private void HoverChangedHandler(bool value)
            {
                Refresh();
            }

            private void Refresh()
            {
                // With no behaviours registered, Any returns false, so the element counts as not
                // hovered.
                Value = hoverableBehaviours.Any(behaviour => behaviour.IsHover.Value);
            }
        }
    }
}
