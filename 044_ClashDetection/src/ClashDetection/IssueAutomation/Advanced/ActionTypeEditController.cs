/*
 * Lets a caller ask for one action type through the picker dropdown and get a single answer back.
 * OpenEdit stores the caller's callback, expands the dropdown and places it next to the button
 * that opened it. If the user picks an item, the callback receives true and that item, and then
 * the dropdown collapses. If the dropdown collapses any other way, the callback receives false and
 * Unknown. The callback is cleared after it runs, so each OpenEdit reports at most once. Input
 * handling and logging pass through to the dropdown's IToggleConsumer side.
 */
using System;
using input2;
using UnityEngine;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class ActionTypeEditController : IEditController, IToggleConsumer
    {
        private readonly ActionTypePickerDropdown view;
        private Action<bool, AdvancedAutomationActionType> callback;

        public ActionTypeEditController(ActionTypePickerDropdown view)
        {
            this.view = view;
            
            this.view.OnExpandedChanged += View_OnExpandedChanged;
            this.view.OnUserSelectedItem += View_OnUserSelectedItem;
        }

        public void OpenEdit(RectTransform openBtnTransform, Action<bool, AdvancedAutomationActionType> callback)
        {
            // A second OpenEdit before the first one finishes replaces the pending callback, and
            // the replaced callback is never called.
            this.callback = callback;
            
            view.Expanded = true;
            DropdownOpener.UpdatePositionByRectButtonPreferBottom(view.RectTransform, openBtnTransform);
        }

        private void View_OnUserSelectedItem(AdvancedAutomationActionType action)
        {
            // The result is delivered and the callback cleared before the dropdown collapses. If
            // collapsing raises OnExpandedChanged, CancelEdit then finds no callback and does not
            // also report a cancel.
            ApplyEditResult(action);
            view.Expanded = false;
        }

        private void View_OnExpandedChanged()
        {
            if (!view.Expanded)
            {
                // Translates to "closed without selecting any item"
                CancelEdit();
            }
        }

        public void CollapseDropdown()
        {
            view.Expanded = false;
        }

        private void ApplyEditResult(AdvancedAutomationActionType action)
        {
            callback?.Invoke(true, action);
            callback = null;
        }
        
        private void CancelEdit()
        {
            callback?.Invoke(false, AdvancedAutomationActionType.Unknown);
            callback = null;
        }
        /// <summary>
        /// Calls go through the interface so they reach the view's IToggleConsumer members.
        /// </summary>
        private IToggleConsumer viewConsumer => view;
        /// <summary>
        /// The property pattern also gives false if the view reference is null.
        /// </summary>
        public bool IsActive => viewConsumer is { IsActive: true };
        public void Consume(IReusableData inputData) => viewConsumer.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Action Type Edit Controller");
            viewConsumer.Fill(log);
        }
    }
}
