/*
 * Runs the track recorder window: record toggle, stop hotkey, timer label, microphone toggle, and
 * a preview of the last video. The Visible setter connects this view to the TrackingPresenter
 * singleton, or disconnects it, and subscribes to project document changes. Button clicks update
 * isRecording and raise OnRecord, OnStop or OnClose for the presenter. The presenter writes
 * RecordTime on each recorded frame and calls RefreshUI when its saving state changes. RefreshUI
 * works out every control's enabled and blocked state from recording, saving and project
 * permissions.
 */
using aux;
using iGUI;
using System;
using System.Collections;
using System.Collections.Generic;
using ui.common;
using UnityEngine;
using UnityEngine.EventSystems;
using vim;
using static ralveto.Project;
using ralveto;
using static aux.ProjectHelperShared;
using ui.screens.gallery.mvc;
using application.logic;

[RequireComponent(typeof(iGUIElement))]

public class TrackingViewRecorderImpl2 : MonoBehaviour , ITrackingViewRecorder
{
    [SerializeField] private iGUIButtonExtended preview;
    
    [SerializeField] private ToggleButton       recordElement;

    [SerializeField] private Area               stopRecordHotkey;
    
    public Element                              exitButton;

    [SerializeField] private Element            timerElement;

    public HighlighterAnimation                 borderAnimation;

    public ToggleButton                         microphoneButton;

    public MicrophoneController                 microphoneController;

    private double recordTime;

    private iGUIElement window;

    public iGUIElement panel;

    public iGUIElement previewElement;

    private bool isRecording;

    private void OnEnable()
    {
        microphoneController.Activate();
    }

    /// <summary>
    /// Shows minutes:seconds, or hours:minutes from one hour on. For example, 75 s gives "01:15"
    /// and 3725 s (1 h 2 min 5 s) gives "01:02".
    /// </summary>
    public double RecordTime
    {
        get => recordTime;
        set
        {
            recordTime = value;
            var ts = TimeSpan.FromSeconds(value);
            var t0 = ts.Hours > 0 ? ts.Hours : ts.Minutes;
            var t1 = ts.Hours > 0 ? ts.Minutes : ts.Seconds;
            timerElement.label.text = $"{t0:00}:{t1:00}";
        }
    }
    
    private void Awake()
    {
        window = GetComponent<iGUIElement>();
    }

    void Start()
    {
        recordElement.clickCallback     += ToggleStartStopCallback;
        stopRecordHotkey.clickCallback  += StopRecord;

        exitButton.clickCallback        += CloseCallback;

        window.enableCallback += (e) => RefreshUI();
        
        preview.clickCallback += (caller) =>
        {
            var videoId = ProjectHelperShared.LastVideoPreviewId;
            if (string.IsNullOrEmpty(videoId))
                return;
            
            Singleton<VideoTrackFullViewScreen>.Instance.Show(videoId);
        };

        // State 1 means the microphone is on; the toggle follows the setting, and the setting
        // changes on click.
        microphoneButton.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.SoundEnable ? 1 : 0;

        Singleton<SettingsService>.Instance.CurrentSettings.SoundEnableChanged += (value) => {
            microphoneButton.CurrentState = value ? 1 : 0 ;
        };
        microphoneButton.clickCallback   += MicrophoneClick;
        
        OnLastPreviewWasChanged += RefreshPanel;

        Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshUI;

        Singleton<ProjectManager>.Instance.Prj4_AddedDocuments     += onDocumentsWereChanged;
        Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments   += onDocumentsWereChanged;

        RefreshUI();
    }

    /// <summary>
    /// Refreshes once if any of the changed documents is a Track.
    /// </summary>
    private void onDocumentsWereChanged(List<IDocument> list)
    {
        foreach (var doc in list)
        {
            if (doc is Track)
            {
                RefreshPanel();
                return;
            }
        }
    }

    private void MicrophoneClick()
    {
        Singleton<SettingsService>.Instance.CurrentSettings.SoundEnable = !Singleton<SettingsService>.Instance.CurrentSettings.SoundEnable;
    }

    void OnDestroy()
    {
        recordElement.clickCallback -= ToggleStartStopCallback;
        stopRecordHotkey.clickCallback -= StopRecord;

        exitButton.clickCallback -= CloseCallback;
    }

    private void CloseCallback()
    {
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
    }

