/*
 * Yes/no picker dropdown that reports a nullable boolean to whoever last refreshed it. Refresh
 * stores the caller's return and cancel callbacks and marks the toggle matching the incoming
 * value. Clicking yes, no or reset records a value and an Apply result, then collapses the
 * dropdown. The Expanded setter fires the stored callback only on the change from expanded to
 * collapsed, and picks return or cancel from the recorded result. Escape only collapses, so if no
 * button was clicked since the last Refresh or Clear, the outcome follows defaultResult.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using RefNullableBool = RefNullable<bool>;

namespace info
{
    public sealed class GUIMarkerEditBool6 : ui6.Dropdown, IFieldEditorConsumer<IssueInfoData.BoolEdit>
    {
        [SerializeField] private RectTransform rt;
        [SerializeField] private GameObject bottomAreaHolder;
        [SerializeField] private Canvas canvas;

        [SerializeField] private Item yesItem;
        [SerializeField] private Item noItem;
        [SerializeField] private Button resetBtn;

        /// <summary>
        /// Result reported when the dropdown collapses with no button clicked since the last
        /// Refresh or Clear; if this is Apply, such a collapse returns a null value.
        /// </summary>
        [SerializeField] private eUserSelectionResult defaultResult;

        /// <summary>
        /// Pairs the toggle that shows the current state with the button that receives the click.
        /// </summary>
        [Serializable] private struct Item
        {
            public ui6.ToggleButton6 toggle;
            public SmartHoverTextButton button;
        }

        private SmartHoverActionList actionList = new SmartHoverActionList();

        private Action<RefNullableBool> OnReturn;
        private Action OnCancel;

        // internal states while open
        RefNullableBool currentValue;
        eUserSelectionResult currentResult;

        public enum eUserSelectionResult { Cancel, Apply }

        string IFieldEditor.Title { set { } }

        public override bool Expanded
        {
            get { return base.Expanded; }
            set
            {
                // Read before the base setter runs so the open-to-closed change can be detected;
                // reading it afterwards would only see the new state.
                bool wasExpanded = Expanded;
                base.Expanded = value;

                canvas.enabled = Expanded;
                if (!wasExpanded && value)
                {
                    // Runs only on the change from closed to open, not on every set.
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                }

                if (wasExpanded && !value)
                {
                    // Callbacks fire once per real collapse; setting Expanded to false while
                    // already collapsed reports nothing.
                    if (currentResult == eUserSelectionResult.Apply)
                        OnReturn?.Invoke(currentValue);
                    else if (currentResult == eUserSelectionResult.Cancel)
                        OnCancel?.Invoke();
                }
            }
        }

        public RectTransform RectTransform { get { return rt; } }

        private void Awake()
        {
            // init simple click handlings
            actionList.Add(yesItem.button, HandleYesClick);
            actionList.Add(noItem.button, HandleNoClick);
            resetBtn.onClick.AddListener(HandleResetClick);

            // init hotkeys
            InitHotkeys();
        }

        #region Toggle stuff

        public bool IsOpen { get { return Expanded; } }
        public void ToggleVisible(bool visible)
        {
            Expanded = visible;
        }

        #endregion

        #region IRefreshableBy<BoolEdit>

        void IRefreshableBy<IssueInfoData.BoolEdit>.Refresh(IssueInfoData.BoolEdit data)
        {
            // Resets the result to defaultResult first, so an Apply left over from an earlier
            // session is not reported for this one.
            ClearInternal();
            OnReturn = data.OnReturn;
            OnCancel = data.OnCancel;

            // The bottom area is shown only when the data allows choosing no value.
            bottomAreaHolder.SetActive(data.canSelectNone);
            Refresh(data.refvalue);
        }

        #endregion
        #region Cleanable.Clear

        public void Clear()
        {
            ClearInternal();
        }

        #endregion

        void Refresh(RefNullableBool refvalue)
        {
            // A null value turns both toggles off; true turns on only yes, false turns on only no.
            yesItem.toggle.SetState(refvalue != null && refvalue.Value);
            noItem.toggle.SetState(refvalue != null && !refvalue.Value);
        }

        private void ClearInternal()
        {
            OnReturn = null;
            OnCancel = null;

            // internal
            currentValue = null;
            currentResult = defaultResult;
        }

        #region Button logic

        private void HandleYesClick()
        {
            currentValue = new RefNullableBool(true);
            currentResult = eUserSelectionResult.Apply;
            Expanded = false;
        }

        private void HandleNoClick()
        {
            currentValue = new RefNullableBool(false);
            currentResult = eUserSelectionResult.Apply;
            Expanded = false;
        }

        private void HandleResetClick()
        {
            // Reset reports a null value through the Apply path, which is distinct from
            // cancelling.
            currentValue = null;
            currentResult = eUserSelectionResult.Apply;
            Expanded = false;
        }

        #endregion

        #region input2 consumers

        #region IToggleConsumer

        public bool IsActive { get { return Expanded; } }

        #endregion

        List<input2.TriggerData> triggers;

        /// <summary>
        /// Escape only collapses, so what gets reported is whatever currentResult holds at that
        /// moment.
        /// </summary>
        void InitHotkeys()
        {
            this.triggers = new List<input2.TriggerData>
            {
                new input2.TriggerData("Esc", () => { Expanded = false; },  KeyCode.Escape),
            };
        }

        public void Consume(input2.IReusableData inputData)
        {
            // Clicks on the yes/no buttons are handled before the Escape hotkey.
            actionList.Consume(inputData);
            input2.Strategy.Consume(inputData, triggers);
        }

        public void Fill(input2.Input2Log log)
        {
            actionList.Fill(log);
            UIHelperShared.Fill(log, triggers, true);
        }

        #endregion
    }
}
