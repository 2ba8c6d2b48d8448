/*
 * Renders one issue filter preset row from its presenter and forwards the row's input back as
 * events. Refresh reads the presenter's mode, selection, broken flag and type, and derives every
 * visual from them: label colour and offsets, drag handle, rename field, select toggle, broken
 * icon and share icon slot. Clicks on the main toggle go through a double-click helper, so single
 * and double clicks raise separate events. The select toggle raises a different event when Shift
 * is held.
 */
using System;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace issue.filter
{
public class IssueFilterPresetView : BaseView5, IIssueFilterPresetView
{
  /// <summary>
  /// Row height in pixels, exposed through Height. Refresh switches between the left and right text
  /// offsets below according to the presenter's mode.
  /// </summary>
  [SerializeField] private float height = 32;
  [SerializeField] private int textLeftOffsetNormal = 12;
  [SerializeField] private int textLeftOffsetReorder = 50;
  [SerializeField] private int textRightOffsetNormal = 52;
  [SerializeField] private int textRightOffsetInMode = 87;

  [SerializeField]
  private GameObject dragElementView;
  [SerializeField]
  private ToggleButton6 toggle;
  [SerializeField]
  private ZText labelElem;
  [SerializeField]
  private ZText passiveLabelElem;
  [SerializeField]
  private GameObject containerInputName;
  [SerializeField]
  private InputField inputName;
  [SerializeField]
  private ToggleButton6 toggleSelect;
  [SerializeField]
  private Button brokenBtn;

  [SerializeField]
  private GameObject shareButtonRightSlot;
  [SerializeField]
  private GameObject shareButtonLeftSlot;

  /// <summary>
  /// Fed from the main toggle's click event in Awake. It decides whether a click is single or
  /// double and then calls HandleClick or HandleDoubleClick.
  /// </summary>
  DoubleClickHelper clickHelper  = new DoubleClickHelper();

  public event Action OnClick;
  public event Action OnBrokenClick;
  public event Action OnDoubleClick;
  public event Action OnInputFinish;
  public event Action<string> OnInputChanged;
  public event Action OnSomeModeToggleClicked;
  public event Action OnSomeModeToggleShiftClicked;

  public UnityEngine.RectTransform DragArea { get { return thisContainer; } }

  public UnityEngine.RectTransform DropArea { get { return thisContainer; } }

  public float Height { get { return height; } }

  /// <summary>
  /// Wires each child control once, so UI input reaches outside listeners only through the public
  /// events declared above.
  /// </summary>
  void Awake()
  {
    clickHelper.Refresh(toggle.OnClick);
    clickHelper.OnClick += HandleClick;
    clickHelper.OnDoubleClick += HandleDoubleClick;
    inputName.onValueChanged.AddListener(HandleInputValueChanged);
    inputName.onEndEdit.AddListener(HandleInputEndEdit);
    toggleSelect.OnClick.AddListener(ToggleSelect_OnClick);
    brokenBtn.onClick.AddListener(BrokenBtn_clickCallback);
  }

  public void Refresh(IssueFilterPresetPresenter model)
  {
    // The broken icon belongs to NORMAL and REORDER modes only. In any other mode a broken preset
    // gets a yellow label instead, so the icon and the yellow colour never appear together.
    var isBrokenIconInCurrentMode = model.CurrentState == IssueFilterPresetPresenter.State.NORMAL ||
                                    model.CurrentState == IssueFilterPresetPresenter.State.REORDER;
    var isBrokenIconShouldBeEnabled = model.isBroken && isBrokenIconInCurrentMode;
    RefreshText(model, isBrokenIconShouldBeEnabled);

    if (model.isBroken && !isBrokenIconInCurrentMode)
    {
      this.labelElem.color = ColorsDef.warningYellow;
    }
    else
    {
      // Non-broken rows, and broken rows in NORMAL or REORDER, are white when selected and use the
      // default colour otherwise.
      this.labelElem.color = model.IsSelected ? Color.white : ColorsDef.gb_def;
    }

    brokenBtn.gameObject.SetActive(isBrokenIconShouldBeEnabled);
    SetState(model.IsSelected);
    // REORDER is the only mode that shows the drag handle, and it shifts both labels right to make
    // room for it.
    RefreshDragableState(model.CurrentState == IssueFilterPresetPresenter.State.REORDER);
    RefreshRenameState(model);
    RefreshToggleSelectButton(model);
    RefreshShareIconVisibility(model);
  }

  private void RefreshDragableState(bool isDragable)
  {
    dragElementView.SetActive(isDragable);
    int leftOffsetForText = isDragable ? textLeftOffsetReorder : textLeftOffsetNormal;
    labelElem.rectTransform.SetLeft(leftOffsetForText);
    passiveLabelElem.rectTransform.SetLeft(leftOffsetForText);
  }

  private void RefreshRenameState(IssueFilterPresetPresenter model)
  {
    containerInputName.SetActive(model.CurrentState == IssueFilterPresetPresenter.State.RENAME);
    if (model.CurrentState == IssueFilterPresetPresenter.State.RENAME)
    {
      // Writes the presenter's pending rename text without notifying, so a refresh does not echo
      // back through OnInputChanged.
      SetRenameStringSilent(model.currentRenameString);
    }
  }

  private void RefreshText(IssueFilterPresetPresenter model, bool brokenButtonEnabled)
  {
    labelElem.text = model.nameStr;
    passiveLabelElem.text = model.nameStr;

    // The passive label replaces the normal one only for HARDCODED presets outside NORMAL and
    // REORDER. For example, a HARDCODED preset in DELETE mode shows the passive label, while a
    // SHARED one keeps the normal label.
    var useLabel = model.CurrentState == IssueFilterPresetPresenter.State.NORMAL || model.CurrentState == IssueFilterPresetPresenter.State.REORDER ||
                    model.type != issue.PresetCore.pType.HARDCODED;
    passiveLabelElem.gameObject.SetActive(!useLabel);
    labelElem.gameObject.SetActive(useLabel);

    // The right offset is 52 only in NORMAL mode without a broken icon. REORDER, any other mode,
    // or a visible broken icon give 87.
    int offsetForText = model.CurrentState == IssueFilterPresetPresenter.State.NORMAL && !brokenButtonEnabled ? textRightOffsetNormal : textRightOffsetInMode;
    labelElem.rectTransform.SetRight(offsetForText);
  }

  private void RefreshShareIconVisibility(IssueFilterPresetPresenter model)
  {
    // Only extern presets show the share icon. It takes the right slot in normal and reorder modes
    // and the left slot in delete and share modes, where the select toggle is also present.
    var isShareStuffVisible = model.type == issue.PresetCore.pType.SHARED &&
                              (model.CurrentState == IssueFilterPresetPresenter.State.DELETE ||
                              model.CurrentState == IssueFilterPresetPresenter.State.SHARE ||
                              model.CurrentState == IssueFilterPresetPresenter.State.NORMAL ||
                              model.CurrentState == IssueFilterPresetPresenter.State.REORDER);
    var shouldUseRightSlot = model.CurrentState == IssueFilterPresetPresenter.State.NORMAL || 
                             model.CurrentState == IssueFilterPresetPresenter.State.REORDER;
    // Example: a SHARED preset in DELETE mode has isShareStuffVisible true and shouldUseRightSlot
    // false, so only the left slot shows. In RENAME or EXPORT neither slot shows.
    shareButtonRightSlot.SetActive(isShareStuffVisible && shouldUseRightSlot);
    shareButtonLeftSlot.SetActive(isShareStuffVisible && !shouldUseRightSlot);
  }

  private void RefreshToggleSelectButton(IssueFilterPresetPresenter model)
  {
    // In remove mode the select toggle appears only if this preset may be removed. The default
    // viewpoint preset never gets the toggle in share or export mode.
    var isVisible = (model.CurrentState == IssueFilterPresetPresenter.State.DELETE && IssueFilterPresetPresenter.CanRemovePreset(model, model.hasRightsToDeleteShared))
                    || (model.CurrentState == IssueFilterPresetPresenter.State.SHARE && model.type != issue.PresetCore.pType.HARDCODED)
                    || (model.CurrentState == IssueFilterPresetPresenter.State.EXPORT && model.type != issue.PresetCore.pType.HARDCODED);

    toggleSelect.gameObject.SetActive(isVisible);
    if (isVisible)
    {
      // The toggle state is pushed only while the toggle is visible, so a hidden toggle keeps the
      // state it last had.
      toggleSelect.SetState(model.IsToggled);
    }
  }

  public void FocusRenameField()
  {
    inputName.ActivateInputField();
  }

  public void SetRenameStringSilent(string text)
  {
    inputName.SetTextWithoutNotify(text);
  }

  void SetState(bool selected)
  {
    toggle.SetState(selected);
  }

  void HandleClick()
  {
    OnClick?.Invoke();
  }

  void HandleDoubleClick()
  {
    OnDoubleClick?.Invoke();
  }

  void HandleInputValueChanged(string value)
  {
    OnInputChanged?.Invoke(value);
  }

  /// <summary>
  /// The submitted text is dropped here, so only OnInputChanged carries the field's text to
  /// listeners.
  /// </summary>
  void HandleInputEndEdit(string value)
  {
    OnInputFinish?.Invoke();
  }

  void ToggleSelect_OnClick()
  {
    // Shift held at click time raises OnSomeModeToggleShiftClicked instead of the plain event.
    // Exactly one of the two is raised per click.
    if (InputHelper.IsAnyShiftPressed)
      OnSomeModeToggleShiftClicked?.Invoke();
    else
      OnSomeModeToggleClicked?.Invoke();
  }

  void BrokenBtn_clickCallback()
  {
    OnBrokenClick?.Invoke();
  }
}
}
