/*
 * Shows a modal loading popup for at most one LoadingProcess at a time. Each Load overload creates
 * a process only when none is running. Assigning CurrentProcess shows the popup, subscribes to the
 * process and starts it; when the process finishes, CurrentProcess is cleared, which hides the
 * popup. Process changes only raise a flag, and Update repaints the document name at most once per
 * frame while visible. The popup hides during a message box screen and returns afterwards if a
 * process is still running, and Escape or the cancel element terminates the process.
 */
using System.Collections.Generic;
using application.logic;
using aux;
using input2;
using ui.common;
using UnityEngine;
using vim;

[RequireComponent(typeof(Area))]
public sealed class LoadingPopupController
    : MonoBehaviour
    , IToggleConsumer
{
    [SerializeField]
    private Area cancelElement;
    [SerializeField]
    private TextureAnimation indicatorElement;
    [SerializeField]
    private Element informationElement;   
    

    /// <summary>
    /// Set by FireRepaintRequest and cleared by Update after Repaint, so several changes within one
    /// frame cause a single repaint.
    /// </summary>
    private bool _doesNeedRefresh = false;    

    public bool IsVisible
    {
        get => holder.enabled;
        set
        {
            // Returning on an unchanged value keeps VisibleProp listeners from receiving duplicate
            // notifications.
            if (holder.enabled == value)
                return;
            holder.enabled = value;
            VisibleProp.Value = value;
            FireRepaintRequest();
        }
    }

    private void FireRepaintRequest()
    {
        _doesNeedRefresh = true;
    }

    private Area holder;

    public Area Holder => holder;
    
    private void Repaint()
    {
        informationElement.Title = CurrentProcess != null
            ? CurrentProcess.DocumentName
            : string.Empty;
    }

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    private LoadingProcess _currentProcess;

    public LoadingProcess CurrentProcess
    {
        get => _currentProcess;
        // Assigning the same process is ignored. Subscribing happens before Load, so change and
        // finish events raised by Load are not missed.
        private set
        {
            if (_currentProcess == value)
                return;
            _currentProcess = value;
            IsVisible = _currentProcess != null;
            if (_currentProcess != null)
            {
                Subscribe(_currentProcess);
                _currentProcess.Load();
            }
        }
    }

    private void Subscribe(LoadingProcess process)
    {
        process.OnChanged += FireRepaintRequest;
        // Clearing CurrentProcess hides the popup and lets the next Load call create a new
        // process.
        process.OnFinished += () => {
            CurrentProcess = null;
        };
    }

    public bool IsActive => holder.enabled;

    List<TriggerData> hotkeys = new List<TriggerData> { };

    /// <summary>
    /// Registered hotkeys are handled first; then all remaining input is consumed so nothing
    /// reaches consumers behind the popup.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("Progress Screen");
        UIHelperShared.Fill(log, hotkeys);
    }

    #region Hotkeys
    private void InitializeHotkeys()
    {
        hotkeys.Add(UIHelper.Generate(cancelElement,
            new HotKeyConfig(KeyCode.Escape)
        ));
    }
    #endregion

    public static LoadingPopupController Instance => Singleton<LoadingPopupController>.Instance;

    /// <summary>
    /// holder is assigned only here, so IsVisible, IsActive and Holder depend on Start having run.
    /// </summary>
    private void Start()
    {
        holder = GetComponent<Area>();
        holder.clickCallback += () => { };
        cancelElement.clickCallback += AbortCurrentProcess;
        // Repainting whenever the holder is enabled keeps the document name current at the moment
        // the popup appears.
        holder.enableCallback += e => {
            Repaint();
        };
        indicatorElement.Play();
        Singleton<FeaturesController>.Instance.CurrentStateChanged += ScreenWasChanged;
        InitializeHotkeys();
        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
        FireRepaintRequest();
    }

    /// <summary>
    /// Both checks run on every switch. With a process running, a change from one message box to
    /// another first hides and then re-shows the popup.
    /// </summary>
    private void ScreenWasChanged(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX)
        {
            IsVisible = false;
        }
        if (from == ScreensEnum.MEASSAGE_BOX && CurrentProcess != null)
        {
            IsVisible = true;
        }
    }

    /// <summary>
    /// A Load call while a process runs only logs a warning. Unlike the other overloads, this one
    /// does not check its argument for null.
    /// </summary>
    public void Load(MarkerAttach attach)
    {
        if (CurrentProcess != null)
        {
            Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
            return;
        }

        CurrentProcess = new LoadingProcess(attach);
    }
    
    public void Load(Marker.CDELink rawData)
    {
        if (CurrentProcess != null)
        {
            Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
            return;
        }
        if (rawData == null)
        {
            Debug.LogWarning("cdeLink is null");
            return;
        }
        CurrentProcess = new LoadingProcess(rawData);
    }
    
    public void Load(ICdeFile cdeFile)
    {
        if (CurrentProcess != null)
        {
            Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
            return;
        }
        if (cdeFile == null)
        {
            Debug.LogWarning("cdeFile is null");
            return;
        }
        CurrentProcess = new LoadingProcess(cdeFile);
    }

    #region Abort
    private void AbortCurrentProcess()
    {
        CurrentProcess?.Terminate();
    }
    #endregion

    /// <summary>
    /// Repaints are deferred while hidden; the flag stays set, so the next visible frame repaints.
    /// </summary>
    private void Update()
    {
        if (!IsVisible)
            return;
        if (_doesNeedRefresh)
        {
            Repaint();
            _doesNeedRefresh = false;
        }
    }
}
