/*
 * Modal dialog that asks for a new project title and reports it through callbacks. Show stores the
 * callbacks and starting title, then makes the container visible and focuses the field. Confirm
 * passes the title to onFinish, Cancel calls onCancel, and both hide the dialog. Layout work is
 * deferred through two dirty flags read in Update. Refresh enables Confirm only for a non-blank
 * title. Reposition sizes the field, scroll area and dialog and leaves room for a touch keyboard.
 * A coroutine checks the layout container once a second to notice the keyboard. Return and Escape
 * are bound to Confirm and Cancel and handled only while the dialog is visible.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using UnityEngine;
using ui;

public class ProjectSaveAsMessage : MonoBehaviour, input2.IToggleConsumer
{
    public static ProjectSaveAsMessage Instance => Singleton<ProjectSaveAsMessage>.Instance;
    [SerializeField]
    public iGUI.iGUIElement container = default;

    [SerializeField]
    private iGUI.iGUIElement messageContainer = default;

    [SerializeField]
    private iGUI.iGUIElement message = default;

    [SerializeField]
    private iGUI.iGUIElement iosLayoutContainer = default;

    [SerializeField]
    private Element blocker = default;

    [SerializeField]
    private Element confirm = default;

    [SerializeField]
    private Element cancel = default;

    [SerializeField]
    private iGUI.iGUIScrollView scroll = default;

    [SerializeField]
    private ui.text.MultilineField textField = default;

    /// <summary>
    /// Reused to measure the title's wrapped height on each change.
    /// </summary>
    private readonly GUIContent _content = new GUIContent();
    /// <summary>
    /// Mirrors IsVisible; it is registered with iGUIHelper and drives HandleVisibilityChanged.
    /// </summary>
    private readonly EventedProperty<bool> visibleProp = new EventedProperty<bool>();

    private Action<string> onFinish = null;
    private Action onCancel = null;
    private float lastTextHeight = 0;
    private string _newProjectTitle;
    private List<input2.TriggerData> triggers;

    private string NewProjectTitle
    {
        get => _newProjectTitle;
        set
        {
            // Unchanged values return early. A new title requests a refresh but a reposition only
            // if its wrapped height changed, so typing within one line doesn't re-lay out the
            // dialog.
            if (_newProjectTitle == value)
            {
                return;
            }
            _newProjectTitle = value;
            FireRefreshRequest();

            _content.text = _newProjectTitle;

            var textHeight = textField.Style.CalcHeight(_content, textField.getAbsoluteRectNonScaled().width);

            if (!Mathf.Approximately(lastTextHeight, textHeight))
            {
                lastTextHeight = textHeight;
                FireRepositionRequest();
            }
        }
    }

    bool input2.IToggleConsumer.IsActive => IsVisible;

    private void InitHotkeys()
    {
        triggers = new List<input2.TriggerData>();

        // Return triggers Confirm and Escape triggers Cancel, through the same click callbacks as
        // the buttons.
        triggers.Add(UIHelper.Generate(confirm,
            new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)));

        triggers.Add(UIHelper.Generate(cancel,
            new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)));
    }

    public bool IsVisible
    {
        get => container.enabled;
        private set
        {
            if (container.enabled == value)
            {
                return;
            }

            container.enabled = value;
            if (container.enabled)
            {
                // Focusing on show lets the user type straight away.
                textField.focus();
                FireRefreshRequest();
            }

            visibleProp.Value = value;
        }
    }

    private void Awake()
    {
        InitHotkeys();
        blocker.clickCallback += () => { };
        confirm.clickCallback += confirm_clickCallback;
        cancel.clickCallback += cancel_clickCallback;
        textField.valueChangeCallback += OnMessageTextChanged;

        iGUIHelper.RegisterIGUIMsg(this.visibleProp, true, this);

        // SetHandlerAndCall also runs the handler once at once with the current value.
        this.visibleProp.SetHandlerAndCall(HandleVisibilityChanged);
    }

    private void Start()
    {
        StartCoroutine(CheckIfKeyboardIsOut());
    }

    public void Show(string str, Action<string> onFinish, Action onCancel)
    {
        this.onFinish = onFinish;
        this.onCancel = onCancel;
        // The title is set before showing because HandleVisibilityChanged copies NewProjectTitle
        // into the field as the dialog opens.
        NewProjectTitle = str;
        IsVisible = true;
    }

    public void ForceClose()
    {
        // Clearing the callbacks first means neither fires for a forced close.
        this.onFinish = null;
        this.onCancel = null;
        IsVisible = false;
    }

    private void HandleVisibilityChanged(bool visible)
    {
        if (visible)
        {
            textField.Title = NewProjectTitle;
        }
    }

    private void cancel_clickCallback()
    {
        // The callback runs before the dialog hides; Confirm below does the same.
        this.onCancel?.Invoke();
        IsVisible = false;
    }

    private void confirm_clickCallback()
    {
        this.onFinish?.Invoke(NewProjectTitle);
        IsVisible = false;
    }

    private void OnMessageTextChanged(ui.text.TextControl text)
    {
        // Each edit is passed through FormatStringFromInputField before it is stored.
        NewProjectTitle = text.Title.FormatStringFromInputField();
    }

    /// <summary>
    /// Starts true so the first visible frame refreshes the Confirm state.
    /// </summary>
    private bool doesNeedRefreshUI = true;

    private void Update()
    {
        if (!IsVisible)
        {
            return;
        }

        if (doesNeedRefreshUI)
        {
            Refresh();
            doesNeedRefreshUI = false;
        }

        if (doesNeedRepositionContent)
        {
            RepositionContent();
            doesNeedRepositionContent = false;
        }
    }

    public void FireRefreshRequest()
    {
        doesNeedRefreshUI = true;
    }

    private void Refresh()
    {
        // Confirm is disabled for a null, empty or whitespace-only title.
        confirm.Interactable = !string.IsNullOrWhiteSpace(NewProjectTitle);
    }

    private bool doesNeedRepositionContent = true;
    public void FireRepositionRequest()
    {
        doesNeedRepositionContent = true;
    }

    private void RepositionContent()
    {
        var allContentHeight = 0f;

        var padding = 0f;

        // message Input Field

        textField.setY(padding);
        allContentHeight += padding;

        var content = new GUIContent(textField.Value);
        var textHeight = textField.Style.CalcHeight(content, textField.getAbsoluteRectNonScaled().width);
        textHeight += 18;

        textField.setHeight(textHeight);
        allContentHeight += textHeight;

        // Example: the area grows from 40 to 58, a difference of 18, and the scroll position moves
        // down by the same 18.
        var heightDiff = allContentHeight - scroll.areaHeight;
        scroll.areaHeight = allContentHeight;

        scroll.setVerticalScrollPosition(scroll.scrollPosition.y + heightDiff);

        const int topRoom = 128;
        var keyboardRect = iosLayoutContainer.getAbsoluteRectNonScaled();
        // When the container's y is above -30, the bottom margin equals the 128 top margin;
        // otherwise it is the touch keyboard height from iOSLayoutCorrector.
        var bottomRoom = keyboardRect.y > -30 ? topRoom : Singleton<ui.iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight;

        messageContainer.setMargin(new RectOffset(0, 0, topRoom, bottomRoom));

        var containerHeight = messageContainer.getAbsoluteRectNonScaled().height;

        const int titleAndMargins = 48 + 48;
        // Example: content 58 plus 96 for title and margins gives 154, but the height is capped at
        // the container's height, say 120.
        var messageHeight = Mathf.Min(titleAndMargins + allContentHeight, containerHeight);

        message.setHeight(messageHeight);

        messageContainer.container.refreshRect();
    }

    private IEnumerator CheckIfKeyboardIsOut()
    {
        // Polls once a second and only reacts while the dialog is visible; any change in the
        // container's y requests a reposition.
        float lastContainerY = iosLayoutContainer.getAbsoluteRectNonScaled().y;
        while (true)
        {
            if (IsVisible)
            {
                float newContainerY = iosLayoutContainer.getAbsoluteRectNonScaled().y;
                if (!Mathf.Approximately(lastContainerY, newContainerY))
                {
                    lastContainerY = newContainerY;
                    FireRepositionRequest();
                }
            }

            yield return new WaitForSeconds(1f);
        }
    }

    #region Input
    void input2.IConsumer.Consume(input2.IReusableData inputData)
    {
        input2.Strategy.Consume(inputData, triggers);
        // All remaining input is consumed, so nothing reaches other consumers while the dialog is
        // active.
        inputData.ConsumeAllData();
    }
    #endregion

    void input2.IConsumer.Fill(input2.Input2Log log)
    {
        log.Add("Save Project As");
        UIHelperShared.Fill(log, triggers, true);
    }
}
