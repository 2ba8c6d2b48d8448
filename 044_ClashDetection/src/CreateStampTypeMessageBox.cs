/*
 * Shows a modal form that collects an abbreviation, a description and a category for a new stamp
 * type, then passes the result to a callback the caller supplies. Open stores the callbacks and an
 * existence checker, clears the fields, fills the category drop-down and picks either the
 * drop-down view or the new-category text view. isCreatingNewCategory records which view is shown,
 * and CreateData uses it to decide how to build the result. While the form is visible, Update
 * repaints every frame, copying ErrorMessage into the message element and resizing the panel to
 * fit it. Enter, Done, Escape and Close all end in ClearAndClose, and OnDone or OnCancel runs only
 * after the form has been reset.
 */
using UnityEngine;
using ui.text;
using System;
using System.Collections.Generic;
using iGUI;
using ui.common;
using markup;
using vim;
using Localization;
using aux;

/// <summary>
/// Implements IToggleConsumer so the input system can route the Escape and Return hotkeys here
/// through Consume.
/// </summary>
public class CreateStampTypeMessageBox : MonoBehaviour, input2.IToggleConsumer
{
    /// <summary>
    /// Result handed to OnDone. CreateData always sets exactly one of the two category fields:
    /// selectedCategory for an existing or no-category entry, or newCategoryName for a trimmed name
    /// that has no category yet.
    /// </summary>
    public struct ReturnData
    {
        public string ABR;
        public string Description;
        public StampsCategory selectedCategory;
        public string newCategoryName;
    };

    [SerializeField] private iGUI.iGUIElement container;
    [SerializeField] private iGUI.iGUIElement panelContainer;
    [SerializeField] private OnelineField abrInput;
    [SerializeField] private ui.text.MultilineField descriptionInput;

    [Header("Create New Category")]
    [SerializeField] private iGUI.iGUIElement containerCategoryInput;
    [SerializeField] private iGUI.iGUIElement categoryInputEmptyText;
    [SerializeField] private OnelineField categoryInput;
    [SerializeField] private Element clearCategoryInput;

    [Header("Select Category")]
    [SerializeField] private iGUI.iGUIElement containerDropDown;
    [SerializeField] private StampCategoryDropDown dropDown;
    [SerializeField] private Element addCategory;

    [Header("Error message")]
    [SerializeField] private iGUI.iGUIElement messageContainer;
    [SerializeField] private Element messageElement;

    [Header("finish buttons")]
    [SerializeField] private Element closeBtn;
    [SerializeField] private Element doneBtn;

    [Space]
    [SerializeField] private Element blocker;

    /// <summary>
    /// Registered with iGUIHelper in Awake. IsVisible writes both this property and the container's
    /// enabled state, so the two stay in step.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    private bool IsVisible
    {
        get { return VisibleProp.Value; }
        set
        {
            VisibleProp.Value = value;
            container.setEnabled(value);
        }
    }

    private void FireRepaintRequest()
    {
    }

    /// <summary>
    /// The setter ignores a value equal to the current one. The text only reaches the screen when
    /// Repaint copies it into messageElement.
    /// </summary>
    private string _errorMessage;
    private string ErrorMessage
    {
        get { return _errorMessage; }
        set
        {
            if (_errorMessage == value)
                return;
            _errorMessage = value;
            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Number of rows passed to the drop-down's Refresh.
    /// </summary>
    private int dropDownVisibleItems = 6;
    /// <summary>
    /// True while the free-text category field is shown in place of the drop-down. It changes only
    /// through ToggleCategoryView.
    /// </summary>
    private bool isCreatingNewCategory = true;

    private Action OnCancel;
    private Action<ReturnData> OnDone;

    /// <summary>
    /// Built in Awake and matched against incoming input in Consume.
    /// </summary>
    private List<input2.TriggerData> triggers;

    public bool IsActive
    {
        get { return IsVisible; }
    }

    private void Awake()
    {
        // Escape goes through closeBtn's trigger and Return goes to HandleEnterClick. Both use
        // HotkeyOptions.FullMatch_Blocker_NotLetter.
        triggers = new List<input2.TriggerData>
        {
            UIHelper.Generate(closeBtn, new input2.HotKeyConfig[] {
                new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)}),
            new input2.TriggerData("HandleInputEnter", HandleEnterClick, new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter))
        };

        blocker.clickCallback += () => { };
        closeBtn.clickCallback += CloseBtn_clickCallback;
        doneBtn.clickCallback += DoneBtn_clickCallback;
        // ShouldChangeValue rejects any edit longer than four characters. The value-changed
        // handler then passes the text that was accepted through CheckABR.
        abrInput.valueChangeCallback += NameInput_TitleChanged;
        abrInput.ShouldChangeValue += NameInput_ShouldChangeValue;
        descriptionInput.valueChangeCallback += DescriptionInput_ValueChanged;
        categoryInput.valueChangeCallback += CategoryInput_TitleChanged;
        clearCategoryInput.clickCallback += ClearCategoryInput_clickCallback;
        addCategory.clickCallback += ShowNewCategoryView;

        iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
    }

