/*
 * One row of the appearance rule list. The row shows a single condition (a property condition, a
 * search set or a custom selection), the visual operation picked for it with a caption and an
 * optional color swatch, and its remove and settings controls. Awake forwards each child widget's
 * event to the row's own events, so an owner needs to subscribe to only one object per row.
 * Refresh turns an operation and a color into the caption and the swatch state. The width helpers
 * split the row between the condition and operation columns, so the estimated height and the
 * actual resize use the same numbers. SetPosition also collapses the property dropdowns, except
 * when the VR manager is active.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using Dropdown = AppProfiler.Dropdown;

public class AppearanceProfilerElementVisualOperation : BaseView5
{
    public const float HEIGHT_HEADER = 24.0f;
    public const float HEIGHT_STANDART = 48.0f;

    [SerializeField]
    protected Button                        buttonRemove;
    
    [SerializeField]
    private DropdownButton                  buttonSettings;

    [SerializeField]
    public RectTransform                    dragElement;
    
    [SerializeField]
    private Image                           colorImage;
    
    [SerializeField] 
    private Transform                       selectionDataParent;

    [SerializeField] 
    private Text                            title;
    
    [SerializeField]
    private DropdownButton                  dropdownActionButton;
    
    [SerializeField]
    private Text                            dropdownActionSelectedValue;

    [SerializeField] 
    private CustomSelectionElement          customSelectionElement;
    
    [SerializeField]
    private SearchSetElement                searchSetElement;

    [SerializeField]
    private PropertyConditionElement        propsConditionElement;

    [SerializeField]
    private GameObject                      IsChangedIcon;
    
    [SerializeField]
    private LayoutElement                   operationLayoutElement;

    [SerializeField]
    private LayoutGroup                     layoutGroup;
    
    [SerializeField]
    private LayoutElement                   arrowLayoutElement;
    
    /// <summary>
    /// Forwards the condition element's current height, not an estimate;
    /// GetEstimatePropertyConditionHeight gives one for a given width.
    /// </summary>
    public float PropertyConditionHeight => propsConditionElement.Height;

    public RectTransform Holder => transform as RectTransform;
    

    public event Action OnClickRemove;
    public event Action OnClickSettings;
    public event Action OnClickOnTitle;
    public event Action OnChangeOperationClicked;
    public event Action<PropertyConditionData> OnPropertyConditionChanged;
    public event Action OnSetWarningButtonClicked;


    private void Awake()
    {
        // thisContainer is not declared here, so it belongs to BaseView5; it is cached before any
        // position or layout call reads it.
        thisContainer = transform as RectTransform;
        
        // Only the remove and settings buttons are null-checked, so a prefab may leave them out;
        // every widget subscribed below must be assigned, or Awake throws.
        if (buttonRemove != null)
        {
            buttonRemove.onClick.AddListener(() => OnClickRemove?.Invoke());
        }
        if (buttonSettings != null)
        {
            // Hooked to BeforeOpening, so OnClickSettings fires before the settings menu is shown,
            // not after an item is picked.
            buttonSettings.BeforeOpening += () => OnClickSettings?.Invoke();
        }
        
        // The swatch starts hidden and appears only after Refresh is given a color operation.
        DisableColor();
        
        dropdownActionButton.BeforeOpening += () => OnChangeOperationClicked?.Invoke();

        propsConditionElement.OnChangePropertieConditions += (PropertyConditionData condition) =>
        {
            OnPropertyConditionChanged?.Invoke(condition);
        };

        // The custom selection and search set clicks both raise OnClickOnTitle, so a subscriber
        // cannot tell which element was clicked.
        customSelectionElement.OnClick += () => OnClickOnTitle?.Invoke();
        searchSetElement.OnClick       += () => OnClickOnTitle?.Invoke();
        searchSetElement.OnWarningButtonClick += () => OnSetWarningButtonClicked?.Invoke();
    }

    public void RefreshLayoutGroup()
    {
        // This only marks the layout dirty; the rebuild happens in the next layout pass.
        LayoutRebuilder.MarkLayoutForRebuild(layoutGroup.transform as RectTransform);
    }
    
    /// <summary>
    /// Example: OPERATION_SET_COLOR with (255,0,0,128) shows the operation name and an opaque red
    /// swatch. OPERATION_SET_TRANSPARENCY uses the color only to find the transparency level for
    /// its caption, and the swatch stays hidden.
    /// </summary>
    public void Refresh(SceneBuilder.VisualOperationEnum vop, Color32 color)
    {
        GetTextAndColor(vop, color, out bool enableColor, out string text);
        
        dropdownActionSelectedValue.text = text;
        
        if (enableColor) {
            EnableColor(color);
        } else {
            DisableColor();
        }
    }

    private void EnableColor(Color color)
    {
        // Alpha is forced to 1, so a color that also carries transparency (alpha 128) still shows
        // as a solid swatch.
        color.a = 1.0f;
        colorImage.color = color;
        colorImage.gameObject.SetActive(true);
    }

    private void DisableColor()
    {
        colorImage.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// At most one of the three elements is shown; any other condition type hides all three.
    /// </summary>
    public void SetConditionType(ConditionType conditionType)
    {
        propsConditionElement.gameObject.SetActive(conditionType == ConditionType.PropertyCondition);
        searchSetElement.gameObject.SetActive(conditionType == ConditionType.SearchSet);
        customSelectionElement.gameObject.SetActive(conditionType == ConditionType.CustomSelection);
    }
    

    public Vector3 GetDropdownButtonPosition()
    {
        return dropdownActionButton.transform.position;
    }

    public void SetSearchsetName(string name)
    {
        searchSetElement.SetSearchsetName(name);
    }

    public void SetPropertyCondition(PropertyConditionData cond)
    {
        propsConditionElement.SetCondition(cond);
    }

    /// <summary>
    /// Uses the same width split as PropsRefreshSize, so the estimate matches the size the row will
    /// later get.
    /// </summary>
    public float GetEstimatePropertyConditionHeight(float availableWidth, string valuesCaption)
    {
        float conditionWidth = GetPropertyConditionAvailableWidth(availableWidth);
        return propsConditionElement.GetEstimateHeight(conditionWidth, valuesCaption);
    }
    
    public void PropsRefreshSize(float availableWidth)
    {
        float conditionWidth = GetPropertyConditionAvailableWidth(availableWidth);
        propsConditionElement.RefreshSize(conditionWidth);
        // The row's own layout is marked as well, because its height follows the condition
        // element's new size.
        LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
    }

    private float GetPropertyConditionAvailableWidth(float totalAvailableWidth)
    {
        // Example: condition flexible width 2, operation flexible width 1, total 300, arrow 20
        // gives round(300 × 2/3 − 20) = 180.
        float propsWidthPart = propsConditionElement.FlexibleWidth / (propsConditionElement.FlexibleWidth + operationLayoutElement.flexibleWidth);
        return Mathf.Round(totalAvailableWidth * propsWidthPart - arrowLayoutElement.preferredWidth);
    }
    
    public void SetTitle(string str)
    {
        title.text = str;
    }
    
    public void SetCustomSelectionBtnText(string str)
    {
        customSelectionElement.SetButtonText(str);
    }
    
    public void SetSearchSetIsBroken(bool value)
    {
        searchSetElement.SetIsBroken(value);
    }
    
    public void SetSearchSetIsChanged(bool value)
    {
        IsChangedIcon.SetActive(value);
    }
    
    public void SetSettingsDropdown(Dropdown dropdown)
    {
        buttonSettings.SetDropdown(dropdown);
    }

    public void SetVisualOperationDropdown(Dropdown dropdown)
    {
        dropdownActionButton.SetDropdown(dropdown);
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        propsConditionElement.GetActiveGesturesBlockers(list);
    }

    /// <summary>
    /// Moving the row collapses any open property-condition dropdowns; in VR they are left as they
    /// are.
    /// </summary>
    public override void SetPosition(float x, float y)
    {
        base.SetPosition(x, y);
        
        if (VRManagerShared.Active)
        {
            return;
        }
        
        propsConditionElement.CollapseDropdowns();
    }

    /// <summary>
    /// Only OPERATION_SET_COLOR turns the swatch on. The placeholder type gets a localized "Select
    /// operation" prompt instead of an operation name.
    /// </summary>
    private static void GetTextAndColor(SceneBuilder.VisualOperationEnum vop, Color32 color, out bool enableColor, out string text) 
    {
        switch (vop) 
        {
            case SceneBuilder.VisualOperationEnum.OPERATION_SELECT_VISUAL_OPERATION_TYPE:
                
                text = UserText.GetLocalizedString("Select operation");
                enableColor = false;
                return;

            case SceneBuilder.VisualOperationEnum.OPERATION_SET_TRANSPARENCY:
                
                TransparencyV5.Level level = TransparencyV5.Color2Level(color);
                text = TransparencyOperationName(level);
                enableColor = false;
                return;

            case SceneBuilder.VisualOperationEnum.OPERATION_SET_COLOR:
                text = GetOperationName(vop);
                enableColor = true;
                return;

            default:
                text = GetOperationName(vop);
                enableColor = false;
                return;
        }
    }

    private static string TransparencyOperationName(TransparencyV5.Level level)
    {
        return TransparencyV5.GetLocalizedTransparencyCaption(level);
    }

    private static string GetOperationName(SceneBuilder.VisualOperationEnum op)
    {
       return UserText.GetVisualOperationName(op);
    }
}
