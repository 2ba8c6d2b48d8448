/*
 * Presents one property row. It holds the property's data, name, URL list, find and selection
 * states and favorite/edit flags, and forwards the row view's clicks as its own events. Each
 * setter stores its value and pushes it to the view only when one exists; RefreshView replays all
 * stored state when a view is bound. Row height is computed lazily from the measured name and
 * value text. A changed height raises RequestSetListBuilderDirty so the owning list can relayout,
 * and Update applies pending recalculations.
 */
using Properties;
using System;
using System.Text.RegularExpressions;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;

public class PropertiesPropertyPresenter : Presenter<PropertiesElementProps>, IDrawableCustomHeight
{
    /// <summary>
    /// Highlight state of a text in the find feature: not matched, matched, or the current match.
    /// </summary>
    public enum FindSelectState
    {
        NONE,
        FINDED,
        SELECTED
    }

    public event System.Action OnClick;
    public event System.Action OnToggleClick;
    public event System.Action OnRightClick;

    public event System.Action RequestSetListBuilderDirty;
    public event System.Action OnValueClicked;
    public event System.Action<RectTransform> OnEditButtonClicked;

    //Основная инфа
    public AttribValue attribValue;

    //отображаемое состояние в панельке
    public string Name;
    public float PosY;//линию листбилдера, по которой строим

    public string[] URLs;

    //Размеры всяких хеадеров
    const float PROPERTY_TOGGLE_WIDTH = 41f;
    const float PROPERTY_FIELD_WIDTH = 140f;
    const float PROPERTY_FIELD_HEIGHT = 20f;
    const float PROPERTY_FIELD_HEIGHT_ADD = 5f;
    const float PROPERTY_LABEL_LEFT_PADDING = 12f;

    /// <summary>
    /// Reads propData directly, so SetValue changes the shown text and the URL list but not this
    /// value.
    /// </summary>
    public string Value
    {
        get
        {
            return propData.Value;
        }
    }

    /// <summary>
    /// Recalculates at most once per dirty mark; otherwise it returns the cached lastHeight.
    /// </summary>
    public float height
    {
        get
        {
            if (!isHeightDirty)
                return lastHeight;

            isHeightDirty = false;
            return RecalcHeight();
        }
    }

    float lastHeight = 0;
    bool isHeightDirty = true;

    PropertiesFactory factory;
    RectTransform propertiesViewContent;

    float valueContentLeftOffset;
    Text NameLabel;
    HorizontalLayoutGroup iconsLayoutGroup; 

    public Properties.PropertyData propData;
    public bool isFavorite { get; private set; }

    bool isCustomProperty;
    bool hasRightsToEditProperty;

    /// <summary>
    /// Editing is offered only for a custom property when the user also holds edit rights.
    /// </summary>
    public bool CanEditProperty
    {
        get
        {
            return isCustomProperty && hasRightsToEditProperty;
        }
    }

    FindSelectState nameState;

    public FindSelectState NameFindState
    {
        get => nameState;
        set
        {
            nameState = value;

            if (IsViewExist)
            {
                View.SetNameState(value);
            }
        }
    }

    FindSelectState valueState;
    public FindSelectState ValueFindState
    {
        get => valueState;
        set
        {
            valueState = value;

            if (IsViewExist)
            {
                View.SetValueState(value);
            }
        }
    }

    public PropertiesPropertyPresenter(Properties.PropertyData propData, PropertiesElementProps prefab, PropertiesFactory factory, RectTransform propertiesViewContent, bool IsRemovable) : base(prefab)
    {
        this.attribValue = propData.attribValue;
        this.propData = propData;
        this.SetValue(propData.Value);

        this.SetName(propData.Name);
        this.factory = factory;

        this.propertiesViewContent = propertiesViewContent;
        // Layout parts are taken from the prefab so the height can be measured before any view
        // exists.
        valueContentLeftOffset = prefab.PartBeforeValue;
        NameLabel = prefab.Name;
        iconsLayoutGroup = prefab.IconsLayout;
        SetHeightIsDirty();
    }
    
    public void SetHeightIsDirty()
    {
        isHeightDirty = true;
    }

    public void SetEditButtonToggleState(bool value)
    {
        if (IsViewExist)
        {
            View.SetEditButtonToggleState(value);
        }
    }

    void OnParentChangeOpenState(bool isOpen)
    {
        isFiltered = !isOpen;
    }

    public void SetName(string name)
    {
        this.Name = name;

        if (IsViewExist)
        {
            View.SetName(name);
            View.SetHeight(height);
        }
    }

    public void SetIsCustomProperty(bool value)
    {
        // Only a real change refreshes. It marks the height dirty because the edit icon narrows
        // the value column.
        if (isCustomProperty != value)
        {
            isCustomProperty = value;

            RefreshEditButtonVisibility();
        }
    }
    public void SetHasRightsToEditProperties(bool value)
    {
        if (hasRightsToEditProperty != value)
        {
            hasRightsToEditProperty = value;

            RefreshEditButtonVisibility();
        }
    }

    void RefreshEditButtonVisibility()
    {
        if (IsViewExist)
        {
            View.SetCanEdit(CanEditProperty);
        }

        SetHeightIsDirty();
    }



    const float VERTICAL_PADDING = 8f;
    float RecalcHeight()
    {
        // Row height is the tallest of three values: the name label plus 8, the value label plus
        // 8, and the standard PROP_HEIGHT. For example, a name of 30 and a value of 12 give
        // Max(38, 20, PROP_HEIGHT).
        float prefered = PropertiesFacade.PROP_HEIGHT;
        float result = prefered;
        

        float LabelHeight = GetNameHeight() + VERTICAL_PADDING;
        float ValueLabelHeight = GetValueHeight() + VERTICAL_PADDING;



        result = Mathf.Max(LabelHeight, ValueLabelHeight, prefered);

        // Only a changed result notifies the list builder, so repeated recalculations with an
        // equal result cause no relayout.
        if (lastHeight != result)
        {
            lastHeight = result;
            RequestSetListBuilderDirty?.Invoke();
        }

        return result;
    }

