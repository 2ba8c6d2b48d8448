/*
 * Dropdown that offers nine clash-condition choices: any, none or all objects, each as a plain, A
 * or B variant. Awake maps each enum value to its serialized button and registers every button in
 * a SmartHoverActionList. A click on a button raises OnUserSelectedItem with that button's value.
 * Setting Expanded turns the canvas on or off. Opening refreshes the canvas for pixel-perfect
 * drawing, and closing clears the list's selection. Input reaches the action list only while the
 * dropdown is expanded, because IsActive follows Expanded.
 */
using System;
using System.Collections.Generic;
using input2;
using Evvirel.Clashes;
using UnityEngine;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class ConditionTypePickerDropdown : ui6.Dropdown, IToggleConsumer
    {
        [Header("ConditionTypePicker Dropdown")] 
        [SerializeField] private RectTransform rt;
        [SerializeField] private Canvas canvas;

        [Space]
        [SerializeField] private SmartHoverTextButton anyObjectBtn;
        [SerializeField] private SmartHoverTextButton anyObjectABtn;
        [SerializeField] private SmartHoverTextButton anyObjectBBtn;
        [SerializeField] private SmartHoverTextButton noObjectsBtn;
        [SerializeField] private SmartHoverTextButton noObjectsABtn;
        [SerializeField] private SmartHoverTextButton noObjectsBBtn;
        [SerializeField] private SmartHoverTextButton allObjectsBtn;
        [SerializeField] private SmartHoverTextButton allObjectsABtn;
        [SerializeField] private SmartHoverTextButton allObjectsBBtn;

        private SmartHoverActionList actionList;
        private Dictionary<SAdvancedAutomationConditionEnum, SmartHoverTextButton> buttonsByValues;

        public RectTransform RectTransform => rt;

        public event Action<SAdvancedAutomationConditionEnum> OnUserSelectedItem;

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                // The change is measured before the base setter runs, because afterwards the old
                // and new values would always match.
                bool changed = Expanded != value;
                base.Expanded = value;
                // The canvas follows the state on every set, even when the value has not changed.
                canvas.enabled = Expanded;

                if (changed)
                {
                    if (Expanded)
                    {
                        HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                    }
                    else
                    {
                        actionList.ResetSelection();
                    }
                }
            }
        }

        private void Awake()
        {
            InitButtons();
        }

        private void InitButtons()
        {
            // Each enum value has exactly one button, and the order of this map sets the order in
            // which buttons join the action list and get captions.
            buttonsByValues = new Dictionary<SAdvancedAutomationConditionEnum, SmartHoverTextButton>
            {
                {SAdvancedAutomationConditionEnum.AnyObject, anyObjectBtn},
                {SAdvancedAutomationConditionEnum.AnyObjectA, anyObjectABtn},
                {SAdvancedAutomationConditionEnum.AnyObjectB, anyObjectBBtn},
                {SAdvancedAutomationConditionEnum.NoObjects, noObjectsBtn},
                {SAdvancedAutomationConditionEnum.NoObjectsA, noObjectsABtn},
                {SAdvancedAutomationConditionEnum.NoObjectsB, noObjectsBBtn},
                {SAdvancedAutomationConditionEnum.AllObjects, allObjectsBtn},
                {SAdvancedAutomationConditionEnum.AllObjectsA, allObjectsABtn},
                {SAdvancedAutomationConditionEnum.AllObjectsB, allObjectsBBtn}
            }; 
            
            actionList = new SmartHoverActionList();
            foreach (var item in buttonsByValues)
            {
                // The lambda captures this per-item local, so each button reports its own value
                // when clicked.
                var data = item.Key;
                var btn = item.Value;
                actionList.Add(btn, () =>
                {
                    OnUserSelectedItem?.Invoke(data);
                });
            }

            // Captions are filled once right after the map is built. Later language changes need
            // another RefreshLocale call.
            RefreshLocale();
        }

        public void RefreshLocale()
        {
            // Before Awake the map is null, so an early call from the edit controller does
            // nothing, and InitButtons sets the captions later.
            if (buttonsByValues != null)
            {
                foreach (var item in buttonsByValues)
                {
                    var data = item.Key;
                    var btn = item.Value;
                    // The caption text comes from a shared helper keyed by the enum value, so this
                    // dropdown holds no text of its own.
                    var caption = IssueAutomationHelperShared.GetCaption(data);
                    btn.SetCaption(caption);
                }
            }
        }

        /// <summary>
        /// The input system sends input here only while the list is open.
        /// </summary>
        public bool IsActive => Expanded;

        public void Consume(IReusableData inputData)
        {
            // The null check covers input that arrives before Awake has built the list.
            actionList?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("ConditionTypePicker Dropdown");
            actionList?.Fill(log);
        }
    }
}
