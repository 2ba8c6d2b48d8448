/*
 * Dropdown panel made of flag toggles plus a prune toggle and an elements-only toggle. Awake turns
 * each toggle click into an event, and each flag toggle reports its own FlagsEnum value.
 * RefreshFlags, SetIsPrune and SetElementsOnly only set toggle states from outside. OnClose clears
 * all three events, so subscribers must attach again each time the panel is used.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;

namespace AppProfiler
{
    public class PropertyConditionFlagsComponent : DropdownComponent
    {
        [SerializeField] RectTransform bodyRT = default;

        [SerializeField] FlagItem[] flagItems = default;
        [SerializeField] ToggleButton6 toggleIsPrune = default;
        [SerializeField] ToggleButton6 toggleElementsOnly = default;
        [SerializeField] LayoutElement[] rowLayoutElements = default;

        public event Action<PropertyCondition.FlagsEnum> OnToggleFlag;
        public event Action OnToggleIsPrune;
        public event Action OnToggleElementsOnly;

        private bool isActive=false;
        public override bool IsActive => isActive;
        public override float height => bodyRT.rect.height;

        void Awake()
        {
            foreach (var item in flagItems)
            {
                // The lambda captures the foreach variable, which is a fresh variable per
                // iteration in C# 5 and later, so each toggle reports its own flag.
                item.toggle.OnClick.AddListener(() => OnToggleFlag?.Invoke(item.flag));
            }

            toggleIsPrune.OnClick.AddListener(() => OnToggleIsPrune?.Invoke());
            toggleElementsOnly.OnClick.AddListener(() => OnToggleElementsOnly?.Invoke());

            foreach (var layout in rowLayoutElements)
            {
                // Each row gets the shared standard UI element height as its minimum height.
                layout.minHeight = HelperV5.UIElementHeight;
            }
        }


        public void SetIsPrune(bool value)
        {
            toggleIsPrune.SetState(value);
        }

		public void SetElementsOnly(bool value)
		{
			toggleElementsOnly.SetState(value);
		}

		public void RefreshFlags(PropertyCondition.FlagsEnum flags)
        {
            foreach (var rowFlag in flagItems)
            {
                // A toggle is on when any bit of its flag is set in flags. For example, flags
                // 0b0110 turns on a row whose flag is 0b0010 and turns off a row whose flag is
                // 0b1000.
                bool flagState = (flags & rowFlag.flag) != 0;
                rowFlag.toggle.SetState(flagState);
            }
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
            // IsActive matches the GameObject's active state only when the change goes through
            // this method.
            gameObject.SetActive(value);
        }

        public override void OnClose()
        {
            // Dropping every subscriber here means handlers from an earlier opening cannot fire
            // later.
            OnToggleFlag = null;
            OnToggleIsPrune = null;
            OnToggleElementsOnly = null;
        }

        public override void OnOpen()
        {
        }

        [Serializable]
        struct FlagItem
        {
            public ToggleButton6 toggle;
            public PropertyCondition.FlagsEnum flag;
        }
    }
}