    private IStampExistsChecker stampExistsChecker;
    private StampsCategory noCategory;

    private float initialPanelHeight;

    private void Start()
    {
        // Stores the panel height without the error message, so UpdateLayout can add the measured
        // message height back. For example, a 300-high panel with an enabled 40-high message gives
        // 260.
        initialPanelHeight = panelContainer.rect.height;
        initialPanelHeight -= messageContainer.enabled ? messageContainer.rect.height : 0;

        // Tab handling is attached to all three text fields here, after Awake has wired their
        // other callbacks.
        abrInput.keyPressedCallback += KeuPressedHandler;
        descriptionInput.keyPressedCallback += KeuPressedHandler;
        categoryInput.keyPressedCallback += KeuPressedHandler;
    }

    /// <summary>
    /// Only Tab is handled. With no modifier, focus moves forward; with Shift alone, it moves back.
    /// Any other modifier combination does nothing.
    /// </summary>
    private void KeuPressedHandler(EventWrapper wrapper)
    {
        if (wrapper.KeyCode != KeyCode.Tab)
            return;

        var focusedElement = FocusManager.Instance != null ? FocusManager.Instance.FocusedControl : null;

        if (wrapper.Modifiers == 0)
        {
            ForwardFocus(focusedElement);
            return;
        }

        if (wrapper.Modifiers == EventModifiers.Shift)
            BackwardFocus(focusedElement);
    }

    /// <summary>
    /// Cycles abbreviation → description → category → abbreviation. The category field is skipped
    /// while its container is disabled, which is the case in drop-down mode. Focus on any other
    /// control leaves focus where it is.
    /// </summary>
    private void ForwardFocus(TextControl focusedElement)
    {
        if (focusedElement == abrInput)
        {
            descriptionInput.focus();
            return;
        }

        if (focusedElement == descriptionInput)
        {
            if (containerCategoryInput.enabled)
                categoryInput.focus();
            else
                abrInput.focus();
            return;
        }

        if (focusedElement == categoryInput)
            abrInput.focus();
    }

    /// <summary>
    /// Reverse of ForwardFocus: abbreviation → category (or description in drop-down mode) →
    /// description → abbreviation.
    /// </summary>
    private void BackwardFocus(TextControl focusedElement)
    {
        if (focusedElement == abrInput)
        {
            if (containerCategoryInput.enabled)
                categoryInput.focus();
            else
                descriptionInput.focus();
            return;
        }

        if (focusedElement == categoryInput)
            descriptionInput.focus();
        else if (focusedElement == descriptionInput)
            abrInput.focus();
    }

    /// <summary>
    /// Repaints every frame, but only while the form is visible.
    /// </summary>
    private void Update()
    {
        if (!IsVisible)
            return;

        Repaint();
    }

    private void Repaint()
    {
        messageElement.Title = ErrorMessage;
        // The placeholder shows only when the category field is both empty and unfocused.
        categoryInputEmptyText.setEnabled(!categoryInput.Focused && string.IsNullOrEmpty(categoryInput.Value));

        UpdateLayout();
    }

    /// <summary>
    /// Reused GUIContent for measuring the error text, so no new GUIContent is created each frame.
    /// </summary>
    private GUIContent contentCache = new GUIContent();

    private void UpdateLayout()
    {
        contentCache.text = ErrorMessage;

        // Message height is 0 when there is no error. Otherwise it is the style's height for the
        // text at the element's width. The panel target is the initial height plus that value, for
        // example 260 + 40 = 300.
        float messageHeight = string.IsNullOrEmpty(ErrorMessage) ? 0 : messageElement.Style.CalcHeight(contentCache, messageElement.rect.width);
        float heightBeforeScale = initialPanelHeight + messageHeight;

        // Returns early when the panel already has the target height, so sizes are only written
        // when they change.
        if (Mathf.Approximately(heightBeforeScale, panelContainer.rect.height))
            return;

        messageContainer.setHeight(messageHeight);
        // Hides the message container when the error is empty, so it takes up no space.
        messageContainer.enabled = !string.IsNullOrEmpty(ErrorMessage);
        panelContainer.setHeight(heightBeforeScale);
    }

