/*
 * Two settings menus built on FindItemsSettingsDropdownBase. In Awake each registers its inspector
 * list of action-button pairs in actionList, so a button press raises OnClick with that action.
 * The group menu offers test selection and negate. The condition menu adds duplicate and
 * replace-with-new-condition, goes through a dictionary keyed by action, and refreshes its size
 * and position in Start.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;

public class FindItemsGroupDropdown : FindItemsSettingsDropdownBase
{
    [Serializable]
    public struct Data {
        public MenuAction action;
        public SmartHoverTextButton button;
    };
    public enum MenuAction
    {
        TEST_SELECTION,
        NEGATE,
    }
    
    [SerializeField] List<Data> actions;
    public event Action<MenuAction> OnClick;

    protected override void Awake()
    {
        base.Awake();
        // The foreach variable is fresh on each pass, so each closure reports its own entry's
        // action.
        foreach (var item in actions) actionList.Add(item.button, () => OnClick?.Invoke(item.action));
    }
}

public class FindItemsSettingsDropdown : FindItemsSettingsDropdownBase
{
    [Serializable]
    public struct Data{
        public MenuAction action;
        public SmartHoverTextButton button;
    };
    public enum MenuAction
    {
        TEST_SELECTION,
        DUPLICATE,
        NEGATE,
        REPLACE_WITH_NEW_CONDITION
    }
    
    [SerializeField] List<Data> actions;
    Dictionary<MenuAction, SmartHoverTextButton> action2Button;
    public event Action<MenuAction> OnClick;

    protected override void Awake()
    {
        base.Awake();
        // Keys are actions, so each action maps to a single button before registration.
        action2Button = ListUtil.ConvertToDict(actions, (a) => a.action, (a) => a.button);
        foreach (var item in action2Button) actionList.Add(item.Value, () => OnClick?.Invoke(item.Key));
    }

    void Start()
    {
        RefreshDropdownSizeAndPosition();
    }
}
