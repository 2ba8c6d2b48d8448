/*
 * Drives a context-menu dropdown in which a toggle button opens a supplied list sized to its
 * options, and picking an option runs that option's action. Initialize converts each element into
 * list options and wraps their actions so the picked index is remembered. A button click then
 * sizes, fills, shows and positions the list, or closes it if the button is already expanded. The
 * list's own collapse is watched so that the button's state stays matched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui7
{
    public class ContextMenuDropdown7<T> {
        private readonly IContextMenu7Button toggleButton;
        private readonly ContextMenuDropdownList7 dropdownList;
        private readonly int maxVisibleItems;
        private readonly bool openFromLeftSide;

        private readonly List<ContextMenuDropdownListElement7Options> dropdownOptions = new();
        private readonly List<T> elements = new();

        /// <summary>
        /// True from the moment this instance opens the list until an option is picked or the list
        /// collapses.
        /// </summary>
        private bool isOwningAList;
        /// <summary>
        /// Passed to the list only when highlightSelection was true at Initialize. It is not reset
        /// by Initialize.
        /// </summary>
        private int indexOfCurrentlyToggled;
        private bool useToggleIndex = false;

        public ContextMenuDropdown7(IContextMenu7Button toggleButton, ContextMenuDropdownList7 dropdownList, 
            bool openFromLeftSide = false, int maxVisibleItems = -1)
        {
            this.toggleButton = toggleButton;
            this.dropdownList = dropdownList;
            this.maxVisibleItems = maxVisibleItems;
            this.openFromLeftSide = openFromLeftSide;

            toggleButton.Clicked += OnDropdownToggleButtonClicked;

            dropdownList.ExpandedChanged += OnListExpandedChange;
            dropdownList.AddClickArea(toggleButton.ButtonAreaRectTransform);
        }

        /// <summary>
        /// An element that is not in the list gives index -1, and the bounds check in the private
        /// overload ignores it.
        /// </summary>
        public void Toggle(T element)
        {
            int indexOfElement = elements.IndexOf(element);
            Toggle(indexOfElement);
        }
        
        private void Toggle(int index)
        {
            if (index < 0 || index >= dropdownOptions.Count)
            {
                return;
            }

            indexOfCurrentlyToggled = index;
        }

        public void Initialize(List<T> elements, Func<T, ContextMenuDropdownListElement7Options> conversionFunc, 
            bool highlightSelection = false, int defaultElementIndex = -1)
        {
            dropdownOptions.Clear();
            this.elements.Clear();

            useToggleIndex = highlightSelection;

            for (int i = 0; i < elements.Count; i++)
            {
                T element = elements[i];
                
                ContextMenuDropdownListElement7Options converted = conversionFunc.Invoke(element);

                // The caller's action is kept and run last, so the picked index is stored before
                // the caller's own action runs.
                Action initialAction = converted.Action;
                // A copy of the loop variable is captured so that each wrapper refers to its own
                // position rather than the final value of i.
                int capturedIndex = i;
                converted.Action = () =>
                {
                    Toggle(capturedIndex);
                    OnOptionClicked(capturedIndex);

                    initialAction?.Invoke();
                };
                
                dropdownOptions.Add(converted);
                this.elements.Add(element);
            }
            
            if (defaultElementIndex >= 0)
            {
                // Applied after the loop because Toggle ignores indices beyond the options already
                // added. A value of -1, or an index out of range, leaves the earlier value in
                // place.
                Toggle(defaultElementIndex);
            }
        }

        private void OnOptionClicked(int capturedIndex)
        {
            if (!isOwningAList)
            {
                return;
            }
            
            Toggle(capturedIndex);
            isOwningAList = false;
        }

        /// <summary>
        /// When the list closes while the button still shows as expanded, the button is collapsed
        /// silently and this instance gives up ownership.
        /// </summary>
        private void OnListExpandedChange(bool value)
        {
            if (toggleButton.IsExpanded && !value)
            {
                toggleButton.SetExpanded(false, true);
                isOwningAList = false;
            }
        }
        
        private void OnDropdownToggleButtonClicked()
        {
            // A second click on an expanded button closes both the button and the list and skips
            // the rest.
            if (toggleButton.IsExpanded)
            {
                toggleButton.SetExpanded(false, false);
                dropdownList.SetExpanded(false);
                return;
            }

            // A list that is already open is closed before it is refilled for this dropdown.
            if (dropdownList.IsExpanded)
            {
                dropdownList.SetExpanded(false);
            }

            // Height is one UIElementHeight per visible row. With maxVisibleItems 5 and 8 options
            // there are five rows; with the default of -1 every option gets a row. The clamp keeps
            // the height from going negative.
            int preferredListHeight = Mathf.Clamp(HelperV5.UIElementHeight * (maxVisibleItems >= 0 
                ? Mathf.Min(maxVisibleItems, dropdownOptions.Count) 
                : dropdownOptions.Count),0, int.MaxValue);
            
            float maxWidth = 0;
            
            // Width is the widest option as measured by the list, so the list fits its widest
            // option.
            for (int i = 0; i < dropdownOptions.Count; i++)
            {
                ContextMenuDropdownListElement7Options dropdownOption = dropdownOptions[i];
                maxWidth = Mathf.Max(maxWidth, dropdownList.GetPreferredWidthOfElement(dropdownOption));
            }
            
            int listHeight = dropdownList.CalculateListHeight(preferredListHeight);

            dropdownList.SetSize(maxWidth, listHeight);
            dropdownList.SetOptions(dropdownOptions);
            dropdownList.SetExpanded(true);
            toggleButton.SetExpanded(true, false);
            
            if (useToggleIndex)
            {
                dropdownList.Toggle(indexOfCurrentlyToggled);
            }

            // Marks this instance as the one that opened the list; OnOptionClicked acts only while
            // this is true.
            isOwningAList = true;

            if (openFromLeftSide)
            {
                DropdownOpener.UpdatePositionByRectButtonPreferBottomLeft(dropdownList.ViewAreaRectTransform, 
                    toggleButton.ListPlacementArea);
            }
            else
            {
                DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownList.ViewAreaRectTransform, 
                    toggleButton.ListPlacementArea);
            }

            // Clearing the selected object keeps the toggle button from staying focused after the
            // click.
            EventSystem.current.SetSelectedGameObject(null);
        }
    }
}