    /// <summary>
    /// Setting the current value again does nothing. On hide, Close runs before DisconnectRecorder
    /// so that stop and close events still reach the presenter while it is connected.
    /// </summary>
    public bool Visible
    {
        get => window.enabled;
        set
        {
            if(this.window.enabled == value)
                return;
            if (value)
            {
                Singleton<ProjectManager>.Instance.Prj4_AddedDocuments     += Refresh;
                Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments   += Refresh;
                Singleton<TrackingPresenter>.Instance.ConnectRecorder(this);
            }
            else
            {
                Singleton<ProjectManager>.Instance.Prj4_AddedDocuments     -= Refresh;
                Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments   -= Refresh;
                Close();
                Singleton<TrackingPresenter>.Instance.DisconnectRecorder();
            }
            
            window.setEnabled(value);
        }
    }

    /// <summary>
    /// The old preview background is released with UnUse before the reference is dropped.
    /// </summary>
    private void DisposeResources()
    {
        if (preview.styleData.normalBackground != null)
        {
            preview.styleData.normalBackground.UnUse();
            preview.styleData.normalBackground = null;
        }
    }

    /// <summary>
    /// Unlike onDocumentsWereChanged, only the first document in the list is checked.
    /// </summary>
    private void Refresh(List<IDocument> list)
    {
        if(!(list != null && list.Count > 0 && list[0] is Track))
            return;

        RefreshPanel();
    }
        
    #region UI

    /// <summary>
    /// Nothing happens while the window is hidden. Recording turns on the timer and the stop
    /// hotkey, and turns off exit, the microphone toggle and preview. The project's track-add
    /// permission can block recording and the microphone toggle at any time.
    /// </summary>
    public void RefreshUI()
    {
        if(!Visible)
            return;

        microphoneController.SetPassive(isRecording);
        microphoneButton.Passive = isRecording;

        timerElement   .setEnabled(isRecording);
        exitButton     .setEnabled(!isRecording);

        preview        .Blocked = (isRecording || Singleton<TrackingPresenter>.Instance.IsSaving);
        recordElement.CurrentState = (isRecording ? 1 : 0);
        stopRecordHotkey.Blocked = !isRecording;

        var isAvaiable = LoadedProject.IsProjectOperationEnabled(Marker.OP.PrjTrackAdd);
        recordElement       .Blocked = !isAvaiable;
        microphoneButton    .Blocked = !isAvaiable;

        RefreshPanel();
    }

    private void RefreshPanel(Texture texture)
    {
        if (!Visible)
            return;

        // The texture is swapped only when it differs, so the current background is not released
        // while it is still shown.
        if (texture != preview.styleData.normalBackground)
        {
            DisposeResources();
            preview.styleData.normalBackground = texture as Texture2D;
            preview.refreshStyle();
        }

        preview.label.tooltip = "To video gallery".LocalizeString();
        
        panel.refreshRect();
    }

    private void RefreshPanel()
    {
        if (!Visible)
            return;

        var isExistOnMarkerBoardPreview = !string.IsNullOrEmpty(LastVideoPreviewId);
        previewElement.setEnabled(isExistOnMarkerBoardPreview);

        var texture = LastVideoPreview;

        RefreshPanel(texture);
    }
    #endregion

    /// <summary>
    /// The record button ignores hover for 1.1 seconds after recording starts.
    /// </summary>
    private void ToggleStartStopCallback()
    {
        if (!isRecording)
        {
            recordElement.ignoreMouseOver = true;
            StartCoroutine(EnableStopRecordButton());
        }
        
        if (!isRecording)
           StartRecord();
        else
           StopRecord();
    }

    private IEnumerator EnableStopRecordButton()
    {
        yield return new WaitForSeconds(1.1f);
        recordElement.ignoreMouseOver = false;
    }

    public bool IsSaving { get; set; }

    private void StartRecord()
    {
        isRecording = true;
        OnRecord.Invoke();
        RefreshUI();
    }

    /// <summary>
    /// The guard makes the stop hotkey do nothing when no recording is running.
    /// </summary>
    private void StopRecord()
    {
        if (!isRecording)
            return;
        
        isRecording = false;
        OnStop.Invoke();
        borderAnimation.Active = true;
        RefreshUI();
    }

    private void Close()
    {
        DisposeResources();
        if (isRecording)
            StopRecord();
        OnClose.Invoke();
    }

    /// <summary>
    /// Each event starts with an empty handler, so Invoke never runs on null.
    /// </summary>
    public event Action OnClose = () => { };
    public event Action OnRecord = () => { };
    public event Action OnStop = () => { };
}
