/*
 * Drives the project visuals settings tab: shadow and double-sided material toggles, a watermark
 * image and the point cloud point size, all backed by one IVisualTabModel. UI handlers write into
 * the model, and the model's change event or FireReqestToRefresh brings the widgets back in line
 * through Refresh. Apply commits pending changes, while leaving the tab reverts them. The model is
 * attached when the tab appears or a project loads, and dropped when the tab disappears or the
 * project unloads. While the point size slider is pressed, its group moves to an opaque holder and
 * the transparent holder fades out.
 */
using System;
using System.Globalization;
using project.settings;
using UnityEngine;
using UnityEngine.UI;
using vim;
using ui5;
using ui6;
using project;

public class ProjectVisualsTab : TabScreen
{
    /// <summary>
    /// Opaque shows the whole tab. Transparent hides the transparent holder, so only the group
    /// moved into the opaque holder stays visible. None is only the start value, so the first
    /// assignment always fires the change.
    /// </summary>
    public enum VisualStateEnum
    {
        None = -1,
        Opaque = 0,
        Transparent
    }

    [Header("Common")]
    [SerializeField] RectTransform messageGroup;
    [SerializeField] Text messageText;
    [SerializeField] Button applyChangesBtton;

    [Header("Graphics preferences")]
    [SerializeField] ToggleButton6 forciblyDisableRealtimeShaddowsToggle;
    [SerializeField] ToggleButton6 forciblyEnabledDoubleSidedMaterialsToggle;

    [Header("Watermark")]
    [SerializeField] WatermarkThumbnail watermarkController;

    [Header("Point Cloud")]
    [SerializeField] ZSlider pointSizeSlider;
    [SerializeField] InputField pointSizeInputElement;
    [Space]
    [SerializeField] RectTransform pointSizeGroup;

    [Header("Helpers")]
    [SerializeField] CanvasGroup transparentObjectsHolder;
    [SerializeField] Transform opaqueObjectsHolder;

    public event System.Action OnVisualStateWasChanged;

    private VisualStateEnum _visualState = VisualStateEnum.None;
    private Transform _originalParent;
    private string _message = string.Empty;
    private RectTransform _opaqueObject;

    protected override void Awake()
    {
        base.Awake();
        
        LoadedProject.OnProjectWasChanged += (from, to) =>
        {
            // A newly loaded project attaches the model; unloading detaches it, which also makes
            // the screen non-interactive.
            if (to != null)
                Initialize();
            else
                Model = null;

            FireReqestToRefresh();
        };

        forciblyDisableRealtimeShaddowsToggle.OnClick.AddListener(() =>
        {
            Model.AreShadowsForciblyDisabled = !Model.AreShadowsForciblyDisabled;
        });

        forciblyEnabledDoubleSidedMaterialsToggle.OnClick.AddListener(() =>
        {
            Model.AreDoubleSidedMaterialsForsiblyEnabled = !Model.AreDoubleSidedMaterialsForsiblyEnabled;
        });

        watermarkController.OnThumbnailFilePathWasChanged += path =>
        {
            if (Model == null) return;
            var from = Model.WatermarkFilePath;
            Model.WatermarkFilePath = path;
            // Only a change to a new, non-empty path counts as an added watermark for statistics.
            WasWatermakAdded = from != path && !string.IsNullOrEmpty(path);
        };

        applyChangesBtton.onClick.AddListener(HandlerOnApplyChangesClick);

        // point cloud. map nonlinear slider (range 0.01-2) to display slider (range 0.-1f)
        pointSizeSlider.minValue = 0;
        pointSizeSlider.maxValue = 1;
        pointSizeSlider.onValueChanged.AddListener(value =>
        {
            if (Model == null) return;

            // The slider position is squared before it is mapped to 0.01..2, which gives finer
            // control at small sizes. For example, position 0.5 squares to 0.25, and 0.25 * 1.99 +
            // 0.01 = 0.5075.
            Model.CloudPointSize = normilized2range(fromQuadraticSlider(value), 0.01f, 2);
            FireReqestToRefresh();
        });

        pointSizeInputElement.onEndEdit.AddListener((str) =>
        {
            float clouddPointSize;
            // Invariant culture makes "0.5" parse the same under every locale; text that does not
            // parse is ignored.
            if (Model != null && float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out clouddPointSize))
            {
                Model.CloudPointSize = clouddPointSize;
                FireReqestToRefresh();
            }
        });
		