    /// <summary>
    /// Must be called before the form is used, because it sets the callbacks and the checker that
    /// TryFinish, CloseBtn_clickCallback and CreateData call. With selectCategory left null, the
    /// form always opens in new-category mode.
    /// </summary>
    public void Open(IStampExistsChecker stampExistsChecker, bool openInCreateNewCategory, List<StampsCategory> categories,
                Action OnCancel, Action<ReturnData> OnDone, StampsCategory selectCategory = null)
    {
        this.OnCancel = OnCancel;
        this.OnDone = OnDone;
        this.stampExistsChecker = stampExistsChecker;

        // The IsNoCategory entry is the fallback for an empty new-category name. If it is missing,
        // only an error is logged and Open carries on.
        noCategory = categories.Find((cat) => cat.IsNoCategory);
        if (noCategory == null)
            Debug.LogError("no category is not found");

        abrInput.ValueSilent = string.Empty;
        descriptionInput.ValueSilent = string.Empty;
        categoryInput.ValueSilent = string.Empty;
        RefreshDropDownAndEnterCorrespondingMode(openInCreateNewCategory, categories, selectCategory);
        IsVisible = true;

        abrInput.focus();
        // The error is cleared last, so a message left from an earlier session is not shown.
        ErrorMessage = string.Empty;
    }

    private void RefreshDropDownAndEnterCorrespondingMode(bool openInCreateNewCategory, List<StampsCategory> categories,
        StampsCategory selectCategory = null)
    {
        // Drop-down mode is chosen only when new-category mode was not requested, a category was
        // given, and after Refresh the drop-down's selection equals that category. In every other
        // case the text field is shown, for example when selectCategory is not in the list and
        // FindIndex gives -1.
        int selectIndex = -1;
        if (selectCategory != null)
            selectIndex = categories.FindIndex((category) => category == selectCategory);

        RefreshDropDown(categories, selectIndex);

        bool toggleCategoriesDropDown = !openInCreateNewCategory &&
            selectCategory != null &&
            dropDown.SelectedItem == selectCategory;

        ToggleCategoryView(!toggleCategoriesDropDown);
    }

    /// <summary>
    /// Clearing the typed name switches to the drop-down and expands it straight away.
    /// </summary>
    private void ClearCategoryInput_clickCallback()
    {
        categoryInput.ValueSilent = string.Empty;
        ShowDropDownCategoryView();
        dropDown.Expanded = true;
    }

    /// <summary>
    /// Enter moves focus to the first empty required field: abbreviation, then description, then
    /// the category name in new-category mode. It only tries to finish when all of these are
    /// filled. So Enter never reaches the no-category fallback, but the Done button can.
    /// </summary>
    private void HandleEnterClick()
    {
        if (string.IsNullOrEmpty(abrInput.Value))
        {
            abrInput.focus();
            return;
        }

        if (string.IsNullOrEmpty(descriptionInput.Value))
        {
            descriptionInput.focus();
            return;
        }

        if (isCreatingNewCategory && string.IsNullOrEmpty(categoryInput.Value))
        {
            categoryInput.focus();
            return;
        }

        TryFinish();
    }

    /// <summary>
    /// Limits the abbreviation to four characters. For example, typing a fifth letter after "ABCD"
    /// is refused.
    /// </summary>
    private bool NameInput_ShouldChangeValue(string wasABR, string newABR)
    {
        return newABR.Length <= 4;
    }

    /// <summary>
    /// Writes the sanitized text back with ValueSilent. The description and category handlers below
    /// do the same with their own StampsHelperShared checks.
    /// </summary>
    private void NameInput_TitleChanged(TextControl textInput)
    {
        textInput.ValueSilent = StampsHelperShared.CheckABR(textInput.Value);
    }

    private void DescriptionInput_ValueChanged(TextControl textInput)
    {
        textInput.ValueSilent = StampsHelperShared.CheckStampTypeDescription(textInput.Value);
    }

    private void CategoryInput_TitleChanged(TextControl textInput)
    {
        textInput.ValueSilent = StampsHelperShared.CheckCategoryName(textInput.Value);
    }

    private void RefreshDropDown(List<StampsCategory> categories, int selectIndex)
    {
        dropDown.Refresh(categories, dropDownVisibleItems, selectIndex, true);
    }

    private void ShowDropDownCategoryView()
    {
        ToggleCategoryView(false);
    }

    private void ShowNewCategoryView()
    {
        ToggleCategoryView(true);
    }

    /// <summary>
    /// Shows exactly one of the two category containers and records the mode. Tab focus, Enter and
    /// CreateData all read that mode.
    /// </summary>
    private void ToggleCategoryView(bool createNewCategory)
    {
        isCreatingNewCategory = createNewCategory;
        containerCategoryInput.setEnabled(createNewCategory);
        containerDropDown.setEnabled(!createNewCategory);
    }

    /// <summary>
    /// Resets the fields, drops focus, collapses and empties the drop-down, then hides the form.
    /// Both callers run their callback only after this.
    /// </summary>
    private void ClearAndClose()
    {
        abrInput.ValueSilent = string.Empty;
        descriptionInput.ValueSilent = string.Empty;
        categoryInput.ValueSilent = string.Empty;
        abrInput.unFocus();
        descriptionInput.unFocus();
        categoryInput.unFocus();
        dropDown.Expanded = false;
        dropDown.Clear();
        IsVisible = false;
    }