    float GetNameHeight()
    {
        // The name column is fixed at 140 - 12 = 128 wide, measured from a field 20 high.
        Vector2 NameFieldSize = new Vector2(PROPERTY_FIELD_WIDTH - PROPERTY_LABEL_LEFT_PADDING, PROPERTY_FIELD_HEIGHT);
        return UIHelperShared.GetPreferredHeight(NameLabel, ref NameFieldSize, Name); 
    }

    float GetValueHeight()
    {
        // Without a view, the prefab's name label serves as the text template for measuring the
        // value.
        Text valueText = IsViewExist ? View.Value : NameLabel;

        Vector2 ValueFieldSize = new Vector2(GetValueContentWidth(), PROPERTY_FIELD_HEIGHT);
        return UIHelperShared.GetPreferredHeight(valueText, ref ValueFieldSize, propData.Value);
    }

    /// <summary>
    /// The value column width is the content width minus the part before the value and minus the
    /// icon area. For example, with padding 8, a favorite and editable row and spacing 4, the icon
    /// area is 8 + 24 + 24 + 4 = 60. With no icons, the 8 is raised to the minimum of 32.
    /// </summary>
    float GetValueContentWidth()
    {
        float iconsWidth = iconsLayoutGroup.padding.horizontal;
        const int ICON_WIDTH = 24;

        if (isFavorite)
        {
            iconsWidth += ICON_WIDTH;
        }
        if (CanEditProperty)
        {
            iconsWidth += ICON_WIDTH;
            if (isFavorite)
            {
                iconsWidth += iconsLayoutGroup.spacing;
            }
        }
        iconsWidth = Mathf.Max(iconsWidth, 32);

        return propertiesViewContent.rect.width - valueContentLeftOffset - iconsWidth;
    }

    void OnChangeIsSelectState()
    {
        if (IsViewExist)
        {
            View.SetIsSelected(IsSelected);
        }
    }

    /// <summary>
    /// Only updates this row's flag and view. PropertiesSelection decides when change events fire
    /// and counts selected rows.
    /// </summary>
    public void SetIsSelected(bool value)
    {
        IsSelected = value;

        if (IsViewExist)
        {
            View.SetIsSelected(value);
        }        
    }

    protected override void RefreshView()
    {
        View.SetCanEdit(CanEditProperty);

        View.SetNameState(NameFindState);
        View.SetValueState(ValueFindState);

        View.SetValue(propData.Value);
        View.SetHeight(height);
        View.SetIsSelected(IsSelected);
        View.SetIsFavorite(isFavorite);
        View.SetName(Name);

        // The value is clickable only when at least one URL was found in it.
        View.SetValueIsClicked(URLs !=null && URLs.Length > 0);
    }

    protected override void SubscribeForView()
    {
        SubscribeToEvents();
    }

    protected override void UnsubscribeFromView()
    {
        UnsubscribeFromEvents();
    }

    void SubscribeToEvents()
    {
        View.OnToggleClick += OnToggleClickHandler;
        View.OnClick += this.OnClick;
        View.OnRightClick += RightClick_Handler;
        View.OnValueRightClicked += RightClick_Handler;
        View.OnValueClicked += OnValueClick_Handler;
        View.OnEditButtonClicked += EditButtonClickHandler;
    }

    void UnsubscribeFromEvents()
    {
        View.OnToggleClick -= OnToggleClickHandler;
        View.OnClick -= this.OnClick;
        View.OnRightClick -= RightClick_Handler;
        View.OnValueRightClicked -= RightClick_Handler;
        View.OnValueClicked -= OnValueClick_Handler;
        View.OnEditButtonClicked -= EditButtonClickHandler;
    }

    void OnValueClick_Handler()
    {
        OnValueClicked?.Invoke();
    }

    void OnToggleClickHandler()
    {
        OnToggleClick?.Invoke();
    }

    void OnClick_Handler()
    {
        OnClick?.Invoke();
    }

    void RightClick_Handler()
    {
        OnRightClick?.Invoke();
    }

    void EditButtonClickHandler(RectTransform editButtonRt)
    {
        OnEditButtonClicked?.Invoke(editButtonRt);
    }

    public void SetIsFavorite(bool value)
    {
        isFavorite = value;
        if (IsViewExist)
        {
            View.SetIsFavorite(value);
        }
    }

    public void SetValue(string str)
    {
        // URLs are parsed again on every value change, which keeps the clickable flag in step with
        // the shown text.
        URLs = GetUrls(str);
        if (IsViewExist)
        {
            View.SetValue(str);
            View.SetValueIsClicked(URLs != null && URLs.Length > 0);
        }
    }

    string[] GetUrls(string str)
    {
        // Each regex match becomes one entry, so no match gives an empty array rather than null.
        MatchCollection matches = Regex.Matches(str, "htt[p|ps]+\\:[^\\s]+");
        string[] result = new string[matches.Count];
        for (int i = 0; i < matches.Count; i++)
        {
            result[i] = matches[i].Value;
        }
        return result;
    }

    public bool IsSelected { get; private set; }

    public void Update()
    {
        // The flag is cleared before recalculating, so the height getter below returns the cached
        // result instead of measuring again.
        if (isHeightDirty)
        {
            isHeightDirty = false;
            RecalcHeight();
            if (IsViewExist)
            {
                View.SetHeight(height);
            }
        }
    }
}
