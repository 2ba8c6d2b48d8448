/*
 * Opens a dropdown list below or above a toggle button and keeps the button's caption in step with
 * the chosen element. The base class holds the elements and one presenter per element in the same
 * order, so an element's index is also its presenter's index. Clicking the button hands the
 * presenters to the list, highlights the chosen one, then asks the subclass for a size and a side
 * before the list is shown. A submit from the list toggles the first submitted element and raises
 * Submitted. Dropdown7 picks the side with more free room, and the resizable variant also sets the
 * list's width to that of its widest presenter.
 */
using System;
using System.Linq;
using aux;
using JetBrains.Annotations;
using UnityEngine;
using ralveto.Utility;

namespace ui7
{
    public class Dropdown7<TData, TPresenter> : Dropdown7Base<TData, TPresenter> 
        where TPresenter : class, ui6.IDrawableCustomHeight, ISelectableBehaviour, ui6.IClickable, ui6.ITogglable, IHasCaption 
    {
        private readonly int maxVisibleItems;
        private readonly int crossOffset;
        private readonly RectTransform safeArea;

        public Dropdown7(IDropdown7Button toggleButton, DropdownList7 dropdownList, RectTransform safeArea = null, int maxVisibleItems = -1,
            int crossOffset = 0) 
            : base(toggleButton, dropdownList)
        {
            this.safeArea = safeArea;
            this.maxVisibleItems = maxVisibleItems;
            this.crossOffset = crossOffset;
        }
        
        /// <summary>
        /// Size is worked out first because the side depends on the preferred height compared with
        /// the room around the button.
        /// </summary>
        protected override DropdownHelper.PositioningSide UpdateListSizeAndGetPositioning()
        {
            Vector2Int preferredSize = CalculatePreferredSize();
            (DropdownHelper.PositioningSide positioning, int finalSize) = CalculateFreeVerticalSpace(preferredSize.y);
            dropdownList.SetSize(preferredSize.x, finalSize);
            return positioning;
        }
        
        /// <summary>
        /// Width matches the button's placement area. Height is one UIElementHeight per row, capped
        /// at maxVisibleItems when that is zero or more, and then passed through the list's own
        /// height calculation.
        /// </summary>
        protected virtual Vector2Int CalculatePreferredSize()
        {
            int count = maxVisibleItems >= 0 ? Mathf.Min(maxVisibleItems, dropdownPresenters.Count) : dropdownPresenters.Count;
            int preferredHeight = HelperV5.UIElementHeight * count;
            return new Vector2Int(
                (int)toggleButton.ListPlacementArea.rect.width, 
                dropdownList.CalculateListHeight(preferredHeight)
            );
        }
        
        private  (DropdownHelper.PositioningSide, int) CalculateFreeVerticalSpace(int preferredHeight)
        {
            // Measures the room above and below the placement area against safeArea.
            DropdownOpener.EvalFreeVerticalSpaceAtButton(toggleButton.ListPlacementArea, safeArea, out int heightToTop, out int heightToBottom);

            // Opens upward only when the list does not fit below and there is more room above.
            // With a preferred 300, 200 below and 500 above, it opens up at 300; with 150 above
            // instead, it opens down and shrinks to 200.
            if (preferredHeight >= heightToBottom && heightToBottom < heightToTop)
            {
                return (DropdownHelper.PositioningSide.FreeSpaceOnTop, Mathf.Min(preferredHeight, heightToTop));
            }
            else
            {
                return (DropdownHelper.PositioningSide.FreeSpaceOnBottom, Mathf.Min(preferredHeight, heightToBottom));
            }
        }
        
        protected override void UpdateListPosition(DropdownHelper.PositioningSide positioning)
        {
            // The switch is used only for the calls it makes. Its result is discarded, and an
            // unknown side leaves the list where it is.
            _ = positioning switch
            {
                DropdownHelper.PositioningSide.FreeSpaceOnTop => DropdownOpener.UpdatePositionByRectButtonPreferTop(dropdownList.ViewAreaRectTransform, 
                    toggleButton.ListPlacementArea, safeArea, crossOffset: crossOffset),
                DropdownHelper.PositioningSide.FreeSpaceOnBottom => DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownList.ViewAreaRectTransform, 
                    toggleButton.ListPlacementArea, safeArea, crossOffset: crossOffset),
                _ => (DropdownHelper.PositioningSide?)null
            };
        }
    }

    public abstract class Dropdown7Base<TData, TPresenter>
        where TPresenter : class, ui6.IDrawableCustomHeight, ISelectableBehaviour, ui6.IClickable, ui6.ITogglable, IHasCaption
    {
        protected readonly IDropdown7Button toggleButton;
        protected readonly DropdownList7 dropdownList;

        /// <summary>
        /// Kept as given to Initialize; the lookup of presenters by index relies on it still
        /// matching dropdownPresenters.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<TData> elements;
        private TData toggledElement;
        
        protected readonly System.Collections.Generic.List<TPresenter> dropdownPresenters = new ();

        protected abstract DropdownHelper.PositioningSide UpdateListSizeAndGetPositioning();
        protected abstract void UpdateListPosition(DropdownHelper.PositioningSide positioning);

        protected Dropdown7Base(IDropdown7Button toggleButton, DropdownList7 dropdownList)
        {
            this.toggleButton = toggleButton;
            this.dropdownList = dropdownList;

            toggleButton.Clicked += OnDropdownToggleButtonClicked;

            dropdownList.AddClickArea(toggleButton.ToggleAreaRectTransform);
            dropdownList.ExpandedChanged += OnListExpandedChange;
            dropdownList.ResetOwner += OnResetOwner;
        }

        /// <summary>
        /// Finds the toggled element's index in elements and returns the presenter at that index.
        /// It returns null when nothing is toggled, no elements were given or the element is not
        /// found.
        /// </summary>
        private TPresenter ToggledPresenter
        {
            get
            {
                int index = toggledElement != null && elements != null
                    ? TypeHelperShared.IndexOf(elements, toggledElement)
                    : -1;
                return index < 0 ? null : dropdownPresenters[index];
            }
        }

        public void Initialize(System.Collections.Generic.IReadOnlyList<TData> elements, Func<TData, TPresenter> presenterBuilder,
            TData currentlyToggled = default)
        {
            TypeHelperShared.LogTask("REV-25033");
            
            this.elements = elements;
            toggledElement = currentlyToggled;

            dropdownPresenters.Clear();
            // Builds one presenter per element, in element order, after the old presenters are
            // cleared, so repeated calls do not pile up. A null element list leaves no presenters.
            elements?.ForEach(element => dropdownPresenters.Add(presenterBuilder?.Invoke(element)));
            UpdateToggleButtonTitle(ToggledPresenter);
        }

        public void Toggle(TData element)
        {
            TypeHelperShared.LogTask("REV-25033");
            
            // The element is stored even when it is not in the list; the presenter is then null,
            // and the caption falls back to the placeholder.
            toggledElement = element;

            TPresenter presenter = ToggledPresenter;
            dropdownList.Toggle(presenter);
            UpdateToggleButtonTitle(presenter);
        }

        private void UpdateToggleButtonTitle(TPresenter toggledPresenter)
        {
            if (toggledPresenter != null)
            {
                toggleButton.ShowSelectedText(toggledPresenter.Caption);
            }
            else
            {
                // Without a toggled presenter the button shows its placeholder, passed null here.
                toggleButton.ShowPlaceholderText(null);
            }
        }
        
        public void UpdateToggleButtonTitle()
        {
            UpdateToggleButtonTitle(ToggledPresenter);
        }

        public event Action<TData> Submitted;

        /// <summary>
        /// Only the first submitted index is used. Toggling before raising Submitted means the
        /// caption and highlight already show the new element when listeners run.
        /// </summary>
        private void OnSubmitted(System.Collections.Generic.IEnumerable<int> submittedIndices)
        {
            if (submittedIndices?.Any() != true)
                return;

            int submittedIndex = submittedIndices.First();
            
            // The index comes from the presenters, so elements must still be the list the
            // presenters were built from.
            TData submittedElement = elements[submittedIndex];
            Toggle(submittedElement);
            Submitted?.Invoke(submittedElement);
        }

        /// <summary>
        /// A list that closes while the button still shows as expanded resets only the button, and
        /// does so silently.
        /// </summary>
        private void OnListExpandedChange(bool value)
        {
            if (toggleButton.IsExpanded && !value)
            {
                ResetToggleView();
            }
        }

        /// <summary>
        /// Raised by the list and handled the same way as a collapse: the button is reset silently.
        /// </summary>
        private void OnResetOwner()
        {
            ResetToggleView();
        }

        private void OnDropdownToggleButtonClicked()
        {
            // Each click flips the expanded state the button reports.
            RefreshView(!toggleButton.IsExpanded);
            
            // Clearing the selected object keeps the button from holding UI focus after the click.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        }

        private void RefreshView(bool isExpanded)
        {
            // When expanding, the presenters, highlight, size and position are all set before
            // SetExpanded at the end. Collapsing skips them and only updates the two flags.
            if (isExpanded)
            {
                dropdownList.SetPresenters(dropdownPresenters, OnSubmitted);
                dropdownList.Toggle(ToggledPresenter);

                DropdownHelper.PositioningSide positioning = UpdateListSizeAndGetPositioning();
                UpdateListPosition(positioning);
            }
            
            toggleButton.SetExpanded(isExpanded, false);
            dropdownList.SetExpanded(isExpanded);
        }

        private void ResetToggleView()
        {
            toggleButton.SetExpanded(false, true);
        }
    }
    
    public sealed class Dropdown7WithResizableList<TData, TPresenter> : Dropdown7<TData, TPresenter> 
        where TPresenter : class, ui6.IDrawableCustomHeight, ISelectableBehaviour, ui6.IClickable, ui6.ITogglable, IHasCaption, ui6.IHasPreferredWidth
    {
        public Dropdown7WithResizableList(DropdownToggle7 toggleButton, DropdownList7 dropdownList, 
            RectTransform safeArea = null, int maxVisibleItems = -1, int correctionOffset = 0) 
            : base(toggleButton, dropdownList, safeArea, maxVisibleItems, correctionOffset)
        {
        }

        /// <summary>
        /// Keeps the base height but replaces the width with the widest presenter's preferred
        /// width, truncated to an int. The list can therefore be wider or narrower than the button.
        /// </summary>
        protected override Vector2Int CalculatePreferredSize()
        {
            Vector2Int prefSize = base.CalculatePreferredSize();
            prefSize.x = (int)dropdownPresenters.Max(p => p.PreferredWidth);
            return prefSize;
        }
    }
}
