/*
 * Base settings dropdown whose height grows with the number of visible actions and is capped by
 * the free space at its button. Subclasses add buttons to the shared actionList and may override
 * GetPreferredContentHeight. Opening recomputes size and position, and closing clears hover
 * selection.
 */
using ui6;
using UnityEngine;

/// <summary>
/// Self-contained class, specific FindItemConditionsView5.
/// Dropdown has base components on it.
/// Base components - base content height and list of action button.
/// </summary>
public class FindItemsSettingsDropdownBase : DropdownWithCanvas, input2.IInteractableConsumer
{
    [Header("FindItems Settings Dropdown Base")]
    [SerializeField] private RectTransform rt;
    [SerializeField] private RectTransform dropdownRT;
    [SerializeField] private float baseContentHeight;

    /// <summary>
    /// Created at field initialisation, before any Awake, so subclasses can add actions in their
    /// own Awake.
    /// </summary>
    protected SmartHoverActionList actionList = new SmartHoverActionList();
    
    public event System.Action OnInteracted;
    public bool IsActive => Expanded;

    public override bool Expanded
    {
        get => base.Expanded;

        set
        {
            base.Expanded = value;
            if (value)
            {
                RefreshDropdownSizeAndPosition();
                OnInteracted?.Invoke();
            }
            else
            {
                actionList.ResetSelection();
            }
        }
    }

    public void GetActiveGesturesBlockers(System.Collections.Generic.List<RectTransform> list)
    {
        if (Expanded)
        {
            list.Add(dropdownRT);
        }
    }
    
    /// <summary>
    /// The larger of the spaces above and below the button caps the preferred height. A preferred
    /// 200 with 150 above and 120 below gives 150, and with 250 above it stays 200. The size is set
    /// before the dropdown is positioned.
    /// </summary>
    protected void RefreshDropdownSizeAndPosition()
    {
        float preferredHeight = GetPreferredContentHeight();


        DropdownOpener.EvalFreeVerticalSpaceAtButton(rt, null, out var topSpace, out var bottomSpace);
        float freeSpace = Mathf.Max(topSpace, bottomSpace);
        dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(freeSpace, preferredHeight));

        DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt);
    }

    /// <summary>
    /// Pixel height of the items | rows(and their content)
    /// </summary>
    protected virtual float GetPreferredContentHeight()
    {
        // baseContentHeight plus one standard element height per visible action, so hidden actions
        // add nothing.
        float height = baseContentHeight;

        int actionCount = actionList.GetVisibleItemCount();
        height += actionCount * HelperV5.UIElementHeight;

        return height;
    }

    public void Consume(input2.IReusableData inputData)
    {
        actionList.Consume(inputData);
    }
    
    public void Fill(input2.Input2Log log)
    {
        log.Add("Condition/Group Settings");
        actionList.Fill(log);
    }
}