        // Pressing the slider lifts its group into the opaque holder and switches the tab to
        // Transparent; releasing puts the group back.
        pointSizeSlider.onPointerDownWasOccurred += eventData =>
        {
            OpaqueObject = pointSizeGroup;
        };
        pointSizeSlider.onPointerUpWasOccurred += eventData =>
        {
            OpaqueObject = null;
        };

        watermarkController.Initialize();
    }

    /// <summary>
    /// Inverse of fromQuadraticSlider: maps a normalised size back to a slider position.
    /// </summary>
    float toQuadraticSlider(float value)
    {
        try
        {
            return Mathf.Sqrt(value);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            return 0;
        }
    }

    float fromQuadraticSlider(float value)
    {
        return value * value;
    }

    public VisualStateEnum VisualState
    {
        get => _visualState;
        private set
        {
            if (_visualState == value) return;

            _visualState = value;
            FireReqestToRefresh();
            OnVisualStateWasChanged?.Invoke();
        }
    }

    /// <summary>
    /// Holds the one RectTransform that is temporarily lifted out of its parent. The previous
    /// object returns to its saved parent before the new object's parent is recorded. World
    /// positions are kept, so nothing jumps on screen.
    /// </summary>
    RectTransform OpaqueObject
    {
        get => _opaqueObject;
        set
        {
            if (_opaqueObject == value) return;

            if (_opaqueObject != null)
                _opaqueObject.SetParent(_originalParent, true);

            _opaqueObject = value;

            _originalParent = _opaqueObject == null ? null : _opaqueObject.parent;

            if (_opaqueObject != null)
                _opaqueObject.SetParent(opaqueObjectsHolder, true);

            // Any lifted object means Transparent; clearing it means Opaque.
            VisualState = _opaqueObject != null ? VisualStateEnum.Transparent : VisualStateEnum.Opaque;
        }
    }

    string Message
    {
        get => _message;
        set
        {
            if (_message == value) return;

            _message = value;
            FireReqestToRefresh();
        }
    }
    
    private IVisualTabModel _model;
    IVisualTabModel Model
    {
        get => _model;
        set
        {
            if (_model == value) return;

            if (_model != null)
                UnSubscribe(_model);

            _model = value;

            if (_model != null)
                Subscribe(_model);

            // Without a model the controls cannot act, so the screen is locked.
            Screen.IsInteractable = _model != null;
        }
    }

    bool WasUseSketchModeActivated { get; set; }

    bool WasWatermakAdded { get; set; }

    void HandlerOnApplyChangesClick()
    {
        if (Model == null) return;
        // A locked host database blocks applying, and the pending changes stay in the model.
        if (DorviLin.ViewerMaster.Instance.IsLockHostDB)
        {
            aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
            return;
        }

        // Statistics are recorded once per apply, and the flags are reset so later applies do not
        // count them again.
        if (WasUseSketchModeActivated)
        {
            Statistics.AddStat(StatActionType.EnableSketchMode);
            WasUseSketchModeActivated = false;
        }

        if (WasWatermakAdded)
        {
            Statistics.AddStat(StatActionType.AddedWatermark);
            WasWatermakAdded = false;
        }

        // A null process means the model had nothing to apply.
        var proc = Model.ApplyChanges();
        if (proc != null)
        {
            ApplyChangesProcess(proc);
        }
        else
        {
            aux.Trace.Error("Nothing changed".LocalizeString());
        }
    }

    protected override void Refresh()
    {
        Screen.IsInteractable = Model != null;
        // The transparent holder is faded only in the Transparent state, and only when a scene
        // root exists.
        transparentObjectsHolder.alpha =  VisualState == VisualStateEnum.Opaque || Scene.vimRoot == null ? 1 : 0;

        forciblyDisableRealtimeShaddowsToggle.SetState(Model?.AreShadowsForciblyDisabled ?? false);
        forciblyEnabledDoubleSidedMaterialsToggle.SetState(Model?.AreDoubleSidedMaterialsForsiblyEnabled ?? false);

        var wmPath = (Model != null) ? Model.WatermarkFilePath : string.Empty;
        // The same path only needs a redraw; a different path is assigned to the thumbnail.
        if (watermarkController.ThumbnailFilePath == wmPath)
        {
            watermarkController.Refresh();
            
        }
        else
        {
            watermarkController.ThumbnailFilePath = wmPath;
        }

        // point cloud
        var cloudPtSize = (Model != null) ? Model.CloudPointSize : 0.01f;
        // For example, size 0.5 normalises to (0.5 - 0.01) / 1.99 ≈ 0.246, whose square root puts
        // the slider at about 0.496.
        var normalPosition = Normalize(cloudPtSize, 0.01f, 2f);
        pointSizeSlider.value = toQuadraticSlider(normalPosition);
        pointSizeInputElement.text = string.Format(CultureInfo.InvariantCulture, "{0:F2}", cloudPtSize);

        var hasMessage = !string.IsNullOrEmpty(Message);
        messageGroup.gameObject.SetActive(hasMessage);
        messageText.text = hasMessage ? Message : string.Empty;

        // Apply is enabled only while the model reports unapplied changes.
        applyChangesBtton.interactable = Model?.IsChanged ?? false;
    }

    public override void ViewWillAppear()
    {
        base.ViewWillAppear();
        
        messageText.text = string.Empty;
        Initialize();
        // The screen stays locked until the refresh fired in ViewDidAppear, which re-enables it if
        // a model is attached.
        Screen.IsInteractable = false;
        OpaqueObject = null;
        this.VisualState = VisualStateEnum.Opaque;
    }

    public override void ViewDidAppear()
    {
        base.ViewDidAppear();

        FireReqestToRefresh();
    }

    public override void ViewDidDisappear()
    {
        base.ViewDidDisappear();

        if (Model != null)
        {
            // Leaving the tab discards unapplied changes before the model is detached.
            Model.Revert();
            Model = null;
        }
        WasWatermakAdded = false;
        WasUseSketchModeActivated = false;
        OpaqueObject = null;
        this.VisualState = VisualStateEnum.Opaque;
    }

    protected override void ReceiveWarning(string message, string title)
    {
        Message = message;
    }

    protected override void ReceiveError(string message, string title)
    {
        Message = message;
    }

    void ClearTrace()
    {
        Message = string.Empty;
    }

    void Subscribe(IVisualTabModel model)
    {
        model.OnModelWasChanged += FireReqestToRefresh;
        // Any model change also clears the warning or error message shown.
        model.OnModelWasChanged += ClearTrace;
    }

    void UnSubscribe(IVisualTabModel model)
    {
        model.OnModelWasChanged -= FireReqestToRefresh;
        model.OnModelWasChanged -= ClearTrace;
    }

    void Initialize()
    {
        // Does nothing while the tab is hidden.
        if (!IsVisible) return;

        if (Model == null)
            Model = VisualTabModelImpl.Instance;
        else
            Subscribe(Model);
    }

    /// <summary>
    /// Maps a value into 0..1 over [min, max], clamped; for example, 3 with the range 0.01..2 gives
    /// 1.
    /// </summary>
    static float Normalize(float value, float min, float max) => Mathf.Clamp01((value - min) / (max - min));

    /// <summary>
    /// Inverse of Normalize, without clamping.
    /// </summary>
    static float normilized2range(float normalizedValue, float min, float max) => normalizedValue * (max - min) + min;

    public override bool IsWhitelistState => !NativeDialogs.IsNativeDialogVisible;
}