    private void DoneBtn_clickCallback()
    {
        TryFinish();
    }

    /// <summary>
    /// The form closes only when CreateData returns a value. On null it stays open, with
    /// ErrorMessage set or an error logged.
    /// </summary>
    private void TryFinish()
    {
        var data = CreateData();
        if (data != null)
        {
            ClearAndClose();
            OnDone(data.Value);
        }
    }

    /// <summary>
    /// Checks run in this order: the abbreviation is required, then the description is required,
    /// then the abbreviation must not already exist according to stampExistsChecker. Next, in
    /// new-category mode, a typed name that matches an existing category returns that category, any
    /// other non-empty name becomes newCategoryName, and an empty name falls back to noCategory. In
    /// drop-down mode, the selected item is returned.
    /// </summary>
    private ReturnData? CreateData()
    {
        // Cleared first, so an earlier message disappears if this attempt succeeds.
        ErrorMessage = string.Empty;

        // The abbreviation is sanitized again and written back, so the field shows exactly what is
        // returned.
        string abr = StampsHelperShared.CheckABR(abrInput.ValueSilent);
        string description = descriptionInput.Value;
        abrInput.ValueSilent = abr;

        if (abr != string.Empty)
        {
            if (string.IsNullOrEmpty(description)) // Not empty - description is REQUIRED
                ErrorMessage = UserText.StampTypeDescriptionRequired;
            else if (stampExistsChecker.IsExistsAbreviation(abr))
                ErrorMessage = UserText.StampTypeAbrAlreadyExists;
            else if (isCreatingNewCategory)
            {
                StampsCategory existingCategory = CheckCategoryExist(categoryInput.Value);
                if (existingCategory != null)
                {
                    // Puts the stored category name into the field.
                    categoryInput.ValueSilent = existingCategory.nameStr;
                    return new ReturnData
                    {
                        ABR = abr, Description = description,
                        newCategoryName = null,
                        selectedCategory = existingCategory
                    };
                }
                else
                {
                    // The name is sanitized by CheckCategoryName and then trimmed of surrounding
                    // whitespace. A name that is whitespace only therefore becomes empty and takes
                    // the noCategory branch.
                    string updatedCategoryInputValue = StampsHelperShared.CheckCategoryName(categoryInput.Value).Trim();
                    categoryInput.ValueSilent = updatedCategoryInputValue;

                    if (updatedCategoryInputValue != string.Empty)
                        return new ReturnData
                        {
                            ABR = abr,
                            Description = description,
                            newCategoryName = updatedCategoryInputValue,
                            selectedCategory = null
                        };
                    else if (noCategory != null)
                        return new ReturnData
                        {
                            ABR = abr,
                            Description = description,
                            newCategoryName = null,
                            selectedCategory = noCategory
                        };
                    else
                        Debug.LogError("no category is not found");
                }
            }
            else // existing category dropdown
            {
                StampsCategory selectedItem = dropDown.SelectedItem;
                if (selectedItem != null)
                    return new ReturnData { ABR = abr, Description = description, newCategoryName = null, selectedCategory = selectedItem };
                else
                    Debug.LogError("dropDown.selectedItem is null");
            }
        }
        else
        {
            ErrorMessage = UserText.StampTypeAbrRequired;
        }

        // Reached on every validation failure and in both cases that log an error.
        return null;
    }

    /// <summary>
    /// Looks up the sanitized, trimmed name with an exact, case-sensitive comparison and returns
    /// the first match. An empty name returns null without searching. The search uses the Stamps
    /// singleton's categories, not the list passed to Open.
    /// </summary>
    private StampsCategory CheckCategoryExist(string name)
    {
        name = StampsHelperShared.CheckCategoryName(name).Trim();
        if (string.IsNullOrEmpty(name))
            return null;

        return LSingleton<Stamps>.Instance.GetCategories().Find(x => string.Equals(x.nameStr, name));
    }

    /// <summary>
    /// Resets the form before OnCancel, in the same order as the done path.
    /// </summary>
    private void CloseBtn_clickCallback()
    {
        ClearAndClose();
        OnCancel();
    }

    /// <summary>
    /// After the triggers are matched, all remaining input is consumed here, whether or not a
    /// trigger fired.
    /// </summary>
    public void Consume(input2.IReusableData inputData)
    {
        input2.Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    /// <summary>
    /// Writes this box's name and its trigger list to the input log.
    /// </summary>
    public void Fill(input2.Input2Log log)
    {
        log.Add(nameof(CreateStampTypeMessageBox));
        UIHelperShared.Fill(log, triggers, true);
    }
}
