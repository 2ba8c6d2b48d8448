/*
 * Modal dialog that adds, creates or renames user properties and categories, handing each task to
 * a mode object that drives the shared pickers and error label. Public entry points build a mode
 * and call Open, which shows the canvas and swaps the mode in. OK commits through the mode, then
 * either closes or, with create-another on, continues in a fresh copy of the mode. Close reports
 * to the caller whether any commit succeeded. While visible, the dialog claims pointer gestures
 * and routes keyboard input to its pickers.
 */
using System.Collections.Generic;

using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

using UserProps;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using aux;
using input2;
using iGUI;
using input2.tools;
using ralveto.db;


public class SetUserPropertyDialog : MonoBehaviour, IGestureHandler, input2.IToggleConsumer, input2.IConsumer, IEditPropertyWindow
{
    [SerializeField] private Canvas canvas = null;
    [SerializeField] private Text titleLabel = null;
    [SerializeField] private UserCategoryPicker categoryPicker = null;
    [SerializeField] private UserPropertyPicker propertyPicker = null;
    [SerializeField] private DataTypePicker dataTypePicker = null;
    [SerializeField] private ValuePicker valuePicker = null;

    [SerializeField] private ToggleButton6 createAnotherTgl = null;
    [SerializeField] private ZText createAnotherLabel = null;

    [SerializeField] private Button cancelBtn = null;
    [SerializeField] private Button okBtn = null;

    [SerializeField] private ZText okBtnLabel = null;
    [SerializeField] private ZText finalErrorLabel = null;

    /// <summary>
    /// Set once any commit succeeds during one opening; reset by Open and handed to onClose by
    /// Close.
    /// </summary>
    private bool hasMadeChangesToData = false;

    private EventedProperty<bool> IsVisibleProp = new EventedProperty<bool>(false);
    /// <summary>
    /// Caller's callback for the current opening; cleared after Close calls it. The rename and
    /// plain create entry points pass none.
    /// </summary>
    private System.Action<bool> onClose;
    private IMode currentMode;

    private void Awake()
    {
        IsVisibleProp.OnChanged += IsVisibleProp_OnChanged;
        iGUIHelper.RegisterUI5Msg(IsVisibleProp);
        LSingleton<Input2>.Instance.RegisterBlocker(this);

        cancelBtn.onClick.AddListener(CancelBtn_OnClick);
        okBtn.onClick.AddListener(OkBtn_OnClick);

        createAnotherTgl.OnClick.AddListener(CreateAnotherTgl_OnClick);

        InitHotkeys();

        // Make sure subcontrols are disabled, so their OnDisable method is called even if scene starts with them disabled.
        categoryPicker.gameObject.SetActive(false);
        propertyPicker.gameObject.SetActive(false);
        dataTypePicker.gameObject.SetActive(false);
        valuePicker.gameObject.SetActive(false);

        finalErrorLabel.gameObject.SetActive(false);

        // Starting in the minimized mode gives the controls their closed-state captions before the
        // first Open.
        SetMode(new MinimizedMode());
        RefreshCommonControlsState();
    }

    public void CreateNewPropertyForEntities(List<EntityID> entities, System.Action<bool> hasAnyChangesCallback)
    {
        var mode = new AddPropertyMode(
            entities: entities,
            categoryPicker,
            propertyPicker,
            dataTypePicker,
            valuePicker,
            finalErrorLabel);

        Open(mode, hasAnyChangesCallback);
    }

    public void CreateNewPropertyForEntitiesCategory(
        List<EntityID> entities,
        PropertyCondition.NameType categoryNameType,
        System.Action<bool> hasAnyChangesCallback)
    {
        var mode = new AddPropertyMode(
        entities: entities,
        categoryPicker,
        propertyPicker,
        dataTypePicker,
        valuePicker,
        finalErrorLabel,
        categoryNameType);

        Open(mode, hasAnyChangesCallback);
    }

    public void RenameCategory(PropertyCondition.NameType categoryNameType)
    {
        var mode = new RenameCategoryMode(categoryNameType, categoryPicker, finalErrorLabel);
        Open(mode);
    }

    public void RenameProperty(UserAttrib attrib)
    {
        var mode = new RenamePropertyMode(attrib, categoryPicker, propertyPicker, dataTypePicker, finalErrorLabel);
        Open(mode);
    }

    public void CreateNewProperty()
    {
        var mode = new CreateNewPropertyMode(categoryPicker, propertyPicker, dataTypePicker, finalErrorLabel);
        Open(mode);
    }



    /// <summary>
    /// The old mode is unsubscribed before Deactivate, so selection changes it raises while
    /// deactivating do not refresh controls. The new mode is subscribed before Activate, so changes
    /// made during activation are seen.
    /// </summary>
    private void SetMode(IMode newMode)
    {
        var oldMode = currentMode;
        if (oldMode != null)
        {
            oldMode.OnUserSelectionChanged -= Mode_OnUserSelectionChanged;
            oldMode.Deactivate();
        }

        currentMode = newMode;
        if (newMode != null)
        {
            newMode.OnUserSelectionChanged += Mode_OnUserSelectionChanged;
            newMode.Activate();
        }

        RefreshCommonControlsState();
    }

