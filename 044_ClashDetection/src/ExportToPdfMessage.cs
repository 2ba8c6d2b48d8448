/*
 * Shows a dialog that collects PDF export options: which issues to include (none, current, or
 * those of a chosen preset), whether issues appear as markups or pins, the pin size, and the PDF
 * format (multiple pages or multiple PDFs). Open loads the last used values from the application
 * settings, and each Set method writes its choice into both currentOptions and the settings, so
 * the settings hold the latest choice even when the dialog is cancelled. The Refresh methods
 * derive from the current choices which sections are passive. OK stores the selected preset in
 * currentOptions and passes that same object to OnFinished; Cancel only closes.
 */
using System;
using iGUI;
using input2;
using System.Collections.Generic;
using issue;
using ui.common;
using ui.text;
using UnityEngine;
using aux;

public class ExportToPdfMessage : MonoBehaviour, IToggleConsumer
{
    public delegate void Callback(ExportToPdfOptions options);

    [SerializeField] public iGUIElement container;

    [Space, SerializeField] private iGUIElement heightContainer;
    /// <summary>
    /// Height of heightContainer while the PDF format section is shown; it is reduced by that
    /// section's height when the section is hidden.
    /// </summary>
    [SerializeField] private int fullHeight;

    [Space, SerializeField] private ToggleButton markupsNoneTgl;
    [SerializeField] private ToggleButton markupsCurrentIssuesTgl;
    [SerializeField] private ToggleButton markupsSomePresetTgl;

    [Space, SerializeField] private PresetsCoreDropDown dropDown; 

    [Space, SerializeField] private iGUIElement issuesFormatContainer;

    [SerializeField] private ToggleButton issuesAsMarkupsTgl;
    [SerializeField] private ToggleButton issuesAsPinsTgl;

    [Space, SerializeField] private iGUIElement issuePinSizeContainer;
    [SerializeField] private TextControl issuePinSizeInputControl;
    [SerializeField] private ToggleButton issuePinSizeInputStateControl;

    [Space, SerializeField] private iGUIElement pdfFormatContainer;
    [SerializeField] private ToggleButton multiplePDFsTgl;
    [SerializeField] private ToggleButton markupsPagesTgle;

    [Space, SerializeField] private Element cancelBtn;
    [SerializeField] private Element okBtn;

    [Space, SerializeField] private Element blocker;

    private int dropDownVisibleItems = 6;

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    private Callback OnFinished;
    private Action OnCancel;

    /// <summary>
    /// A single options object is reused across openings and passed by reference to OnFinished;
    /// Open overwrites its include state, formats and pin size each time.
    /// </summary>
    private ExportToPdfOptions currentOptions = new ExportToPdfOptions();
    /// <summary>
    /// The pin size field accepts at most this many characters; see ValidateIssuePinSize.
    /// </summary>
    private int maxPinSizeInputDigits = 2;

    /// <summary>
    /// Counted down once per Update: starting at 3, the container rect is refreshed on the third
    /// Update and never again, since the counter then stays at 0.
    /// </summary>
    private int refreshRectInFrames = 3;

    /// <summary>
    /// Read through the singleton on each use; the Set methods write into this settings object.
    /// </summary>
    private global::settings.ApplicationOptions settings => aux.Singleton<SettingsService>.Instance.CurrentSettings;

    private bool IsVisible
    {
        set
        {
            container.setEnabled(value);
            VisibleProp.Value = value;
        }
    }

    /// <summary>
    /// IsVisible sets VisibleProp together with the container, so this follows every open and
    /// close.
    /// </summary>
    public bool IsActive => VisibleProp.Value;

    private void Update()
    {
        if (refreshRectInFrames > 0)
        {
            refreshRectInFrames--;
            if (refreshRectInFrames == 0)
            {
                container.refreshRect();
            }
        }
    }

