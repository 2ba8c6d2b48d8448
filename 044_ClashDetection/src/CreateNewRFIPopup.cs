/*
 * Drives the RFI creation popup over a CreateNewRFIModel. Show builds a fresh model and makes the
 * popup visible, which starts the model's rights request; hiding it releases the model and clears
 * the inputs. Model and focus changes only set a repaint flag, and Update applies it once per
 * frame through Repaint while visible, mirroring model state onto the UI elements. Cancel, Escape
 * or a screen change closes the popup with false, while Create closes it with true only after a
 * successful creation.
 */
using amazon.lib;
using application.logic;
using input2;
using System.Collections.Generic;
using ui.common;
using ui.text;
using ui5;
using UnityEngine;

public sealed class CreateNewRFIPopup : MonoBehaviour, IToggleConsumer, IConsumer
{
    public Area Holder => holder;

    [Header("common")]
    [SerializeField] private Area contentHolder;
    [SerializeField] private Area createElement;
    [SerializeField] private Area cancelElement;

    [Header("Data")]
    [SerializeField] private Area dataGroup;
    [SerializeField] private TextControl subjectElement;
    [SerializeField] private TextControl questionElement;
    [Space] [SerializeField] private DynamicComboBox managersCombobox;
    [SerializeField] private Area managersIndicatorElement;
    [SerializeField] private Area managersWarningElement;
    [Space] [SerializeField] private Area infoExtaSpace15;

    [SerializeField] private Area infoGroup;
    [SerializeField] private Area infoIndicatorElement;
    [SerializeField] private Element infoMessageElement;
    [Header("Info")]
    [SerializeField] private Color regularColor = Color.gray;
    [SerializeField] private Color errorColor = Color.red;

    /// <summary>
    /// Input to focus on the next repaint; the setter requests a repaint only when the target
    /// changes.
    /// </summary>
    private TextControl FocusedInputElement
    {
        get => _focusedInputElement; set
        {
            if(_focusedInputElement == value)
            {
                return;
            }

            _focusedInputElement = value;
            FireRepaintRequest();
        }
    }
    private TextControl _focusedInputElement;
    /// <summary>
    /// Set by FireRepaintRequest and cleared by Update after Repaint, so many changes within one
    /// frame cause a single repaint.
    /// </summary>
    private bool _doesNeedRepaint;
    private CreateNewRFIModel _model;
    private System.Action<bool> finalizer;
    private Area holder;
    private List<TriggerData> triggers;
    /// <summary>
    /// Swapping the model unsubscribes from the old one before releasing it, so its Release does
    /// not trigger popup updates; the combobox is then reset to the default entry and a repaint is
    /// requested.
    /// </summary>
    private CreateNewRFIModel Model
    {
        get => _model;
        set
        {
            if (_model == value) return;

            if (_model != null)
            {
                _model.Managers.OnChanged -= UpdateManagers;
                _model.OnChanged -= FireRepaintRequest;
                _model.Release();
            }

            _model = value;

            if (_model != null)
            {
                _model.Managers.OnChanged += UpdateManagers;
                _model.OnChanged += FireRepaintRequest;
            }
            UpdateManagers(null);
            FireRepaintRequest();
        }
    }

    public static CreateNewRFIPopup Instance => aux.Singleton<CreateNewRFIPopup>.Instance;

    public void Show(vim.Marker issue, System.Action<bool> finilizer)
    {
        if (issue == null) return;
        var query = new List<vim.Marker>() { issue };
        Show(query, finilizer);
    }

    public void Show(List<vim.Marker> issues, System.Action<bool> finalizer)
    {
        // Ignored while already visible, so an open dialog is not replaced. The model is assigned
        // before IsVisible because the visibility setter calls Model.SendRightRequest.
        if (issues == null || IsVisible) return;
        Model = new CreateNewRFIModel(issues);
        subjectElement.Value = FindSubject(issues);
        this.finalizer = finalizer;
        IsVisible = true;
    }

