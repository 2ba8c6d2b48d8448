/*
 * Lets a caller ask for one clash-condition value through the condition picker dropdown and get a
 * single answer back. OpenEdit stores the callback, expands the dropdown and places it under or
 * beside the opening button. A user selection calls back with true and the chosen value, and then
 * the dropdown collapses. Any other collapse calls back with false. The callback is cleared after
 * each call, so one OpenEdit gives at most one answer. RefreshLocale, input consumption and
 * logging go straight to the dropdown.
 */
using System;
using input2;
using Evvirel.Clashes;
using UnityEngine;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class ConditionTypeEditController : IEditController, IToggleConsumer
    {
        private readonly ConditionTypePickerDropdown view;
        private Action<bool, SAdvancedAutomationConditionEnum> callback;

        public ConditionTypeEditController(ConditionTypePickerDropdown view)
        {
            this.view = view;
            
            this.view.OnExpandedChanged += View_OnExpandedChanged;
            this.view.OnUserSelectedItem += View_OnUserSelectedItem;
        }

        public void OpenEdit(RectTransform openBtnTransform, Action<bool, SAdvancedAutomationConditionEnum> callback)
        {
            // A pending callback from an earlier OpenEdit is overwritten here without being
            // called.
            this.callback = callback;
            
            view.Expanded = true;
            DropdownOpener.UpdatePositionByRectButtonPreferBottom(view.RectTransform, openBtnTransform);
        }

        public void RefreshLocale()
        {
            view.RefreshLocale();
        }

        private void View_OnUserSelectedItem(SAdvancedAutomationConditionEnum condition)
        {
            // The result goes out and the callback is cleared before the collapse, so a collapse
            // notification that follows does not also report a cancel.
            ApplyEditResult(condition);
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

        private void ApplyEditResult(SAdvancedAutomationConditionEnum condition)
        {
            callback?.Invoke(true, condition);
            callback = null;
        }
        
        private void CancelEdit()
        {
            // AnyObject is also a value the user can pick, so callers must check the boolean flag
            // to tell a cancel from a real result.
            callback?.Invoke(false, SAdvancedAutomationConditionEnum.AnyObject);
            callback = null;
        }
        
        private IToggleConsumer viewConsumer => view;
        /// <summary>
        /// The property pattern also gives false if the view reference is null.
        /// </summary>
        public bool IsActive => viewConsumer is { IsActive: true };
        public void Consume(IReusableData inputData) => viewConsumer.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Condition Type Edit Controller");
            viewConsumer.Fill(log);
        }
    }
}
