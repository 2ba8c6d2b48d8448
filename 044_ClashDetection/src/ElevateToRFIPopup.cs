/*
 * A Unity popup in which the user searches for an RFI, picks one and attaches one or more issues
 * to it. Show builds an ElevateToRFIModel; making the popup visible starts the rights request, and
 * hiding it releases the model. Changes in the model only set a repaint flag and mark the list
 * dirty, and Update calls Repaint at most once a frame while the popup is visible. Closing by the
 * elevate button, the cancel button, Return, Escape or a screen change calls the finalizer with
 * the outcome, but only if the popup was open. The list is kept in step with the model's RFIs
 * through an elements holder that is rebuilt whenever the model changes.
 */
using amazon.lib;
using application.logic;
using aux;
using iGUI;
using input2;
using rfi.elevating;
using System;
using System.Collections.Generic;
using ui.common;
using ui.text;
using UnityEngine;
using vim;
using static amazon.lib.MarkerWebAPI;
using Color = UnityEngine.Color;

public sealed class ElevateToRFIPopup : MonoBehaviour, IToggleConsumer
{
    #region settings

    [SerializeField]
    private Color regularColor = Color.gray;

    [SerializeField]
    private Color errorColor = Color.red;

	#endregion //settings

	#region serialized properties
    [Header("common")]
    [SerializeField] private Area contentHolder;
    [SerializeField] private Area elevateElement;
    [SerializeField] private Area cancelElement;

    [Header("Search")]
    [SerializeField] private Area searchGroup;
    [SerializeField] private TextControl searchInputField;
    [SerializeField] private Area searchElement;

    [Header("List")]
    [SerializeField] private Area scrollGroup;
    [SerializeField] private ui6.CustomHeightListBuilderIGUI scrollController;
    [SerializeField] private RFIView itemListPrefab;

    [Header("Info")]
    [SerializeField] private Area extaSpace12;
    [SerializeField, Space()] private Area indicatorElement;
    [SerializeField] private ui.common.Element messageElement;
    #endregion //serialised properties

    //common
    private bool _doesNeedRepaint;
    private ElevateToRFIModel? _model;

    //data_consumers
    private ui6.ElementsHolderCustom<RFIPresenter>? elementsHolder;
    private Action<bool>? finalizer;

    //view
    private Area? holder;

    //data
    private List<TriggerData>? triggers;

	#region publiс Properties

    private readonly EventedProperty<bool> VisibleProp = new();

    public Area? Holder => holder;

    public bool IsVisible
    {
        get => holder!.enabled;
        // Hiding drops the model through Reset. Showing sends the rights request to the model that
        // Show has just set.
        set
        {
            if (IsVisible == value)
                return;

            if (!value)
                Reset();
            else
                Model?.SendRightRequest();

            holder!.enabled = value;

            VisibleProp.Value = IsVisible;
            scrollController.IsActive = IsVisible;

            FireRepaintRequest();
        }
    }

    #endregion //public Properties

