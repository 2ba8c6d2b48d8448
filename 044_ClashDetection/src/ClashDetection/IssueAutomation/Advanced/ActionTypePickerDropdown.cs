/*
 * Dropdown with two choices, create an issue or don't, that reports the user's pick through
 * OnUserSelectedItem. Input reaches the two buttons only through the SmartHoverActionList built in
 * Awake, and Consume and Fill forward to it. Expanding shows the canvas; collapsing hides it and
 * resets the list's selection, so a reopened dropdown starts with nothing selected.
 */
using System;
using input2;
using ui6;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class ActionTypePickerDropdown : Dropdown, IToggleConsumer, IConsumer
    {
        public event Action<AdvancedAutomationActionType> OnUserSelectedItem;

        public RectTransform RectTransform => rt;

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                // Read before base.Expanded is assigned, because the old value is lost afterwards.
                // The canvas is synced on every set, but the refresh and the selection reset run
                // only on a real change.
                var expandedChanged = base.Expanded != value;

                base.Expanded = value;
                canvas.enabled = Expanded;

                if (expandedChanged)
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

        [Header("ActionTypePicker Dropdown")]
        [SerializeField] private RectTransform rt;
        [SerializeField] private Canvas canvas;

        [Space]
        [SerializeField] private SmartHoverTextButton createIssueBtn;

        [SerializeField] private SmartHoverTextButton dontCreateIssueBtn;

        private SmartHoverActionList actionList;

        private void Awake()
        {
            InitButtons();
        }

        private void InitButtons()
        {
            // Each button is paired with the action type it reports, so the handlers need no
            // lookup when an item is chosen.
            actionList = new SmartHoverActionList();
            actionList.Add(createIssueBtn, () =>
            {
                OnUserSelectedItem?.Invoke(AdvancedAutomationActionType.CreateIssue);
            });
            actionList.Add(dontCreateIssueBtn, () =>
            {
                OnUserSelectedItem?.Invoke(AdvancedAutomationActionType.DontCreateIssue);
            });
        }


        // IToggleConsumer implementation:
        public bool IsActive => Expanded;

        public void Consume(IReusableData inputData)
        {
            // actionList is null until Awake runs, so input that arrives earlier is dropped
            // instead of throwing.
            actionList?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("ActionTypePicker Dropdown");
            actionList?.Fill(log);
        }
    }
}