    /// <summary>
    /// Returns the title shared by all issues, or empty. Example: titles A, A give A; A, B give
    /// empty; an empty first title gives empty at once.
    /// </summary>
    private string FindSubject(IList<vim.Marker> issues)
    {
        if (issues == null || issues.Count == 0)
        {
            return string.Empty;
        }
        var result = string.Empty;
        foreach (var issue in issues)
        {
            if (string.IsNullOrEmpty(result))
            {
                if (!string.IsNullOrEmpty(issue.Title))
                {
                    result = issue.Title;
                    continue;
                }
                else
                {
                    return string.Empty;
                }
            }
            else
            {
                if(!string.Equals(result, issue.Title))
                {
                    return string.Empty;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// IsVisible reads holder.enabled, so holder must be set here before Start or Show use it.
    /// </summary>
    private void Awake() => holder = GetComponent<Area>();

    private void Start()
    {
        // Syncs the property with the current visibility before registering it.
        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterIGUIMsg(VisibleProp, hotkeysComponent: this);

        holder.clickCallback += () => { };
        cancelElement.clickCallback += CancelHandler;
        createElement.clickCallback += CreateHandler;
        managersWarningElement.clickCallback += () => { aux.Trace.Information(Model?.ManagersErrorMessage.Value); };
        // Items that are not RFIManagerMediator map to a null id.
        managersCombobox.SelectedItemWasChanged += (ui5.INamed item) => { if (Model != null) Model.SelectedManager.Value = (item as RFIManagerMediator)?.Id; };

        // Enter or Tab in the subject moves focus to the question, and Tab in the question moves
        // it back, all through the deferred FocusedInputElement.
        subjectElement.enterKeyCallback += (TextControl element) =>
        {
            FocusedInputElement = questionElement;
        };
        subjectElement.tabKeyPressedCallback += () =>
        {
            FocusedInputElement = questionElement;
        };
        questionElement.tabKeyPressedCallback += () =>
        {
            FocusedInputElement = subjectElement;
        };

        aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += (ScreensEnum from, ScreensEnum to) =>
        {
            // Any screen change other than to or from a message box cancels the open popup.
            if (to == ScreensEnum.MEASSAGE_BOX || from == ScreensEnum.MEASSAGE_BOX) return;
            if (IsVisible)
            {
                CancelHandler();
            }
        };

        InitHotkeys();
        FireRepaintRequest();
    }

    private void Update()
    {
        if (!IsVisible) return;
        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }

    private void CancelHandler() => Close(false);

    private void Close(bool success)
    {
        // The finalizer fires only on a visible-to-hidden transition, so repeated closes call it
        // once.
        var wasVisible = IsVisible;
        IsVisible = false;
        if (wasVisible && finalizer != null)
        {
            finalizer(success);
        }
    }

    private void CreateHandler()
    {
        // The success callback closes with true; on a validation or request failure the popup
        // stays open.
        Model.SendCreationRequest(subjectElement.Value, questionElement.Value, () => { Close(true); });
    }

    private void UpdateManagers(IList<amazon.lib.MarkerWebAPI.RfiManager> managers)
    {
        UpdateManagers(managers, null);
    }

    private void UpdateManagers(IList<amazon.lib.MarkerWebAPI.RfiManager> managers, long? selectedManagerId)
    {
        // The default entry always comes first and stays preselected unless a manager's id matches
        // selectedManagerId; the one-argument overload passes null.
        var items = new List<ui5.INamed>() { RFIManagerMediator.DefaultManager };
        RFIManagerMediator preselectedItem = RFIManagerMediator.DefaultManager;
        if (managers != null)
        {
			foreach (var manager in managers)
            {
                var item = new RFIManagerMediator(manager);
                items.Add(item);
                if (manager.id == selectedManagerId)
                {
                    preselectedItem = item;
                }
            }
        }
        managersCombobox.Models.Value = items;
        managersCombobox.SelectedItem = preselectedItem;
    }

    private void Repaint()
    {
        var isCreationEnabled = Model?.IsAccessAllowed.Value ?? false;
        // Each changed flag below also carries the ones before it, so toggling any of these
        // elements leads to a single refreshRect call at the end.
        var dataGroupChanged = dataGroup.enabled != isCreationEnabled;
        dataGroup.enabled = isCreationEnabled;
        // Focus jumps to the subject only when the data group has just become enabled.
        if(dataGroupChanged && isCreationEnabled)
        {
            subjectElement.focus();
        }

        var isManagerLoading = Model?.IsManagersRequestActive.Value ?? false;
        var managersIndicatorChanged = dataGroupChanged || managersIndicatorElement.enabled != isManagerLoading;
        managersIndicatorElement.enabled = isManagerLoading;

        var isManagersError = Model?.IsManagersErrorOccured.Value ?? false;
        var managersWarningChanged = managersIndicatorChanged || managersWarningElement.enabled != isManagersError;
        managersWarningElement.label.tooltip = Model?.ManagersErrorMessage.Value;
        managersWarningElement.enabled = isManagersError;

        var isInfoVisible = Model?.IsBackgroundProcessActive.Value ?? false;
        var infoGroupChanged = managersWarningChanged || infoIndicatorElement.enabled != isInfoVisible;
        infoIndicatorElement.enabled = isInfoVisible;
        infoMessageElement.labelColor = (Model?.IsAnErrorOccured.Value ?? false) ? errorColor : regularColor;
        infoMessageElement.Title = Model?.Message.Value;

        var infoExtaSpace15Enabled = !isCreationEnabled;
        var infoExtaSpace15Changed = infoGroupChanged || infoExtaSpace15.enabled != infoExtaSpace15Enabled;
        infoExtaSpace15.enabled = infoExtaSpace15Enabled;

        // Create stays passive without access and while a creation request is in flight.
        createElement.Passive = (isCreationEnabled)? (Model?.IsCreationRequestActive.Value ?? false) : true;

        // A pending focus request is applied once and then cleared.
        if (FocusedInputElement != null)
        {
            FocusedInputElement.focus();
            FocusedInputElement = null;
        }

        if (infoExtaSpace15Changed)
        {
            contentHolder.refreshRect();
        }
    }

    #region IToggleConsumer
    bool IToggleConsumer.IsActive => IsVisible;
    #endregion

    #region Hotkeys

    void IConsumer.Consume(IReusableData inputData)
    {
        // All input is consumed after the triggers run, so keys do not reach other consumers while
        // the popup handles them.
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Create New RFI popup");
        UIHelperShared.Fill(log, triggers, true);
    }

    private void InitHotkeys()
    {
        // Return maps to the Create element and Escape to the Cancel element.
        triggers = new List<TriggerData>()
        {
            GetTrigger_Ok(),
            GetTrigger_Cancel()
        };
    }

    private TriggerData GetTrigger_Ok()
    {
        return UIHelper.Generate(createElement, new HotKeyConfig(KeyCode.Return));
    }

    private TriggerData GetTrigger_Cancel()
    {
        return UIHelper.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape));
    }
    #endregion


    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    /// <summary>
    /// Hiding calls Reset, which releases the model; showing starts the rights request, so Model
    /// must be set first.
    /// </summary>
    public bool IsVisible { get => holder.enabled; set {
            if (IsVisible == value) return;
            if (!value) Reset();
            else Model.SendRightRequest();
            holder.enabled = value;
            VisibleProp.Value = IsVisible;
            FireRepaintRequest();
        } 
    }
    private void FireRepaintRequest() => _doesNeedRepaint = true;

    /// <summary>
    /// Clearing Model unsubscribes from the current model and releases it.
    /// </summary>
    private void Reset()
    {
        Model = null;
        subjectElement.Value = string.Empty;
        questionElement.Value = string.Empty;
        FocusedInputElement = null;
    }
}
