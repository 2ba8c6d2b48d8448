/*
 * A collapsible category header that holds DescriptionRows. A click on its button and a call to
 * Expand both run OnExpandClick. That method toggles the button and the expanded flag, hides or
 * shows every row, and then fires Expanded so the owner can relayout. A group starts expanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using ui.text;
using iGUI;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class DescriptionGroup : MonoBehaviour
{
    [SerializeField]
    ToggleButton expandButton;

    [SerializeField]
    iGUIContainer descriptionsHolder;

    public Action Expanded = () => { };

    List<DecriptionRow> descriptions;

    bool expanded = true;

    iGUIContainer holder;

    void Awake()
    {
        descriptions = new List<DecriptionRow>();

        expandButton.clickCallback +=  OnExpandClick;
        holder = GetComponent<iGUIContainer>();
    }

    public void SetOrder(int order)
    {
        holder.order = order;
    }

    public void SetName(string categoryName)
    {
        expandButton.Title = categoryName;
    }  

    

    /// <summary>
    /// Resets the row's y position to 0 and makes this group its parent. It also replaces the row's
    /// own Expanded callback with an empty one, so row expansions no longer reach whatever was
    /// attached before.
    /// </summary>
    public void AddDescription(DecriptionRow description)
    {
        descriptions.Add(description);
        description.GetComponent<iGUIElement>().positionAndSize.y = 0;
        description.descriptionGroupParent = this;
        description.Expanded = () => { };
    }

    /// <summary>
    /// Acts only when the requested state differs, so repeated calls do not toggle the group back.
    /// </summary>
    public void Expand(bool state) {
        if (state == expanded) {
            return;
        }
        OnExpandClick();
    }

    void OnExpandClick() {
        expandButton.Toggle();        
        expanded = !expanded;
        if (expanded) {
            ShowItems();
        } else {
            HideItems();
        }
        Expanded();
    }

    

    private void HideItems() {
        foreach (var description in descriptions) {
            description.Hide(true);
        }
    }

    private void ShowItems() {
        foreach (var description in descriptions.Where(description => description != null)) {            
            description.Hide(false);
        }
    }

    public void RestoreVisibility()
    {
        holder.enabled = true;       
    }

    /// <summary>
    /// Returns the header to expanded with its button on; the rows themselves are not touched here.
    /// </summary>
    public void ResetView()
    {
        RestoreVisibility();
        holder.order = 0;
        holder.positionAndSize.y = 0;   
        expanded = true;
        expandButton.On();
    }

    public void ResetModel()
    {
        descriptions.Clear();
        Expanded = () => { };
    }

   
}
