/*
 * Full-screen viewer for one recorded track out of a list, with previous/next navigation,
 * play/pause, a scrub slider, delete, and exits to the gallery or the scene. Show stores the id
 * and list, then switches FeaturesController to TRACK_FULLVIEW_SCREEN. ProcessStateChanging then
 * un-minimizes the screen, and when that animation finishes, Refresh saves the camera, moves it to
 * the track's first frame and updates labels and buttons. Playback runs through the
 * TrackingPresenter singleton, which InitMovie connects this player to. SetPlay loads frames
 * asynchronously when needed and re-enters itself once loading is done. Document removals are
 * mirrored into the local list so the shown track stays valid, and leaving through Done, Gallery
 * or Return to scene restores the saved camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using iGUI;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using ui.common;
using application.logic;
using Newtonsoft.Json;
using System.Text.Json.Nodes;
using JsonMapper = LitJson.JsonMapper;

namespace ui.screens.gallery.mvc
{
    public sealed class VideoTrackFullViewScreen : ui.common.Screen, TrackingViewPlayer
    {
        [SerializeField] iGUIElement container;
        [SerializeField] iGUIElement containerToDisableOnPlay;
        [SerializeField] Area clickArea;
        [SerializeField] iGUILabel playbackTimer;
        [SerializeField] iGUILabel remainTimer;
        [SerializeField] Element labelTitle;
        [SerializeField] Element bigPlayButton;
        [SerializeField] ToggleButton smallPlayPauseButton;
        [SerializeField] Element doneButton;
        [SerializeField] Element exportButton;
        [SerializeField] Element deleteButton;
        [SerializeField] public Element galleryButton;
        [SerializeField] iGUIElementController sliderStyle;
        [SerializeField] iGUIFloatHorizontalSlider slider;
        [SerializeField] public Element nextButton;
        [SerializeField] public Element previousButton;
        [SerializeField] Element progress;
        [SerializeField] Element returnToScene;

        bool isPlaying;
        bool haveSavedCameraPos;
        Vector3 cameraPos, cameraUp, cameraForward;
        float cameraFOV;
        Track currentTrack;

        public event Action<bool> toggleNextPrevButtonsActive;

        string _visualizedModelId;
        /// <summary>
        /// A changed id resets IsCurrentTrackConsidered, so the viewing statistic can be recorded
        /// again for the new track.
        /// </summary>
        public string VisualizedModelId
        {
            get => _visualizedModelId;
            private set
            {
                string prev = _visualizedModelId;
                _visualizedModelId = value;
                if (prev != _visualizedModelId)
                {
                    IsCurrentTrackConsidered = false;
                }
            }
        }

        List<Track> tracks;
        bool isFilterActive;
        string PreviousTrackId
        {
            get
            {
                // Empty when the current track is first or not found; for example, index 2 gives
                // tracks[1].UUID.
                int index = tracks.IndexOf(data => data.UUID == VisualizedModelId);
                if (index > 0 && index < tracks.Count)
                {
                    return tracks[index - 1].UUID;
                }
                return string.Empty;
            }
        }

        string NextTrackId
        {
            get
            {
                int index = tracks.IndexOf(data => data.UUID == VisualizedModelId);
                // Empty at the end of the list; with 5 tracks, index 4 has no successor.
                if (index >= 0 && index < tracks.Count - 1)
                {
                    return tracks[index + 1].UUID;
                }
                return string.Empty;
            }
        }

        public void Show(string videoId)
        {
            // Uses the project's full track list, so the filtered label text is not used.
            List<Track> tracks = LoadedProject.Instance?.GetTracks();
            Show(videoId, tracks, false);
        }

        public void Show(string videoId, List<Track> tracks, bool isFilterActive)
        {
            VisualizedModelId = videoId;
            this.tracks = tracks;
            this.isFilterActive = isFilterActive;
            // Nothing is loaded here; content is loaded in Refresh once the screen's animation
            // finishes in the expanded state.
            FeaturesController.Instance.CurrentState = ScreensEnum.TRACK_FULLVIEW_SCREEN;
        }

        double playbackTime;
        double remainTime;
        bool IsCurrentTrackConsidered { get; set; }

        /// <summary>
        /// A minimized finish releases playback; an expanded finish loads the current track.
        /// </summary>
        void OnAnimationFinished(bool minimized)
        {
            if (!minimized)
            {
                Refresh();
                return;
            }
            ReleaseContent();
        }

        public void Refresh()
        {
            if (!Visible)
            {
                return;
            }

            // The camera is saved once per visit, so next/previous Refreshes keep the pose from
            // before entering and Restore returns to it.
            if (!haveSavedCameraPos)
            {
                SaveCamera();
            }
            // Stops any playback and raises OnClose before InitMovie reconnects the player and
            // moves the camera to the new track.
            ReleaseContent();
            InitMovie(VisualizedModelId);

            PlaybackTime = 0;
            if (currentTrack is not null)
            {
                // Milliseconds to whole seconds, truncated: 12345 ms gives 12.
                RemainTime = (int)(0.001 * currentTrack.body.DurationMS);
            }
            bigPlayButton.setEnabled(true);

            int idx = tracks.IndexOf(data => data.UUID == VisualizedModelId);
            // For example, with idx 0 of 3 tracks, previous is passive, next is active and the
            // label shows 1 of 3.
            previousButton.Passive = idx <= 0;
            nextButton.Passive = idx >= tracks.Count - 1;

            string itemsLabelText = string.Format(isFilterActive ? UserText.NumberOfFilteredItems : UserText.NumberOf, idx + 1, tracks.Count);
            // The last path segment is the title; when no track was found, the raw id is shown
            // instead.
            string label = currentTrack is null ? VisualizedModelId : currentTrack.path[^1];
            labelTitle.Title = label + " - " + itemsLabelText;

            RefreshDeleteAccess();
            container.refreshRect();
        }

        void RefreshDeleteAccess()
        {
            // Re-evaluated on every Refresh and whenever Markers2 reports a permission change.
            deleteButton.Blocked = !LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.DELETE);
        }

        bool InitMovie(string id)
        {
            Project loadedProject = LoadedProject.Instance;
            if (loadedProject is null)
            {
                return false;
            }

            // The player is connected before the track is looked up, so the presenter is attached
            // even if the track turns out missing.
            Singleton<TrackingPresenter>.Instance.ConnectPlayer(this);
            currentTrack = loadedProject.Prj4_GetTrack(id, null);
            try
            {
                // The first frame's JSON is parsed into FrameJson and its doubles are narrowed to
                // floats. Fly mode is switched on and the camera is moved there, with the FOV
                // applied only when positive. Parse errors are logged and not rethrown.
                if (currentTrack != null && currentTrack.body.FirstFrame != null)
                {
                    FrameJson loaded = JsonMapper.ToObject<FrameJson>(currentTrack.body.FirstFrame);
                    Frame frame = new(
                        loaded.timer,
                        new Vector3((float)loaded.camX, (float)loaded.camY, (float)loaded.camZ),
                        new Vector3((float)loaded.upX, (float)loaded.upY, (float)loaded.upZ),
                        new Vector3((float)loaded.forwardX, (float)loaded.forwardY, (float)loaded.forwardZ),
                        (float)loaded.fov);
                    RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = true;
                    if (frame.FOV > 0 && UnityHelpersShared.Camera3d != null)
                    {
                        UnityHelpersShared.Camera3d.fieldOfView = frame.FOV;
                    }
                    SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            // True whenever the track exists, even if the first frame could not be applied.
            return currentTrack is not null;
        }

        protected override void Start()
        {
            base.Start();
            AnimationFinished += OnAnimationFinished;
            smallPlayPauseButton.clickCallback += ChangePlayPause;
            bigPlayButton.clickCallback += ChangePlayPause;
            doneButton.clickCallback += OnDoneClick;
            galleryButton.clickCallback += OnGalleryClick;
            deleteButton.clickCallback += OnDeleteClick;
            exportButton.clickCallback += OnExportClick;

            exportButton.setEnabled(false);

            Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshDeleteAccess;

            // The player is disconnected from the presenter whenever the holder is disabled.
            Holder.disableCallback += (_) =>
            {
                Singleton<TrackingPresenter>.Instance.DisconnectPlayer();
            };

            slider.dragEndCallback += OnDragEnd;
            clickArea.clickCallback += HandleAreaClickCallback;
            returnToScene.clickCallback += ReturnToScene;
            // Assigning the id first resets the statistic flag, then Refresh reloads everything
            // for the neighbour.
            previousButton.clickCallback += () => { VisualizedModelId = PreviousTrackId; Refresh(); };
            nextButton.clickCallback += () => { VisualizedModelId = NextTrackId; Refresh(); };
            ProjectManager.Instance.Prj4_RemovedDocuments += HandleRemoveDocuments;
        }

        void HandleAreaClickCallback()
        {
            // While playing, clicks toggle the overlay controls; the click area is enabled only
            // while playing (see Play), so the other branch turns it off.
            if (isPlaying)
            {
                containerToDisableOnPlay.setEnabled(!containerToDisableOnPlay.enabled);
            }
            else
            {
                Debug.LogError("this shouldn't happen");
                clickArea.setEnabled(false);
            }
        }

        void OnDeleteClick()
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.reallyDelete, (wasApproved) =>
            {
                if (wasApproved)
                {
                    // The local list and the shown id change in HandleRemoveDocuments when the
                    // project manager reports removed documents, not here.
                    tracks.Find(data => data.UUID == VisualizedModelId)?.Remove();
                }
            });
        }

        void HandleRemoveDocuments(List<IDocument> items)
        {
            // The predicate also mutates tracks and VisualizedModelId, so these changes happen
            // even when the screen is hidden.
            List<IDocument> removed = items?.FindAll(RemoveDocument);
            if (!Visible || !(removed?.Count > 0))
            {
                return;
            }

            // An empty id means the list has no track left to show, so the screen falls back to
            // the gallery.
            if (!String.IsNullOrEmpty(VisualizedModelId))
            {
                Refresh();
            }
            else
            {
                OnGalleryClick();
            }
        }

        bool RemoveDocument(IDocument document)
        {
            if (tracks is not null && document is Track track)
            {
                // The index is taken before removal and only for the shown track, so it then
                // points at the following track, clamped to the last one. For [A,B,C] showing C,
                // index 2 becomes 1 and B is shown; showing B, C is shown; removing the only track
                // leaves index -1 and an empty id.
                int index = track.UUID == VisualizedModelId
                    ? tracks.IndexOf(_ => _.UUID == track.UUID)
                    : -1;
                bool result = tracks.Remove(track);

                if (index >= tracks.Count)
                {
                    index = tracks.Count - 1;
                }

                if (track.UUID == VisualizedModelId)
                {
                    VisualizedModelId = (0 <= index && index < tracks.Count) ? tracks[index].UUID : String.Empty;
                }

                return result;
            }
            return false;
        }

        void OnExportClick()
        {
            Track track = tracks.Find(data => data.UUID == VisualizedModelId);
            if (track is null)
            {
                Debug.LogWarningFormat("Can't find model #{0} in video track gallery", VisualizedModelId);
            }
        }

        void OnDoneClick()
        {
            Restore();
            FeaturesController.Instance.RevertState(true);
        }

        void OnGalleryClick()
        {
            Restore();
            FeaturesController.Instance.CurrentState = ScreensEnum.TRACKS_GALLERY_SCREEN;
        }

        void ReturnToScene()
        {
            Restore();
            FeaturesController.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }

        /// <summary>
        /// Clearing haveSavedCameraPos makes the next visit save a fresh camera pose.
        /// </summary>
        void Restore()
        {
            ReleaseContent();
            RestoreCamera();
            haveSavedCameraPos = false;
        }

        void SaveCamera()
        {
            Camera camera = UnityHelpersShared.Camera3d;
            cameraPos = camera.transform.position;
            cameraUp = camera.transform.up;
            cameraForward = camera.transform.forward;
            cameraFOV = camera.fieldOfView;
            haveSavedCameraPos = true;
        }

        void RestoreCamera()
        {
            // Does nothing if no pose was saved during this visit.
            if (haveSavedCameraPos)
            {
                if (UnityHelpersShared.Camera3d)
                {
                    UnityHelpersShared.Camera3d.fieldOfView = cameraFOV;
                }
                SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(cameraPos, cameraForward, cameraUp);
            }
        }

        /// <summary>
        /// True while frames load: the progress indicator shows, the big play button hides and the
        /// other controls go passive; false reverses this.
        /// </summary>
        void ToggleControlsPassive(bool passive)
        {
            progress.setEnabled(passive);
            bigPlayButton.setEnabled(!passive);
            smallPlayPauseButton.Passive = passive;
            doneButton.Passive = passive;
            exportButton.Passive = passive;
            deleteButton.Passive = passive;
            galleryButton.Passive = passive;
            sliderStyle.Passive = passive;
            slider.passive = passive;
            progress.container.refreshRect();
        }

        public bool Play
        {
            get { return this.isPlaying; }
            set
            {
                if (value)
                {
                    bigPlayButton.setEnabled(false);
                }

                // Play still returns the old value here, because isPlaying is assigned below. The
                // statistic is added at most once per track, since the flag resets only when
                // VisualizedModelId changes.
                if (Play && !IsCurrentTrackConsidered)
                {
                    IsCurrentTrackConsidered = true;
                    Statistics.AddStat(vim.StatActionType.TrackViewed);
                }

                this.smallPlayPauseButton.CurrentState = value ? 1 : 0;
                deleteButton.Passive = value;
                exportButton.Passive = value;
                this.isPlaying = value;

                this.clickArea.setEnabled(value);
            }
        }

        void LoadVideo(Track present, Action onFinish)
        {
            TrackingPresenter presenter = Singleton<TrackingPresenter>.Instance;
            // The existing model is reused only when its Name matches the track's last path
            // segment; otherwise it is replaced.
            if (presenter.Model?.Name != present.path[^1])
            {
                presenter.Model = new TrackingModelImplementation(present);
            }

            if (presenter.Model is null)
            {
                return;
            }
            ToggleControlsPassive(true);
            // Controls stay passive until onFinish re-enables them.
            presenter.Model.SetFramesAsync(present, onFinish);
        }

        public void SetPlay(bool value)
        {
            if (currentTrack == null)
            {
                return;
            }

            TrackingModel model = Singleton<TrackingPresenter>.Instance.Model;
            if (value)
            {
                // Frames must be loaded first if there is no model, it is not loaded, or it
                // belongs to another track.
                if (model is null
                    || !model.isLoaded
                    || model.Name != currentTrack.path[^1])
                {
                    // After loading, SetPlay is retried only if the model ended up loaded, so a
                    // failed load leaves the screen paused instead of reloading in a loop.
                    Action onFinish = () =>
                    {
                        this.ToggleControlsPassive(false);
                        if (Singleton<TrackingPresenter>.Instance.Model is null
                            || !Singleton<TrackingPresenter>.Instance.Model.isLoaded)
                        {
                            return;
                        }

                        this.SetPlay(value);
                    };

                    this.LoadVideo(this.currentTrack, onFinish);
                    return;
                }
            }

            this.Play = value;

            if (value)
            {
                // The overlay is hidden during playback and OnPlay is raised only after the state
                // has been set.
                this.containerToDisableOnPlay.setEnabled(false);
                OnPlay();
                return;
            }

            this.containerToDisableOnPlay.setEnabled(true);
            OnPause();
        }

        void ChangePlayPause()
        {
            SetPlay(!this.isPlaying);
        }

        void ReleaseContent()
        {
            // The toggle is reset and OnClose is raised even when nothing was playing.
            this.smallPlayPauseButton.CurrentState = 0;
            if (this.isPlaying)
            {
                SetPlay(false);
            }
            OnClose();
        }

        /// <summary>
        /// Empty default handlers let these events be invoked without null checks.
        /// </summary>
        public event System.Action OnClose = () => { };
        public event System.Action OnPlay = () => { };
        public event System.Action OnStop = () => { };
        public event System.Action OnPause = () => { };
        public event System.Action<float> OnRewind = (float a) => { };

        public double PlaybackTime
        {
            get { return playbackTime; }
            set
            {
                playbackTime = value;
                if (this.playbackTimer != null)
                {
                    this.playbackTimer.label.text = TypeHelperShared.FormatDuration((float)playbackTime);
                }

                if (this.slider != null)
                {
                    this.slider.setValue((float)value);
                    this.slider.refreshRect();
                }
            }
        }

        public double RemainTime
        {
            get { return remainTime; }
            set
            {
                remainTime = value;
                if (this.remainTimer != null)
                {
                    this.remainTimer.label.text = TypeHelperShared.FormatDuration((float)remainTime);
                }

                if (this.slider != null)
                {
                    // The slider range is elapsed plus remaining time, at least 1: Refresh sets 0
                    // then 12 to give a max of 12, and a zero-length track gives 1.
                    this.slider.allowedMax = (float)Math.Max(1, this.playbackTime + value);
                    this.slider.max = this.slider.allowedMax;
                }
            }
        }

        public void OnPlayFinished()
        {
            bigPlayButton.setEnabled(true);
            this.containerToDisableOnPlay.setEnabled(true);
        }

        void OnDragEnd(iGUIElement caller)
        {
            // The slider's released position is handed to OnRewind listeners.
            this.OnRewind(this.slider.newValue);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message boxes, modal boxes and progress states overlay this screen without
            // minimizing it; any other target state minimizes it unless it is this screen.
            if (to is ScreensEnum.MEASSAGE_BOX or ScreensEnum.MODAL_BOX)
            {
                return;
            }
            if (TypeHelper.IsProgressState(to))
            {
                return;
            }
            Minimized = (to != ScreensEnum.TRACK_FULLVIEW_SCREEN);
        }
    }
}