    private void Mode_OnUserSelectionChanged()
    {
        RefreshCommonControlsState();
    }

    private void RefreshCommonControlsState()
    {
        // Each caption falls back to a default when there is no mode or the mode returns null.
        titleLabel.text = currentMode?.TitleCaption ?? aux.UserText.SetUserProperty;
        okBtnLabel.text = currentMode?.CommitBtnCaption ?? aux.UserText.OK;
        createAnotherLabel.text = currentMode?.CreateAnotherCaption ?? string.Empty;

        // Recomputed whenever the mode reports a selection change, so OK is enabled only while the
        // current selection can be committed.
        okBtn.interactable = currentMode != null && currentMode.AllowCommitChanges;

        createAnotherTgl.gameObject.SetActive(currentMode != null && currentMode.AllowCreateAnother);
    }

    private void Open(IMode newMode, System.Action<bool> hasAnyChangesCallback = null)
    {
        // Reset before the mode swap so a new opening never reports changes from an earlier one.
        hasMadeChangesToData = false;
        onClose = hasAnyChangesCallback;

        IsVisibleProp.Value = true;
        SetMode(newMode);
    }

    private void Close()
    {
        IsVisibleProp.Value = false;
        SetMode(new MinimizedMode());

        // Runs after the dialog is hidden and minimized, with true if at least one commit
        // succeeded, including commits made before create-another restarted the mode.
        onClose?.Invoke(hasMadeChangesToData);
        onClose = null;
    }

    private void CreateAnotherTgl_OnClick()
    {
        // The toggle flips its own state on click; OK reads it afterwards.
        createAnotherTgl.SetState(!createAnotherTgl.IsOn.Value);
    }

    private void CancelBtn_OnClick()
    {
        Close();
    }

    /// <summary>
    /// A failed commit leaves the dialog open in the same mode.
    /// </summary>
    private void OkBtn_OnClick()
    {
        if (currentMode != null && currentMode.TryCommitChanges())
        {
            hasMadeChangesToData = true;

            // The copy replaces the current mode while hasMadeChangesToData stays true, so a later
            // cancel still reports the earlier commit.
            if (currentMode.AllowCreateAnother && createAnotherTgl.IsOn.Value)
            {
                var nextMode = currentMode.CreateCopyWithSameInitialData();
                SetMode(nextMode);
            }
            else
            {
                Close();
            }
        }
    }

    private void IsVisibleProp_OnChanged(bool visible)
    {
        if (visible)
        {
            // The pixel-perfect refresh runs only on show, before the canvas is enabled.
            HelperV5.HackRefreshCanvasPixelPerfect(this.gameObject);
        }
        canvas.enabled = visible;
    }

    #region GestureHandlerBase

    public bool IsActive => IsVisibleProp.Value;

    #endregion

    #region hotkeys

    /// <summary>
    /// Holds the four pickers as input consumers so keyboard input reaches whichever picker the
    /// queue selects.
    /// </summary>
    private ConsumersQueueOrederedByInteractions queue =
        new ConsumersQueueOrederedByInteractions("Set User Property Dialog");

    private List<TriggerData> triggers = new List<TriggerData>();

    private void InitHotkeys()
    {
        queue.Register(categoryPicker);
        queue.Register(propertyPicker);
        queue.Register(dataTypePicker);
        queue.Register(valuePicker);

        // Return presses the OK button.
        triggers.Add(UIHelperShared.Generate(okBtn, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
    }

    /// <summary>
    /// Pickers get the input first, then the Return trigger; after that ConsumeAllData is called,
    /// so the dialog, registered as a blocker in Awake, takes the rest of this input.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        queue.Consume(inputData);

        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        queue.Fill(log);
        UIHelperShared.Fill(log, triggers, true);
    }

    #endregion

    #region handle input

    /// <summary>
    /// Every gesture is claimed while the dialog is visible and passed through when hidden. Drag
    /// and FinishDrag do nothing, because DragStart already reports the claim.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse)        => IsActive;
    public bool Click(Vector2 mouse)                 => IsActive;
    public bool DoubleClick(Vector2 mouse)           => IsActive;
    public bool Press(Vector2 mouse)                 => IsActive;
    public bool Hover(Vector2 mouse)                 => IsActive;
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) => IsActive;
    public void Drag(Vector2 mouseFrom, Vector2 delta) { }
    public void FinishDrag() { }
    public bool Wheel(Vector2 center, float value)   => IsActive;
    public bool ZoomGesture(Vector2 center, float value) => IsActive;

    #endregion
}
