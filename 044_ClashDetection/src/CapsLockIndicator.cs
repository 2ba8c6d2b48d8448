/*
 * Shows a caps-lock warning on the required toggle button: state 1 while the text control is
 * focused and caps lock is on, 0 otherwise. Focus, unfocus and caps-lock events all call Refresh,
 * which does nothing while the button is disabled.
 */
using UnityEngine;
using ui.common;
using ui.text;
using iGUI;


[RequireComponent(typeof(ToggleButton))]
public sealed class CapsLockIndicator : MonoBehaviour
{
    [SerializeField]
    private TextControl textControlElement;

    private ToggleButton holder;

    bool IsVisible => holder.enabled;

    public void Refresh()
    {
        if (IsVisible == false)
        {
            return;
        }
        holder.CurrentState = textControlElement.Focused && InputHelper.Instance.IsCapsLockActive ? 1 : 0;
    }

    void Start()
    {
        holder = GetComponent<ToggleButton>();
        textControlElement.focusCallback += (e)=> Refresh();
        textControlElement.unFocusCallback += (e)=> Refresh();
        InputHelper.Instance.OnCapscLockStateWasChanged += Refresh;
    }

    void OnDestroy()
    {
        InputHelper.Instance.OnCapscLockStateWasChanged -= Refresh;
    }

}
