/*
 * Runs a PDF export options dialog and collects the choices into one reused ExportToPdfOptions
 * object. Open seeds that object from the current application settings, and each later choice is
 * written both to the object and back to settings, so the next Open starts from the last choice.
 * Awake wires the radio buttons, checkbox, pin-size field and OK/Cancel buttons to handlers, and
 * the radio handlers call the shared Set* methods, which re-check every button in the group. OK
 * and Cancel both hide the dialog before invoking the caller's callback, and OK passes
 * currentOptions itself. Awake has to have run before Open for any of these handlers to react.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using ui7;
using UnityEngine;
using UnityEngine.UI;
using aux;
using input2;
using issue;
using settings;

namespace ui7
{
public class Export2PDFController : HotkeyBlockerBase, IGestureHandlerProvider
{
	[SerializeField] private GameObject presetsDropdownArea;
	[SerializeField] private GameObject pinSizeInputArea;
	[SerializeField] private GameObject multipleElementsArea;
	[SerializeField] private GameObject includeSheetRevisionArea;

	[SerializeField] UIGroup7 printIssuesAsGroup;
	[SerializeField] RadioButton7 multiplePdfsRadioButton;
	[SerializeField] RadioButton7 multiplePagesRadioButton;
	[SerializeField] RadioButton7 noneRadioButton;
	[SerializeField] RadioButton7 currentFilerRadioButton;
	[SerializeField] RadioButton7 presetsRadioButton;
	[SerializeField] RadioButton7 markupsRadioButton;
	[SerializeField] RadioButton7 pinsRadioButton;
	[SerializeField] Checkbox7 includeSheetRevisionCheckbox;

	[SerializeField] StyledButton okButton;
	[SerializeField] StyledButton cancelButton;

	[SerializeField] DropdownToggle7 dropdownToggleButton;
	[SerializeField] DropdownList7 dropdownList;
	[SerializeField] SingleSelectableGroupController selectableGroupController;
	[SerializeField] SimpleSelectableDropdownListElement7 simpleSelectableDropdownListElement7Prefab;
	[SerializeField] GUIGesturesHandler5 guiGesturesHandler5;
	[SerializeField] InputField7 inputField7;
	[SerializeField] Canvas canvas;


	/// <summary>
	/// Resolved through the generic Singleton holder each time it is read, not stored in a static
	/// field here.
	/// </summary>
	public static Export2PDFController Instance => Singleton<Export2PDFController>.Instance;

	/// <summary>
	/// ExportToPdfOptions is a class, so this one object is reused across every Open; OK hands this
	/// same reference to the callback, and later edits in the dialog change what a caller kept.
	/// </summary>
	private readonly ExportToPdfOptions currentOptions = new ExportToPdfOptions();
	/// <summary>
	/// Registered with iGUIHelper in Awake, set true as the last step of Open and false in
	/// ClearAndClose.
	/// </summary>
	private readonly EventedProperty<bool> isVisibleProp = new EventedProperty<bool>();
	private Action<ExportToPdfOptions> onFinishedCallback;
	private Action onCancelCallback;
	private List<DropdownOptions> dropdownOptions;
	/// <summary>
	/// Both checks must hold: an active GameObject with a disabled canvas does not count as active.
	/// </summary>
	public override bool IsActive => gameObject.activeInHierarchy && canvas.enabled;
	public IGestureHandler2 uiBlockers => guiGesturesHandler5;
	/// <summary>
	/// Read again on every access, so reads and writes go to whatever CurrentSettings is at that
	/// moment.
	/// </summary>
	private ApplicationOptions settings => Singleton<SettingsService>.Instance.CurrentSettings;
	/// <summary>
	/// Built lazily on the first Open and then kept, so the Submitted handler is attached only
	/// once.
	/// </summary>
	private Dropdown7<PresetCore, SimpleSelectableDropdownListElement7Presenter> issuePresetsDropdown;

	/// <summary>
	/// elements must hold at least one preset, because InitializeDropdown falls back to
	/// elements[0]; an out-of-range elementIndexForDefaultUpdate falls back to index 0.
	/// </summary>
	public void Open(List<PresetCore> elements, int elementIndexForDefaultUpdate, bool allowMultipleChoice, Action<ExportToPdfOptions> onFinishedCallback, Action onCancelCallback)
	{
		this.onFinishedCallback = onFinishedCallback;
		this.onCancelCallback = onCancelCallback;
		SetIssuesIncludeState(settings.exportToPdfIssuesState);
		SetIssuesFormat(settings.exportToPdfIssuesFormat);
		SetPDFFormat(settings.exportToPdfFormat);

		multipleElementsArea.SetActive(allowMultipleChoice);

		// This reads currentOptions.pdfFormat, so it has to follow SetPDFFormat. For example,
		// allowMultipleChoice true with MULTIPLE_PAGE hides the area, and allowMultipleChoice
		// false always shows it.
		includeSheetRevisionArea.SetActive(!allowMultipleChoice || currentOptions.pdfFormat == ExportToPdfOptions.PDFFormat.MULTIPLE_PDFS);
		// The stored setting is clamped before it is shown, so a saved value of 100 shows as 72
		// and is written back to settings as 72.
		var pinSize = SetIssuePinSize(settings.exportToPdfIssuePinSize);

		inputField7.SetValue(pinSize.ToString());
		InitializeDropdown(elements, elementIndexForDefaultUpdate);
		// includeSheetRevision is not loaded from settings, so the checkbox shows whatever
		// currentOptions kept from an earlier use of this dialog.
		includeSheetRevisionCheckbox.SetIsChecked(currentOptions.includeSheetRevision, true);
		RefreshIssuesFormatContainer();

		// The dialog is shown only after every option and widget has been brought in line with
		// currentOptions.
		gameObject.SetActive(true);
		isVisibleProp.Value = true;
	}

	protected override void Awake()
	{
		base.Awake();
		noneRadioButton.CheckedChanged += OnNoneStateChanged;
		currentFilerRadioButton.CheckedChanged += OnCurrentFilterIssuesStateChanged;
		presetsRadioButton.CheckedChanged += OnSelectedPresetIssuesStateChanged;
		markupsRadioButton.CheckedChanged += OnPrintIssuesAsMarkupsStateChanged;
		pinsRadioButton.CheckedChanged += OnPrintIssuesAsPinsStateChanged;
		multiplePdfsRadioButton.CheckedChanged += OnEachSheetOnSeparatePDFSStateChanged;
		multiplePagesRadioButton.CheckedChanged += OnSinglePDFMultipleSheetsStateChanged;
		includeSheetRevisionCheckbox.CheckedChanged += OnIncludeSheetRevisionStateChanged;

		inputField7.ValueChanged += OnPinSizeChanged;
		inputField7.FocusChanged += OnPinSizeInputFocusChanged;
		okButton.OnClicked += OnOkClicked;
		cancelButton.OnClicked += OnCancelClicked;
		iGUIHelper.RegisterUI5Msg(isVisibleProp);
	}

	private List<IConsumer> hotkeyConsumers;
	/// <summary>
	/// Builds the list once and returns the same list afterwards; the selectable group controller
	/// is its only hotkey consumer.
	/// </summary>
	protected override IEnumerable<IConsumer> GetConsumers()
	{
		if (hotkeyConsumers == null)
		{
			hotkeyConsumers = new List<IConsumer> { selectableGroupController };
		}
		return hotkeyConsumers;
	}

	/// <summary>
	/// Each radio handler acts only when its button becomes checked, so the unchecked events from
	/// the other buttons in the group change nothing.
	/// </summary>
	private void OnNoneStateChanged(bool value)
	{
		if (value) SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.NONE);
	}

	private void OnCurrentFilterIssuesStateChanged(bool value)
	{
		if (value) SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.CURRENT);
	}

	private void OnSelectedPresetIssuesStateChanged(bool value)
	{
		if (value) SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.BY_PRESET);
	}

	private void OnPrintIssuesAsMarkupsStateChanged(bool value)
	{
		if (value) SetIssuesFormat(ExportToPdfOptions.IssuesFormat.MARKUPS);
	}

	private void OnPrintIssuesAsPinsStateChanged(bool value)
	{
		if (value) SetIssuesFormat(ExportToPdfOptions.IssuesFormat.PINS);
	}

	/// <summary>
	/// This is the one radio handler that also acts on unchecking: the sheet revision area hides
	/// while multiple pages is checked and shows again when that button is unchecked.
	/// </summary>
	private void OnSinglePDFMultipleSheetsStateChanged(bool value)
	{
		if (value) SetPDFFormat(ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE);

		includeSheetRevisionArea.SetActive(!value);
	}

	private void OnEachSheetOnSeparatePDFSStateChanged(bool value)
	{
		if (value) SetPDFFormat(ExportToPdfOptions.PDFFormat.MULTIPLE_PDFS);
	}

	private void OnIncludeSheetRevisionStateChanged(bool value)
	{
		currentOptions.includeSheetRevision = value;
	}

	private void OnCancelClicked()
	{
		// The dialog is hidden before the callback runs, so a callback that calls Open again is
		// not undone afterwards.
		ClearAndClose();
		this.onCancelCallback?.Invoke();
	}

	private void OnOkClicked()
	{
		ClearAndClose();
		onFinishedCallback?.Invoke(currentOptions);
	}

	private void ClearAndClose()
	{
		gameObject.SetActive(false);
		isVisibleProp.Value = false;
	}

	/// <summary>
	/// Keeps the three include buttons mutually exclusive by setting each from the state, shows the
	/// preset dropdown only for BY_PRESET, and refreshes the format group because it depends on
	/// this state.
	/// </summary>
	private void SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded state)
	{
		currentOptions.issuesIncluded = state;
		settings.exportToPdfIssuesState = state;
		presetsDropdownArea.SetActive(state == ExportToPdfOptions.IssuesIncluded.BY_PRESET);

		noneRadioButton.SetIsChecked(state == ExportToPdfOptions.IssuesIncluded.NONE, true);
		currentFilerRadioButton.SetIsChecked(state == ExportToPdfOptions.IssuesIncluded.CURRENT, true);
		presetsRadioButton.SetIsChecked(state == ExportToPdfOptions.IssuesIncluded.BY_PRESET, true);

		RefreshIssuesFormatContainer();
	}

	private void RefreshIssuesFormatContainer()
	{
		// The markups/pins group is disabled, not hidden, when no issues are included.
		bool shouldShowIssuesFormat = currentOptions.issuesIncluded != ExportToPdfOptions.IssuesIncluded.NONE;
		printIssuesAsGroup.SetInteractable(shouldShowIssuesFormat);
	}

	private void SetIssuesFormat(ExportToPdfOptions.IssuesFormat state)
	{
		currentOptions.issuesFormat = state;
		settings.exportToPdfIssuesFormat = state;
		// The pin size input only applies to the PINS format, so it is shown only for PINS.
		pinSizeInputArea.SetActive(state == ExportToPdfOptions.IssuesFormat.PINS);

		markupsRadioButton.SetIsChecked(state == ExportToPdfOptions.IssuesFormat.MARKUPS, true);
		pinsRadioButton.SetIsChecked(state == ExportToPdfOptions.IssuesFormat.PINS, true);
	}

	private void InitializeDropdown(List<PresetCore> elements, int defaultElementIndex)
	{
		if(issuePresetsDropdown == null)
		{
			issuePresetsDropdown = new Dropdown7<PresetCore, SimpleSelectableDropdownListElement7Presenter>(dropdownToggleButton, dropdownList, null, -1, 0);
			issuePresetsDropdown.Submitted += OnIssuePresetSubmitted;
		}
		// For example, index 5 with three presets gives 0, and so does -1.
		var defaultEdi = defaultElementIndex >= 0 && defaultElementIndex < elements.Count ? defaultElementIndex : 0;
		issuePresetsDropdown.Initialize(elements, (element) => new SimpleSelectableDropdownListElement7Presenter(element, simpleSelectableDropdownListElement7Prefab, HelperV5.UIElementHeight), elements[defaultEdi]);
		// Called directly so that currentOptions holds the default preset even if the user never
		// submits a choice in the dropdown.
		OnIssuePresetSubmitted(elements[defaultEdi]);
	}

	private void OnIssuePresetSubmitted(PresetCore value)
	{
		currentOptions.issuesPresetCore = value;
	}

	private void SetPDFFormat(ExportToPdfOptions.PDFFormat format)
	{
		currentOptions.pdfFormat = format;
		settings.exportToPdfFormat = format;

		multiplePdfsRadioButton.SetIsChecked(format == ExportToPdfOptions.PDFFormat.MULTIPLE_PDFS, true);
		multiplePagesRadioButton.SetIsChecked(format == ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE, true);
	}

	/// <summary>
	/// Each edit stores the clamped value but leaves the text alone, so typing 3 stores 5 while the
	/// field still reads 3 until focus is lost. Text that does not parse, such as an empty field,
	/// logs an error and keeps the last stored size.
	/// </summary>
	private void OnPinSizeChanged(string inputFieldValue)
	{
		if (!int.TryParse(inputFieldValue, out var value))
		{
			Debug.LogError($"Input field value (\"{inputFieldValue}\") cannot be parsed to int!");
			return;
		}

		SetIssuePinSize(value);
	}

	private void OnPinSizeInputFocusChanged(bool isFocused)
	{
		//Text should change after input field focus is lost
		if (!isFocused)
		{
			if (!int.TryParse(inputField7.Value, out var value))
			{
				Debug.LogError($"Input field value (\"{inputField7.Value}\") cannot be parsed to int!");
				return;
			}

			// Writes the clamped value back into the field, so 100 becomes 72 and 2 becomes 5.
			inputField7.SetValue(SetIssuePinSize(value).ToString());
			
		}
	}

	/// <summary>
	/// The range is inclusive at both ends: 3 becomes 5, 72 stays 72, and 80 becomes 72. Options
	/// and settings always receive the same clamped number.
	/// </summary>
	private int SetIssuePinSize(int value)
	{
		value = Mathf.Clamp(value, 5, 72);
		settings.exportToPdfIssuePinSize = value;
		currentOptions.issuePinSize = value;
		return value;
	}
}
}
