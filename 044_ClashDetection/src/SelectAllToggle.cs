/*
 * A select-all checkbox with a caption that always names the action the next click would do.
 * SetIsToggle maps a bool to the All or None state.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;

public class SelectAllToggle : MonoBehaviour
{
    [SerializeField]
    private SearchSetPickerComponent.MultistateCheckbox toggle;
    
    [SerializeField]
    private Text selectAllCaption;

    public event Action OnClicked;
    
    private void Awake()
    {
        // A click only raises OnClicked; the checkbox state changes only when the owner calls
        // SetIsToggle or SetState.
        toggle.OnClick += () => OnClicked?.Invoke();
    }

    public void SetIsToggle(bool value)
    {
        if (value)
        {
            SetState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.All);
            return;
        }
        
        SetState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None);
    }

    public void SetState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState state)
    {
        toggle.Refresh(state);
        // Any state other than None shows "Deselect all", so a partial state offers to deselect.
        selectAllCaption.text = state == SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None ? UserText.SelectAll : UserText.DeselectAll;
    }
}
