/*
 * Base view for a dropdown list element that tracks two flags. Toggled is set by Toggle; selected
 * is held by a second selectable behaviour on the same object. Hovering becomes selection unless a
 * subscribed checker refuses, and every change raises ViewRefreshed for style listeners.
 */
using System;
using System.Linq;
using UnityEngine;
using ralveto.Utility;
using ui6;

namespace ui7
{
    public class SelectedDropdownListElement7Base : ui6.BaseView5, ISelectableBehaviour, ui6.IHasSelectedState, ui6.ITogglable, ui6.IHasToggleState
    {
        private ISelectableBehaviour selectableBehaviour;
        private SimpleHover hoverableBehaviour;

        public event Action ViewRefreshed;
        public event Action<ISelectableBehaviour, bool> SelectedChanged;
        public event Func<bool> ShouldRedirectHoveredToSelectedChecker;

        public bool IsToggled { get; private set; }

        public bool IsSelected
        {
            get
            {
                if (selectableBehaviour == null) return false;
                return selectableBehaviour.IsSelected;
            }
        }

        protected virtual void Awake()
        {
            // The element itself implements ISelectableBehaviour, so it is excluded to reach the
            // other component on the same object.
            selectableBehaviour =
                GetComponents<ISelectableBehaviour>().FirstOrDefault(selectable => selectable != this);
            if (selectableBehaviour != null) selectableBehaviour.SelectedChanged += OnSelectedChange;

            hoverableBehaviour = GetComponents<SimpleHover>().FirstOrDefault();
            if (hoverableBehaviour != null) hoverableBehaviour.IsHover.OnChanged += RedirectHoverToPassiveSelection;
        }

        public void SetHeight(float height)
        {
            thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// Re-raises the change with this element as the sender.
        /// </summary>
        private void OnSelectedChange(ISelectableBehaviour a, bool isSelected)
        {
            SelectedChanged?.Invoke(this, isSelected);
        }

        private void RedirectHoverToPassiveSelection(bool hovered)
        {
            // With no checker subscribed, hover always becomes selection. When the checker returns
            // false, the hover state is reset instead.
            if (ShouldRedirectHoveredToSelectedChecker?.Invoke() ?? true)
                SetSelected(hovered);
            else
                hoverableBehaviour?.Reset(true);
        }

        public virtual void SetSelected(bool state, bool silent = false)
        {
            // Deselecting also resets the hover behaviour, and the silent flag is passed through.
            if (!state)
                hoverableBehaviour?.Reset(silent);

            selectableBehaviour?.SetSelected(state, silent);
            
            ViewRefreshed?.Invoke();
        }

        public void Toggle(bool state)
        {
            IsToggled = state;
            ViewRefreshed?.Invoke();
        }
    }
}
