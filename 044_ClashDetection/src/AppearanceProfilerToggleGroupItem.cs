/*
 * One tab in the filter strip. It holds its FilterEnum value and shows state 1 of its
 * MultiStateButton6 when selected and state 0 otherwise. A click only reports the item's own
 * value; the group decides the selection and then calls SetState on every item.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;

public class AppearanceProfilerToggleGroupItem : MonoBehaviour
{
    [SerializeField]
    private MultiStateButton6                   multiStateBtn;
    
    [SerializeField]
    private Image                               background;
    
    private FilterEnum                          value;

    [SerializeField]
    private LayoutElement                       layoutElement;

    public event Action<FilterEnum> OnClick;
    
    private void Awake()
    {
        multiStateBtn.OnClick.AddListener(Click);
    }
    
    public void ApplyGroup(FilterEnum filter)
    {
        value = filter;
        // The item starts unselected until the group's SetValue picks a tab.
        Unselect();
    }

    public void SetState(FilterEnum value)
    {
        if (value == this.value)
        {
            Select();
            return;
        }
       
        Unselect();
    }
    
    private void Select() 
    {
       multiStateBtn.SetState(1);
    }

    private void Unselect()
    {
        multiStateBtn.SetState(0);
    }
    
    
    private void Click()
    {
        // Clicking does not change this item's own state; it changes only when the group calls
        // SetState.
        OnClick?.Invoke(value);
    }

    public void SetWidth(float w)
    {
        layoutElement.preferredWidth = w;
    }
}
