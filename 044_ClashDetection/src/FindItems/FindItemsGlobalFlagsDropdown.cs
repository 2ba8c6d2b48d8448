/*
 * Dropdown with three multi-state toggles for string matching: case, character widths and
 * diacritics. Each button shows a match state, while the flags read from it are the matching
 * ignore flags, so GetConditionFlagState returns the opposite of the button state. A click passes
 * through the hover action list, raises OnToggleConditionFlagState with the state before the
 * click, and then flips the button. Opening the dropdown sizes it to the widest button and
 * positions it against the button area. Closing resets the action list selection.
 */
using System;
using input2;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.PropertyCondition;
using ui6;

namespace FindItems
{
    public class FindItemsGlobalFlagsDropdown : DropdownWithCanvas, IInteractableConsumer, IToggleConsumer
    {
        public event Action OnInteracted;
        public event Action<FlagsEnum, FlagState> OnToggleConditionFlagState;

        /// <summary>
        /// Its parts are assigned in the Unity inspector. The class keeps the last FlagState it was
        /// given so that state can be read back later.
        /// </summary>
        [Serializable]
        public class MultiStateBtn
        {
            [SerializeField] private MultiStateButton6 multiStateButton;
            [SerializeField] public SmartHoverTextButton smartHoverButton;
            [SerializeField] private HorizontalLayoutGroup layoutGroup;
            [SerializeField] private LayoutElement checkBoxLayout;
            
            public FlagState State { get; private set; }

            public void SetState(FlagState state)
            {
                State = state;
                // The enum's integer value is used as the button's state index, so the enum order
                // has to match the button's states.
                var stateInt = (int)state;
                multiStateButton.SetState(stateInt);
            }

            /// <summary>
            /// For example, a label 80 wide, a checkbox 20, spacing 4 and horizontal padding 10
            /// give 114.
            /// </summary>
            public float GetEstimateWidth(Vector2 freeSpace)
            {
                var txtWidth = UIHelperShared.GetPreferredWidth(smartHoverButton.Label, ref freeSpace);
                return txtWidth + checkBoxLayout.preferredWidth + layoutGroup.spacing + layoutGroup.padding.horizontal;
            }
        }
        
        [Header("Find Items Global Flags")]
        [SerializeField] private RectTransform buttonAreaRT;
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private RectTransform constraintRT;
        [SerializeField] private MultiStateBtn matchCaseBtn;
        [SerializeField] private MultiStateBtn matchCharacterWidthsBtn;
        [SerializeField] private MultiStateBtn matchDiacriticsBtn;
        /// <summary>
        /// Upper limit for the dropdown width, also used as the free width when labels are
        /// measured.
        /// </summary>
        [SerializeField] private float layoutMaxWidth;
        [SerializeField] private VerticalLayoutGroup layout;

        private SmartHoverActionList actionList;
        
        public bool IsActive
        {
            get
            {
                return Expanded;
            }
        }

        /// <summary>
        /// The action list used by Consume, Fill and closing is created here, so it exists before
        /// any of them run.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            InitButtons();
        }

        private void InitButtons()
        {
            actionList = new SmartHoverActionList();
            actionList.Add(matchCaseBtn.smartHoverButton, MatchCaseBtn_OnClick);
            actionList.Add(matchCharacterWidthsBtn.smartHoverButton, MatchCharWidthsBtn_OnClick);
            actionList.Add(matchDiacriticsBtn.smartHoverButton, MatchDiacritics_OnClick);
        }

        public void SetState(FlagState matchCase, FlagState matchCharWidths, FlagState matchDiacritics)
        {
            matchCaseBtn.SetState(matchCase);
            matchCharacterWidthsBtn.SetState(matchCharWidths);
            matchDiacriticsBtn.SetState(matchDiacritics);
        }

        /// <summary>
        /// Each ignore flag maps to the opposite of its button's state; any other flag returns
        /// NONE.
        /// </summary>
        public FlagState GetConditionFlagState(FlagsEnum singleFlag)
        {            
            FlagState ret = FlagState.NONE;
            switch (singleFlag)
            {
                case FlagsEnum.IgnoreStringValueCase:
                    ret = matchCaseBtn.State.GetOpposite();
                break;
                case FlagsEnum.IgnoreStringValueCharacterWidths:
                    ret = matchCharacterWidthsBtn.State.GetOpposite();
                break;
                case FlagsEnum.IgnoreStringValueDiacritics:
                    ret = matchDiacriticsBtn.State.GetOpposite();
                break;   
            }
            return ret;
        }

        private void RefreshDropdownWidth()
        {
            Vector2 freeSpace = new Vector2(layoutMaxWidth, HelperV5.UIElementHeight);
            var matchCaseW = matchCaseBtn.GetEstimateWidth(freeSpace);
            var matchCharW = matchCharacterWidthsBtn.GetEstimateWidth(freeSpace);
            var matchDiactrics = matchDiacriticsBtn.GetEstimateWidth(freeSpace);

            // For example, button widths 114, 140 and 120 with layout padding 16 give 156, which
            // is cut down to layoutMaxWidth if that is smaller.
            var maxW = Mathf.Max(matchCaseW, matchCharW, matchDiactrics);
            maxW += layout.padding.horizontal;

            if (maxW > layoutMaxWidth)
            {
                maxW = layoutMaxWidth;
            }
            
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, maxW);
        }

        private void MatchCaseBtn_OnClick()
        {
            ToggleFlagStateByClick(FlagsEnum.IgnoreStringValueCase, matchCaseBtn);
        }
        
        private void MatchCharWidthsBtn_OnClick()
        {
            ToggleFlagStateByClick(FlagsEnum.IgnoreStringValueCharacterWidths, matchCharacterWidthsBtn);
        }
        
        private void MatchDiacritics_OnClick()
        {
            ToggleFlagStateByClick(FlagsEnum.IgnoreStringValueDiacritics, matchDiacriticsBtn);
        }

        private void ToggleFlagStateByClick(FlagsEnum singleFlag, MultiStateBtn button)
        {         
            // Listeners receive the button state from before the click, because the flip happens
            // only after the event.
            OnToggleConditionFlagState?.Invoke(singleFlag, button.State);
            button.SetState(button.State.GetOpposite());
        }

        public void Consume(IReusableData inputData)
        {
            actionList.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Global Flags Dropdown");
            actionList.Fill(log);
        }

        public override bool Expanded
        {
            get
            {
                return base.Expanded;
            }
            set
            {
                // Width and position are recomputed on every open, so label changes made while
                // closed take effect. OnInteracted fires only on open.
                base.Expanded = value;
                if(value)
                {
                    RefreshDropdownWidth();
                    DropdownOpener.UpdatePositionBySquareButton(dropdownRT, buttonAreaRT, 
                                                            constraintRT,
                                                            0);
                    OnInteracted?.Invoke();
                }
                else
                {
                    // Closing clears the action list selection, so the next open starts with
                    // nothing selected.
                    actionList.ResetSelection();
                }
            }
        }
    }
}
