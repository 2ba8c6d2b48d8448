/*
 * One key/value line in a searchable description list, belonging to a DescriptionGroup. Set stores
 * lowercase copies of both texts for searching, and it uses whether the value text is clipped to
 * decide if the row can expand and how tall it gets. OnExpand switches between the initial and
 * full heights and fires Expanded. Contains records which side matched, and SelectItem and
 * HighlightItem color the key and value backgrounds from those flags, so Contains must run first.
 * ResetView restores the layout, and ResetModel clears the data and callbacks.
 */
using System;
using UnityEngine;

using ui.text;
using iGUI;
using System.Linq;
using Debug = UnityEngine.Debug;
using ui.common;

public class DecriptionRow : MonoBehaviour, SearchableItem
{
    [SerializeField]
    TextControl key;
    [SerializeField]
    TextControl value;//showed only for filtering
    [SerializeField]
    iGUIPanel valueBackground;//showed only for filtering

    /// <summary>
    /// Expanded defaults to an empty delegate, so it can be invoked without a null check;
    /// ResetModel and DescriptionGroup.AddDescription put an empty delegate back.
    /// </summary>
    public Action Expanded = () => { };

    public Color defaultColor;
    public Color highlightColor;
    public Color selectionColor;

    public float height;

    public ToggleButton expandButton;

    iGUIContainer holder;

    string keyText;
    string valueText;      

    bool keyContains;
    bool valueContains;

    float fullHeight;
    float initialHeight;

    public DescriptionGroup descriptionGroupParent;

    public bool IsHided() {
        return !holder.enabled;
    }

    public DescriptionGroup GetGroupParent() => descriptionGroupParent;

    void Awake()
    {            
        holder = GetComponent<iGUIContainer>();
        // The height laid out in the scene becomes the collapsed height that every later reset
        // returns to.
        initialHeight = height = holder.getAbsoluteRectNonScaled().height;

        if (expandButton != null) {
            expandButton.clickCallback += OnExpand;
        }
    }

    void OnExpand() {
        expandButton.Toggle();
        // After the toggle, an off button means collapsed, so the row takes the initial height; on
        // means the full height computed in Set.
        height = expandButton.IsOff ? initialHeight : fullHeight;
        holder.setHeight(height);
        Expanded();
        value.RefreshVisibleText();//without this key text will have an incorrect height level
    }

         
    /// <summary>
    /// Case is ignored by lowercasing the search text, because keyText and valueText are already
    /// stored lowercase. For example, "Wall" matches the key "Wall Type", since "wall" is inside
    /// "wall type". keyText and valueText stay null until Set or ResetModel runs.
    /// </summary>
    public bool Contains(string searchString)
    {
        if (string.IsNullOrEmpty(searchString))
        {
            keyContains   = false;
            valueContains = false;
            return false;
        }
       
        keyContains   = keyText.Contains(searchString.ToLower());
        valueContains = valueText.Contains(searchString.ToLower());
        return keyContains || valueContains;
    }

    public void SelectItem() {
        key.backgroundColor          = keyContains   ? selectionColor : defaultColor;
        valueBackground.backgroundColor = valueContains ? selectionColor : defaultColor;
    }

    

    public void HighlightItem()
    {
        key.backgroundColor          = keyContains   ? highlightColor : defaultColor;
        valueBackground.backgroundColor = valueContains ? highlightColor : defaultColor;
    }

    public void RemoveHighlighting()
    {
        key.backgroundColor          = defaultColor;
        valueBackground.backgroundColor = defaultColor;
    }

    public void RestoreVisibility()
    {
        holder.enabled = true;
    }

    public void ResetView()
    {
        RestoreVisibility();
        RemoveHighlighting();        
        fullHeight = height = initialHeight;
        holder.order = 0;
        holder.positionAndSize.y = 0;
    }

    public void ResetModel()
    {
        keyText   = string.Empty;
        valueText = string.Empty;
        keyContains   = false;
        valueContains = false;
        descriptionGroupParent = null;
        Expanded = () => { }; 
    }

    public float GetYPosition()
    {
        return holder.getAbsoluteRectNonScaled().y;
    }

    public float GetOrder()
    {
        return holder.order;
    }

    public void SetOrder(int order)
    {
        holder.order = order;
    }

    public void Hide(bool state) {
        holder.setEnabled(!state);
    }

    public void Set(string keyStr, string valStr) {
        // A text longer than 5000 characters is shown as empty rather than cut.
        if (keyStr.Length > 5000)
            keyStr = string.Empty;
        if (valStr.Length > 5000)
            valStr = string.Empty;
        keyText   = keyStr.ToLower();
        valueText = valStr.ToLower();
        key.Value   = keyStr;
        value.Value = valStr;

        // When the value is clipped, the button is set off and made usable, and the full height is
        // the text's required height plus 20, so 60 becomes 80. Otherwise the button is set on but
        // disabled, and the row cannot grow.
        if (value.IsClipped) {
            if (expandButton != null) {
                expandButton.Off();
                expandButton.enabled = true;
            }                        
            fullHeight = value.RequiredHeight() + 20;
        } else {
            if (expandButton != null) {
                expandButton.On();
                expandButton.enabled = false;
            }
            fullHeight = initialHeight;
        }
    }
}