    private void Awake()
    {
        markupsNoneTgl.clickCallback += () => SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.NONE);
        markupsCurrentIssuesTgl.clickCallback += () => SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.CURRENT);
        markupsSomePresetTgl.clickCallback += () => SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.BY_PRESET);

        issuesAsMarkupsTgl.clickCallback += () => SetIssuesFormat(ExportToPdfOptions.IssuesFormat.MARKUPS);
        issuesAsPinsTgl.clickCallback += () => SetIssuesFormat(ExportToPdfOptions.IssuesFormat.PINS);

        markupsPagesTgle.clickCallback += () => SetPDFFormat(ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE);
        multiplePDFsTgl.clickCallback += () => SetPDFFormat(ExportToPdfOptions.PDFFormat.MULTIPLE_PDFS);

        issuePinSizeInputControl.ShouldChangeValue += ValidateIssuePinSize;
        issuePinSizeInputControl.unFocusCallback += HandleIssuePinSizeInputUnfocus;

        blocker.clickCallback += () => { }; // всегда блокируем

        cancelBtn.clickCallback += CancelBtn_clickCallback;

        okBtn.clickCallback += OkBtn_clickCallback;


        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
    }

    public void Open(List<PresetCore> elements, int elementIndexForDefaultUpdate, bool allowChoosePdfFormat, Callback OnFinished, Action OnCancel)
    {
        this.OnFinished = OnFinished;
        this.OnCancel = OnCancel;

        // Restores the last used choices; SetIssuesIncludeState also sets whether the dropdown is
        // usable and refreshes the dependent sections.
        SetIssuesIncludeState(settings.exportToPdfIssuesState);
        SetIssuesFormat(settings.exportToPdfIssuesFormat);
        SetPDFFormat(settings.exportToPdfFormat);
        SetIssuePinSize(settings.exportToPdfIssuePinSize);

        dropDown.Refresh(elements, dropDownVisibleItems, elementIndexForDefaultUpdate, true);

        // allowChoosePdfFormat is given per call, so the format section and the height are set on
        // each Open; the other two refreshes repeat what the Set calls already did.
        RefreshPdfFormatContainer(allowChoosePdfFormat);
        RefreshIssuesFormatContainer();
        RefreshIssuePinsSizeContainer();

        IsVisible = true;
    }

    /// <summary>
    /// The issue format matters only when some issues are included.
    /// </summary>
    private void RefreshIssuesFormatContainer()
    {
        bool enabled = currentOptions.issuesIncluded != ExportToPdfOptions.IssuesIncluded.NONE;
        issuesFormatContainer.passive = !enabled;
    }

    private void RefreshIssuePinsSizeContainer()
    {
        // The pin size applies only when issues are included and drawn as pins; the state toggle
        // shows the same condition.
        bool enabled = currentOptions.issuesIncluded != ExportToPdfOptions.IssuesIncluded.NONE
            && currentOptions.issuesFormat == ExportToPdfOptions.IssuesFormat.PINS;
        issuePinSizeContainer.passive = !enabled;
        issuePinSizeInputStateControl.CurrentState = enabled ? 1 : 0;
    }

    private void RefreshPdfFormatContainer(bool allowChoosePdfFormat)
    {
        pdfFormatContainer.setEnabled(allowChoosePdfFormat);
        if (allowChoosePdfFormat)
        {
            heightContainer.setHeight(fullHeight);
        }
        else
        {
            // Example: fullHeight 300 and a 60-high format section give 240.
            heightContainer.setHeight(fullHeight - pdfFormatContainer.getAbsoluteRectNonScaled().height);
        }
    }

    private void SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded state)
    {

        currentOptions.issuesIncluded = state;
        settings.exportToPdfIssuesState = state;

        markupsNoneTgl.CurrentState = (state == ExportToPdfOptions.IssuesIncluded.NONE) ? 1 : 0;
        markupsCurrentIssuesTgl.CurrentState = (state == ExportToPdfOptions.IssuesIncluded.CURRENT) ? 1 : 0;
        markupsSomePresetTgl.CurrentState = (state == ExportToPdfOptions.IssuesIncluded.BY_PRESET) ? 1 : 0;

        // The preset dropdown is usable only in BY_PRESET mode; in the other modes it is also
        // collapsed so no list stays open.
        if(state != ExportToPdfOptions.IssuesIncluded.BY_PRESET)
            dropDown.Expanded = false;
        dropDown.Interactable = state == ExportToPdfOptions.IssuesIncluded.BY_PRESET;

        RefreshIssuesFormatContainer();
        RefreshIssuePinsSizeContainer();
    }

    private void SetIssuesFormat(ExportToPdfOptions.IssuesFormat format)
    {
        currentOptions.issuesFormat = format;
        settings.exportToPdfIssuesFormat = format;

        issuesAsMarkupsTgl.CurrentState = (currentOptions.issuesFormat == ExportToPdfOptions.IssuesFormat.MARKUPS) ? 1 : 0;
        issuesAsPinsTgl.CurrentState = (currentOptions.issuesFormat == ExportToPdfOptions.IssuesFormat.PINS) ? 1 : 0;

        RefreshIssuePinsSizeContainer();
    }

    private void SetPDFFormat(ExportToPdfOptions.PDFFormat format)
    {
        currentOptions.pdfFormat = format;
        settings.exportToPdfFormat = format;

        markupsPagesTgle.CurrentState = (format == ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE) ? 1 : 0;
        multiplePDFsTgl.CurrentState = (format == ExportToPdfOptions.PDFFormat.MULTIPLE_PDFS) ? 1 : 0;
    }

    /// <summary>
    /// Accepts an edit when the new text is empty, so the field can be cleared, or when it has at
    /// most maxPinSizeInputDigits characters and parses as an int. With 2 digits, "12" passes while
    /// "123" and "1a" fail; "-5" passes here and is raised to 5 later.
    /// </summary>
    private bool ValidateIssuePinSize(string strOld, string strNew)
    {
        if (string.IsNullOrEmpty(strNew))
        {
            return true;
        }

        if (strNew.Length > maxPinSizeInputDigits)
        {
            return false;
        }

        int value;
        return int.TryParse(strNew, out value);
    }

    private void HandleIssuePinSizeInputUnfocus(TextControl control)
    {
        int value;
        // An empty field does not parse, so the previous size stays in currentOptions and the
        // settings while the field itself stays empty.
        if (int.TryParse(control.Value, out value))
        {
            SetIssuePinSize(value);
        }
    }

    private void SetIssuePinSize(int value)
    {
        // Clamps to the range 5..72, so 3 becomes 5 and 99 becomes 72; the clamped value is then
        // written back into the field.
        if (value < 5)
        {
            value = 5;
        }
        else if (value > 72)
        {
            value = 72;
        }

        settings.exportToPdfIssuePinSize = value;
        currentOptions.issuePinSize = value;
        issuePinSizeInputControl.ValueSilent = value.ToString();
    }

    private void OkBtn_clickCallback()
    {
        // The selected preset is stored whatever the include mode is, and it has to be read before
        // ClearAndClose clears the dropdown.
        currentOptions.issuesPresetCore = dropDown.SelectedItem;

        ClearAndClose();

        OnFinished?.Invoke(currentOptions);
    }

    private void CancelBtn_clickCallback()
    {
        ClearAndClose();
        OnCancel?.Invoke();
    }

    private void ClearAndClose()
    {
        dropDown.Expanded = false;
        dropDown.Clear();
        IsVisible = false;
    }

    /// <summary>
    /// There are no triggers: all input is consumed, so keys and clicks never reach anything behind
    /// the dialog.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("ExportToPdfMessage");
    }
}