    public static ElevateToRFIPopup Instance => Singleton<ElevateToRFIPopup>.Instance;

    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
        scrollController.SetDirty();
    }

    #region Common
    /// <summary>
    /// Wraps a single issue into a list. A null issue is ignored.
    /// </summary>
    public void Show(Marker issue, Action<bool> finilizer)
    {
        if (issue == null)
            return;

        var issues = new List<Marker> { issue };
        Show(issues, finilizer);
    }
    public void Show(List<Marker> issues, Action<bool> finalizer)
    {
        // Does nothing if the popup is already open, so an open flow is never replaced.
        if (issues == null || IsVisible)
            return;

        // The model and finalizer must be set before IsVisible turns true, because that setter
        // sends the rights request to the current model.
        Model = new ElevateToRFIModel(issues, itemListPrefab);
        this.finalizer = finalizer;
        IsVisible = true;
    }

    private void Reset()
    {
        Model = null;
        searchInputField.Value = string.Empty;
    }

    /// <summary>
    /// Copies the model state into the controls. needRepaintButtons records whether any area that
    /// affects layout was switched on or off, and in that case the content height is set again.
    /// </summary>
    private void Repaint()
    {
        var isAccessAllowed = Model?.IsAccessAllowed.Value ?? false;
        // True when the search group is about to switch on or off. Focus is taken only when it
        // switches on.
        var needSearchInputFieldToFocus = !(isAccessAllowed == searchGroup.enabled);

        searchGroup.enabled = isAccessAllowed;

        if (needSearchInputFieldToFocus && isAccessAllowed)
            searchInputField.focus();

        searchGroup.passive = Model?.IsElevationRequestActive.Value ?? false;
        searchElement.Passive = (string.IsNullOrEmpty(searchInputField.Value)) ||
                                    (Model?.IsSearchRequestActive.Value ?? false) ||
                                    (Model?.IsElevationRequestActive.Value ?? false);

        // isAccessAllowed is true only when Model is not null, so the && guards the Model access
        // here and again on the elevate button below.
        var needToShowRFIList = isAccessAllowed && Model.RFIs.Count > 0;
        var needRepaintButtons = needSearchInputFieldToFocus | !(scrollGroup.enabled == needToShowRFIList);
        scrollGroup.enabled = needToShowRFIList;
        scrollGroup.passive = Model?.IsElevationRequestActive.Value ?? false;

        var needToShowIndicator = Model?.IsBackgroundProcessActive.Value ?? false;
        needRepaintButtons |= !(indicatorElement.enabled == needToShowIndicator);
        indicatorElement.enabled = needToShowIndicator;

        messageElement.labelColor = (Model?.IsAnErrorOccured.Value ?? false) ? errorColor : regularColor;
        messageElement.Title = Model?.Message.Value;

        var needToExpand = !isAccessAllowed;
        needRepaintButtons |= !(extaSpace12.enabled == needToExpand);
        extaSpace12.enabled = needToExpand;

        elevateElement.Passive = (!isAccessAllowed) || (Model.SelectedRFI == null) || Model.IsElevationRequestActive.Value;

        // Content height is the screen height minus two fixed offsets; for example, a height of
        // 1000 gives 799. It is applied again whenever the layout changed or the screen height
        // differs from the current rect.
        var contentHeight = aux.UnityHelpersShared.ui3ScreenHeight - 128 - 73;
        if (needRepaintButtons || !Mathf.Approximately(contentHolder.rect.height, contentHeight))
        {
            contentHolder.positionAndSize.height = contentHeight;
            contentHolder.refreshRect();
        }

    }
    #endregion //common

    private ElevateToRFIModel? Model
    {
        get => _model;
        // Unsubscribes from and releases the old model before switching, then links a new elements
        // holder built over the new model's RFIs list, or null when there is no model.
        set
        {
            if (_model == value)
                return;

            if (_model != null)
            {
                _model.OnChanged -= FireRepaintRequest;
                _model.Release();
            }

            _model = value;

            if (_model != null)
                _model.OnChanged += FireRepaintRequest;

            elementsHolder = _model != null ? new ui6.ElementsHolderCustom<RFIPresenter>(_model.RFIs) : null;
            scrollController.LinkList(elementsHolder);
            FireRepaintRequest();
        }
    }

    #region IGUI

    private void Awake()
    {
        holder = GetComponent<Area>();
        holder.clickCallback += () => { };

        searchInputField.enterKeyCallback += (TextControl control) => SerachRFIs();
        // Any change to the text triggers a repaint, so the search button's passive state follows
        // whether the field is empty.
        searchInputField.valueChangeCallback += (TextControl control) => FireRepaintRequest();

        searchElement.clickCallback += SerachRFIs;
        elevateElement.clickCallback += EleavateToRFI;
        cancelElement.clickCallback += CancelHandler;

        Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            // Changes to or from the message box screen leave the popup open; any other screen
            // change closes it as a cancel.
            if (to == ScreensEnum.MEASSAGE_BOX || from == ScreensEnum.MEASSAGE_BOX)
                return;

            if(IsVisible)
				CancelHandler(); 
        };

        InitHotkeys();
    }

    private void Start()
    {
        VisibleProp.Value = IsVisible;
        VisibleProp.RegisterIGUIMsg(true, this);

        // Creates a pool of 10 views from the list item prefab.
        itemListPrefab.CreatePool(10);

        FireRepaintRequest();
    }

    private void Update()
    {
        if (!IsVisible)
            return;

        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }
    #endregion //IGUI

    #region Interface

    private void EleavateToRFI()
        => Model?.SendElevateRFIRequest(() => Close(true));

    private void CancelHandler()
        => Close(false);

    private void Close(bool success)
    {
        // Visibility is read before hiding, so a second Close does not call the finalizer again.
        var needToCallback = IsVisible;
        IsVisible = false;

        if (needToCallback)
            finalizer?.Invoke(success);
    }

    private void SerachRFIs()
        => Model?.SendSearchRequest(searchInputField.Value);

    #endregion //Interface

    #region IToggleConsumer

    bool IToggleConsumer.IsActive => IsVisible;

    void IConsumer.Consume(IReusableData inputData)
    {
        // After the triggers have handled the input, all of it is consumed, so other consumers do
        // not see it while the popup is active.
        Strategy.Consume(inputData, triggers!);
        inputData.ConsumeAllData();
    }
    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Elevate to RFI popup");
        UIHelperShared.Fill(log, triggers!, true);
    }

    #region Configure Input

    private void InitHotkeys()
    {
        // Return is bound to the elevate button and Escape to the cancel button.
        triggers = new()
        {
            GetTrigger_Ok(),
            GetTrigger_Cancel()
        };
    }

    private TriggerData GetTrigger_Ok()
        => UIHelper.Generate(elevateElement, new HotKeyConfig(KeyCode.Return));

    private TriggerData GetTrigger_Cancel()
        => UIHelper.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape));
    #endregion //Configure Input
    #endregion //IToggleConsumer
}
