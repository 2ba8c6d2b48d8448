/*
 * Notification panel that passes its two button clicks on as OnDone and OnDontNotify. Showing it
 * through Visible resizes the container to fit the label's current text.
 */
using System;
using iGUI;
using UnityEngine;

public class UndoNotification : MonoBehaviour
{
    [SerializeField] iGUIElement container;
    [SerializeField] ui.common.Element notifLabel;
    [SerializeField] ui.common.Element doneBtn;
    [SerializeField] ui.common.Element dontNotifyBtn;

    public event Action OnDone;
    public event Action OnDontNotify;

    void Start()
    {
        doneBtn.clickCallback += DoneBtn_clickCallback;
        dontNotifyBtn.clickCallback += DontNotifyBtn_clickCallback;
    }

    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        set
        {
            container.enabled = value;
            // The height is recomputed only when the panel is shown, not when it is hidden.
            if (value)
            {
                Reposition();
            }
        }
    }

    /// <summary>
    /// Height is the label text height at its width, plus the label's y offset, 9 units of padding
    /// and btnsHeight. Example: text 40 and offset 10 give 40 + 10 + 9 + 48 = 107.
    /// </summary>
    private void Reposition()
    {
        GUIContent content = new GUIContent(notifLabel.LocalazedText);
        float height = notifLabel.Style.CalcHeight(content, notifLabel.getAbsoluteRectNonScaled().width);
        height += notifLabel.positionAndSize.y + 9 + btnsHeight;
        container.setHeight(height);
    }

    private int btnsHeight = 48;

    private void DontNotifyBtn_clickCallback()
    {
        OnDontNotify?.Invoke();
    }

    private void DoneBtn_clickCallback()
    {
        OnDone?.Invoke();
    }
}
