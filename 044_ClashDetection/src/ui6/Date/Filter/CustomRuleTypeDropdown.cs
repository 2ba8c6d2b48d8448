/*
 * Drop-down for choosing which comparison a custom date rule uses. Each serialized element pairs a
 * rule type with a button, and picking a button sets Value, collapses the list and raises
 * OnValueChanged only if the type differs. When the value is set in code, the caption changes but
 * no event is raised. Opening the list can resize it to fit its elements and raises OnInteracted.
 * A language change refreshes the caption one frame later.
 */
using aux;
using input2;
using Localization;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.Date.Filter
{
    public class CustomRuleTypeDropdown : DropdownWithCanvas, IInteractableConsumer, IToggleConsumer, IConsumer
    {
        [Serializable]
        public struct Data
        {
            public CustomRuleType ruleType;
            public SmartHoverTextButton button;
        }

        [Header("Custom Rule Type Dropdown")]
        [SerializeField]
        private RectTransform dropdownRT;
        [SerializeField]
        private bool autoUpdateHeight = true;
        [SerializeField]
        private float contentPaddingVertical;

        [SerializeField]
        private ZText expandBtnLabel;

        [SerializeField]
        private List<Data> elements;

        /// <summary>
        /// Built lazily in Init; it maps each rule type to the button whose Caption labels the
        /// collapsed drop-down.
        /// </summary>
        private Dictionary<CustomRuleType, SmartHoverTextButton> type2Button;
        private SmartHoverActionList actionList;
        /// <summary>
        /// Pending one-frame caption refresh; null when none is pending.
        /// </summary>
        private DelayedCall refreshDelay;
        private bool initialized;

        public bool IsActive => Expanded;
        public event Action OnInteracted;
        public event Action OnValueChanged;

        public CustomRuleType Value { get; private set; }

        protected override void Awake()
        {
            base.Awake();

            Init();
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
        }

        private void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
        }

        /// <summary>
        /// Guarded by initialized, because SetValue can run before Awake and must find the map
        /// already built.
        /// </summary>
        private void Init()
        {
            if (!initialized)
            {
                actionList = new SmartHoverActionList();
                type2Button = ListUtil.ConvertToDict(elements, a => a.ruleType, a => a.button);

                foreach (var item in type2Button)
                {
                    // Each button's action selects its own key, so a click turns into a rule type.
                    actionList.Add(item.Value, () => SetToggledItemByUserAction(item.Key));
                }

                initialized = true;
            }
        }

        /// <summary>
        /// Returns true only when the stored type actually changed; the caption is refreshed only
        /// in that case.
        /// </summary>
        public bool SetValue(CustomRuleType ruleType)
        {
            Init();

            var isSameRuleTypeSet = Value != ruleType;

            if (isSameRuleTypeSet)
            {
                Value = ruleType;
                RefreshExpandBtnCaption();
            }

            return isSameRuleTypeSet;
        }

        public void Clear()
        {
            SetValue(CustomRuleType.NONE);
        }

        /// <summary>
        /// A refresh already running is reused, so several language changes in one frame set the
        /// caption once, on the next frame.
        /// </summary>
        private void RefreshLocale()
        {
            if (refreshDelay == null || refreshDelay.state != DelayedCall.State.Running)
            {
                refreshDelay = new DelayedCall(null)
                    .WaitNextFrame()
                    .Start(RefreshExpandBtnCaption);
            }
        }

        /// <summary>
        /// NONE, or a type with no matching button, shows the generic select caption. After a
        /// direct call, any pending delayed refresh is cancelled and dropped.
        /// </summary>
        private void RefreshExpandBtnCaption()
        {
            if (Value != CustomRuleType.NONE && type2Button.TryGetValue(Value, out SmartHoverTextButton element))
            {
                expandBtnLabel.text = element.Caption;
            }
            else
            {
                expandBtnLabel.text = UserText.Select_Button;
            }

            if (refreshDelay != null)
            {
                if (refreshDelay.state == DelayedCall.State.Running)
                {
                    refreshDelay.Cancel();
                }

                refreshDelay = null;
            }
        }

        /// <summary>
        /// The list collapses even when the same type is picked again, but OnValueChanged fires
        /// only for a real change.
        /// </summary>
        private void SetToggledItemByUserAction(CustomRuleType ruleType)
        {
            Expanded = false;

            if (SetValue(ruleType))
            {
                OnValueChanged?.Invoke();
            }
        }

        public void Consume(IReusableData inputData)
        {
            actionList.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Custom Rule Type Picker");
            actionList?.Fill(log);
        }

        /// <summary>
        /// Opening can size the list for the number of elements. Example: padding 8, 6 elements and
        /// an element height of 24 give 8 + 6 × 24 = 152. Closing clears the hover selection so the
        /// list reopens fresh.
        /// </summary>
        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;

                if (value)
                {
                    if (autoUpdateHeight)
                    {
                        float height = contentPaddingVertical + elements.Count * HelperV5.UIElementHeight;
                        dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                    }

                    OnInteracted?.Invoke();
                }
                else
                {
                    actionList?.ResetSelection();
                }
            }
        }
    }
}
