/*
 * Shows a modal dialog for saving the current filter either as a new named preset or over an
 * existing preset picked from a dropdown. Open stores three callbacks, clears the name field,
 * fills the dropdown and starts in create mode; the two toggles switch between the name input with
 * the create button and the dropdown with the update button. Each exit path calls ClearAndClose
 * before its callback, so the dialog is hidden and the dropdown emptied by the time the caller
 * runs. Escape and Return are handled through the trigger list in Consume, and all other input is
 * swallowed.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using issue;
using ui.common;
using ui.text;
using UnityEngine;

public class CreateIssueFilterPresetMessageBox : MonoBehaviour, IToggleConsumer
{
    public static CreateIssueFilterPresetMessageBox Instance => Singleton<CreateIssueFilterPresetMessageBox>.Instance;

    [SerializeField] public iGUIElement container;

    [SerializeField] private Element closeBtn;

    [SerializeField] private ToggleButton createNewPresetToggle;
    [SerializeField] private ToggleButton updateExistingPresetToggle;

    [SerializeField] private iGUIElement containerInput;

    [SerializeField] private OnelineField newNameInput;

    [SerializeField] private iGUIElement containerDropDown;

    [SerializeField] private PresetsCoreDropDown dropdown;

    [SerializeField] private Element updateBtn;
    [SerializeField] private Element createBtn;

    [SerializeField] private Element blocker;

    /// <summary>
    /// Passed to dropdown.Refresh as the visible item count.
    /// </summary>
    private int dropDownVisibleItems = 6;

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    private Action OnCancel;

    private Action<PresetCore> OnUpdate;
    private Action<string> OnCreateNew;

    private List<TriggerData> triggers;

    /// <summary>
    /// Write-only: the container's enabled state is what IsActive reads back, and VisibleProp
    /// carries the change to the GUI message registration.
    /// </summary>
    private bool IsVisible
    {
        set
        {
            container.setEnabled(value);
            VisibleProp.Value = value;
        }
    }


    private void Awake()
    {
        triggers = new List<TriggerData>
        {
            UIHelper.Generate(closeBtn, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
            new TriggerData("HandleInputEnter", HandleEnterClick,   () => containerInput.enabled,    new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
        };

        blocker.clickCallback += () => { }; // всегда блокируем
        closeBtn.clickCallback += CloseBtn_clickCallback;
        createBtn.clickCallback += HandleEnterClick;
        updateBtn.clickCallback += UpdateBtn_clickCallback;
        newNameInput.valueChangeCallback += HandleInputValueChanged;
        createNewPresetToggle.clickCallback += CreateNewPresetToggle_clickCallback;
        updateExistingPresetToggle.clickCallback += UpdateExistingPresetToggle_clickCallback;

        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
    }

    /// <summary>
    /// The dialog always opens in create mode with an empty name, so the create button starts
    /// non-interactable.
    /// </summary>
    public void Open(List<PresetCore> elements, int elementIndexForDefaultUpdate, Action OnCancel, Action<PresetCore> OnUpdate, Action<string> OnCreateNew)
    {
        this.OnCancel = OnCancel;
        this.OnUpdate = OnUpdate;
        this.OnCreateNew = OnCreateNew;

        IsVisible = true;

        ToggleView(true);

        newNameInput.Value = string.Empty;
        UpdateCrateBtnInteractable();

        // With no presets to update, the update toggle is made passive, leaving only create mode.
        updateExistingPresetToggle.Passive = elements.Count == 0;

        dropdown.Refresh(elements, dropDownVisibleItems, elementIndexForDefaultUpdate, true);

        // Focus goes to the name field so typing and Return work at once.
        newNameInput.focus();
    }

    private void UpdateExistingPresetToggle_clickCallback()
    {
        ToggleView(false);
    }

    private void CreateNewPresetToggle_clickCallback()
    {
        ToggleView(true);
    }

    /// <summary>
    /// Unfocus and collapse first so no field or open list stays active once the container is
    /// disabled.
    /// </summary>
    private void ClearAndClose()
    {
        newNameInput.unFocus();
        dropdown.Expanded = false;
        dropdown.Clear();
        IsVisible = false;
    }

    private void HandleInputValueChanged(TextControl txc)
    {
        UpdateCrateBtnInteractable();
    }

    /// <summary>
    /// Create is allowed only for a non-empty name; a name of only spaces still counts as
    /// non-empty.
    /// </summary>
    private void UpdateCrateBtnInteractable()
    {
        createBtn.Interactable = newNameInput.Value != string.Empty;
    }

    private void CloseBtn_clickCallback()
    {
        ClearAndClose();
        OnCancel.Invoke();
    }

    private void UpdateBtn_clickCallback()
    {
        // The selection is read before ClearAndClose, which clears the dropdown.
        var selectedPreset = dropdown.SelectedItem;

        ClearAndClose();

        if (selectedPreset != null)
        {
            OnUpdate.Invoke(selectedPreset);
        }
        else
        {
            Debug.LogError("this is not supported beh");
            OnCreateNew.Invoke("New Preset Name");
        }
    }

    /// <summary>
    /// Shared by the create button and the Return trigger; the interactable check keeps Return from
    /// creating a preset with an empty name.
    /// </summary>
    private void HandleEnterClick()
    {
        if (createBtn.Interactable)
        {
            // The name is read before ClearAndClose so the callback still gets the typed text.
            string newName = newNameInput.Value;
            ClearAndClose();

            OnCreateNew.Invoke(newName);
        }
    }

    /// <summary>
    /// Keeps the two toggles exclusive and enables only the input, dropdown and button that belong
    /// to the chosen mode.
    /// </summary>
    private void ToggleView(bool createNew)
    {
        createNewPresetToggle.CurrentState = createNew ? 1 : 0;
        updateExistingPresetToggle.CurrentState = createNew ? 0 : 1;

        containerInput.setEnabled(createNew);
        containerDropDown.setEnabled(!createNew);

        createBtn.setEnabled(createNew);
        updateBtn.setEnabled(!createNew);
    }

    public void Consume(IReusableData inputData)
    {
        // After the triggers run, all remaining input is consumed so none reaches elements behind
        // the dialog.
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("CreateIssueFilterPresetMessageBox");
        UIHelperShared.Fill(log, triggers, true);
    }
    public bool IsActive => container.enabled;
}
