/*
 * Runs a modal dialog for entering a new stamp category name. Open stores the cancel and done
 * callbacks, clears the field and error, shows the container and focuses the input. Every edit is
 * passed through StampsHelperShared.CheckCategoryName. Escape and Return hotkeys, like the close
 * and done buttons, end in either OnCancel or a trimmed, non-empty name sent to OnDone. While the
 * dialog is visible, Update repaints it every frame and grows the panel to fit any error message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CreateStampCategoryMessageBox : MonoBehaviour, input2.IToggleConsumer, input2.IConsumer
{
    [SerializeField]
    private iGUI.iGUIElement container;
    [SerializeField]
    private iGUI.iGUIElement panelContainer;

    [Header("Create New Category")]
    [SerializeField]
    private iGUI.iGUIElement categoryInputEmptyText;
    [SerializeField]
    private ui.text.OnelineField categoryInput;

    [Header("Error message")]
    [SerializeField]
    private iGUI.iGUIElement messageContainer;
    [SerializeField]
    private ui.common.Element messageElement;

    [Header("finish buttons")]
    [SerializeField]
    private ui.common.Element closeBtn;
    [SerializeField]
    private ui.common.Element doneBtn;

    [Space]
    [SerializeField]
    private ui.common.Element blocker;

    private string _errorMessage;

    private System.Action OnCancel;
    private System.Action<string> OnDone;

    private List<input2.TriggerData> triggers; 

    /// <summary>
    /// Panel height with no error message showing, captured in Start and used as the base for each
    /// layout pass.
    /// </summary>
    private float initialPanelHeight;

    private void FireRepaintRequest()
    {
    }

    private string ErrorMessage
    {
        get
        {
            return _errorMessage;
        }
        set
        {
            if (_errorMessage == value)
            {
                return;
            }
            _errorMessage = value;
            FireRepaintRequest();
        }
    }

    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    private bool IsVisible
    {
        get
        {
            return VisibleProp.Value;
        }
        set
        {
            container.setEnabled(value);
            VisibleProp.Value = value;
        }
    }
    public bool IsActive => IsVisible;

    void Awake()
    {
        // Escape is routed through the close button's handler and Return calls TryFinish, so both
        // keys behave like the matching buttons.
        triggers = new List<input2.TriggerData>()
        {
          UIHelper.Generate(this.closeBtn, new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
          new input2.TriggerData("HandleInputEnter", (Action)this.TryFinish, new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter))
        };

        blocker.clickCallback += () => { };

        closeBtn.clickCallback += CloseBtn_clickCallback;
        doneBtn.clickCallback += TryFinish;

        categoryInput.valueChangeCallback += CategoryInput_TitleChanged;
        iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);

    }

    private void Start()
    {
        initialPanelHeight = panelContainer.rect.height;
        // If the message area is enabled in the scene at start, its height is removed so the
        // baseline excludes it.
        initialPanelHeight -= (messageContainer.enabled ? messageContainer.rect.height : 0f);
    }

    private void Update()
    {
        if (!IsVisible)
        {
            return;
        }

        Repaint();
    }

    private void Repaint()
    {
        messageElement.Title = ErrorMessage;
        categoryInputEmptyText.setEnabled(!categoryInput.Focused && string.IsNullOrEmpty(categoryInput.Value));

        UpdateLayout();
    }

    private UnityEngine.GUIContent contentCache = new UnityEngine.GUIContent();

    private void UpdateLayout()
    {
        contentCache.text = ErrorMessage;
        // With no error the extra height is zero; otherwise it is measured with the message style
        // at the element's current width.
        float msgHeight = string.IsNullOrEmpty(ErrorMessage) ? 0 : messageElement.Style.CalcHeight(contentCache, messageElement.rect.width);

        // For example, a baseline of 200 and a message measuring 40 gives a target of 240.
        float targetPanelHeight = initialPanelHeight + msgHeight;

        // The containers are resized only when the panel is not already at the target, so a stable
        // layout is not reset every frame.
        if (!Mathf.Approximately(targetPanelHeight, panelContainer.rect.height))
        {
            messageContainer.setHeight(msgHeight);
            messageContainer.enabled = !string.IsNullOrEmpty(ErrorMessage);
            panelContainer.setHeight(targetPanelHeight);
        }
    }

    public void Open(Action OnCancel, Action<string> OnDone)
    {
        this.OnCancel = OnCancel;
        this.OnDone = OnDone;

        // Clearing both values here means a reopened dialog never shows the previous name or
        // error.
        categoryInput.ValueSilent = string.Empty;
        ErrorMessage = string.Empty;

        IsVisible = true;
        categoryInput.focus();
    }

    private void CategoryInput_TitleChanged(ui.text.TextControl textInput)
    {
        // Each edit rewrites the field with the checked form of the name.
        textInput.ValueSilent = StampsHelperShared.CheckCategoryName(textInput.Value);
    }

    private void ClearAndClose()
    {
        categoryInput.ValueSilent = string.Empty;
        categoryInput.unFocus();
        IsVisible = false;
    }

    private void TryFinish()
    {
        // The name is checked again and trimmed, so input of only spaces ends up empty.
        string title = StampsHelperShared.CheckCategoryName(categoryInput.Value).Trim();

        // The checked, trimmed name is written back so the field shows what was actually
        // evaluated.
        categoryInput.ValueSilent = title;


        // An empty name keeps the dialog open and shows a localized prompt instead of calling
        // OnDone.
        if (title == String.Empty)
        {
            title = null;
            ErrorMessage = aux.UserText.GetLocalizedString("Please specify category");
        }

        if (title != null)
        {
            // Closing first means the field is cleared and the dialog hidden by the time OnDone
            // runs.
            ClearAndClose();
            OnDone(title);
        }
    }

    private void CloseBtn_clickCallback()
    {
        ClearAndClose();
        OnCancel();
    }

    public void Consume(input2.IReusableData inputData) 
    {
        input2.Strategy.Consume(inputData, triggers);
        // After the triggers run, the rest of the input is consumed as well, so no input is passed
        // on from this dialog.
        inputData.ConsumeAllData();
    }
    public void Fill(input2.Input2Log log) 
    {
        log.Add("CreateStampCategoryMessageBox");
        UIHelperShared.Fill(log, triggers, logTabs: true);
    }
}
