/*
 * Settings dropdown for property conditions that adds a reset action, one toggle action per
 * configured flag and a batch search-set action, and shows each flag's on state through its
 * toggle. A flags header row is counted into the preferred height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;

public class PropertyConditionSettingsDropdown : FindItemsSettingsDropdown
{
    [Header("Property Condition Settings Dropdown")]
    [SerializeField] private SmartHoverTextButton resetBtn;
    [SerializeField] private SmartHoverTextButton batchCreateSearchSetsBtn;
    [SerializeField] private List<FlagItem> flagItems;
    [SerializeField] private LayoutElement flagsHeaderLayout;

    [Serializable]
    public struct FlagItem
    {
        public PropertyCondition.FlagsEnum flag;
        public ui6.ToggleButton6 toggle;
        public SmartHoverTextButton button;
    }
    
    /// <summary>
    /// Event fired, when user wants reset condition settings
    /// </summary>
    public event Action OnResetClick;

    public event Action OnBatchCreateSearchSetsClick;
    public event Action<PropertyCondition.FlagsEnum> OnToggleFlag;

    protected override void Awake()
    {
        base.Awake();
        flagsHeaderLayout.minHeight = flagsHeaderLayout.preferredHeight = HelperV5.UIElementHeight;
        // These positions depend on what base.Awake already added. Reset goes to index 1, flag
        // actions are appended, and batch creation goes to index 5 of the list as it stands after
        // those steps.
        actionList.Insert(1, resetBtn, () => OnResetClick?.Invoke());
        foreach (FlagItem item in flagItems)
        {
            // foreach gives each iteration its own item, so every lambda raises its own flag.
            actionList.Add(item.button, () => OnToggleFlag?.Invoke(item.flag));
        }
        actionList.Insert(5, batchCreateSearchSetsBtn, () => OnBatchCreateSearchSetsClick?.Invoke());
    }

    public void RefreshFlags(PropertyCondition.FlagsEnum flags)
    {
        foreach (FlagItem item in flagItems)
        {
            // A flag shows as on when it shares any bit with flags.
            bool flagOn = (flags & item.flag) != 0;
            item.toggle.SetState(flagOn);
        }
    }

    protected override float GetPreferredContentHeight()
    {
        return base.GetPreferredContentHeight() + flagsHeaderLayout.preferredHeight;
    }
}
