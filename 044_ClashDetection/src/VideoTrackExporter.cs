/*
 * Renders recorded tracks into AVI movie files, one after another. AddMovie2Export pushes a path
 * and model onto a stack and starts a run. LateUpdate then pops tracks, the last added first, and
 * runs Export for each: it creates an AVIMaker, steps the model's timer at the set frame rate,
 * places the camera for each frame, waits for the scene to report a ready frame, and captures it
 * through a FrameCapturer. The state field drives the sequence: Start and Waiting let the next
 * track begin, and Exporting holds it back. Waiting with an empty stack ends the run through Stop,
 * which raises OnEndExportMovie with the counts and deletes the file of a track cut off
 * mid-export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

using aux;
using Debug = UnityEngine.Debug;
using Screen = UnityEngine.Screen;

public class VideoTrackExporter : MonoBehaviour
{
    #region public
    public enum State { IDLE, Exporting, Start, Waiting }
    private class TrackToExport
    { 
        public string PathExport { get; private set; }
        public TrackingModel Model { get; private set; }

        public TrackToExport (string path, TrackingModel model)
        {
            PathExport = path;
            Model = model;
        }
    }
    /// <summary>
    /// IDLE means no run is active, and LateUpdate then returns at once.
    /// </summary>
    public State state;
    #endregion public

    #region private
    /// <summary>
    /// Camera aspect forced during capture; ResetAspect restores the camera afterwards.
    /// </summary>
    private const float aviAspect = 16.0f / 9.0f;

    /// <summary>
    /// Last in, first out: the most recently added track is exported first.
    /// </summary>
    readonly Stack<TrackToExport> tracksExport = new Stack<TrackToExport>();
    bool exporting;
    bool needExport;
    int exportCount = 0;
    int errorCount = 0;
    /// <summary>
    /// Overwritten in Awake by ChangeResolution from the current settings.
    /// </summary>
    int aviWidth = 320;
    int aviHeight = 240;
    
    /// <summary>
    /// Step of the model timer per captured frame, replaced in Awake by the TrackingPresenter
    /// value.
    /// </summary>
    double framerate = 1.0 / 25.0;

    TrackToExport currentExportingTrack;
    #endregion private

    #region Handlers
    /// <summary>
    /// Initialized with empty delegates so they can be raised without null checks.
    /// </summary>
    public event Action OnStartExportMovie = () => { };
    public event Action<bool, int, int> OnEndExportMovie = (a, b, c) => { };
    public event Action<TrackingModel, float> OnExportProgressChange = (a, b) => { };
    #endregion Handlers

    #region Export
    AVIMaker aviMaker;
    private void Awake()
    {
        state = State.IDLE;
        SettingsService singleton = Singleton<SettingsService>.Instance;
        // The resolution follows the settings: this subscribes to later changes and applies the
        // current value at once.
        singleton.CurrentSettings.VideoResulutionChanged += ChangeResolution;
        ChangeResolution(singleton.CurrentSettings.VideoResolution);
        framerate = Singleton<TrackingPresenter>.Instance.framerate;
    }

    void LateUpdate()
    {
        if(state == State.IDLE) return;

        // Starts the next track whenever none is exporting, at most one per frame. The Start state
        // also qualifies, so the first track begins on the first LateUpdate after OnStart.
        if(state != State.Exporting && tracksExport.Count > 0)
        {
            StartCoroutine(Export(tracksExport.Pop()));
            return;
        }

        // The run ends only from Waiting, which is set after a track attempt, once the stack is
        // empty.
        if(tracksExport.Count == 0 && state == State.Waiting)
        {
            Stop();
        }
    }

    public void AddMovie2Export(string exportPath, TrackingModel model)
    {
        UnityEngine.Debug.Log("added to export: " + model.Name + " State " + state.ToString());
        tracksExport.Push(new TrackToExport(exportPath, model));
        // Adding a track during a run only queues it; a new run starts only from IDLE.
        if(state == State.IDLE)
            OnStart();
    }

    public void StartExport()
    {
        OnStart();
    }

    void OnStart()
    {
        // Ignored when already in Start. Otherwise it resets both counters and raises
        // OnStartExportMovie.
        if(state == State.Start) return;
        Debug.Log("Start Exporting");
        state = State.Start;
        exportCount = 0;
        errorCount = 0;
        OnStartExportMovie();
    }

    public void StopExport()
    {
        Stop();
    }

    void Stop()
    {
        Debug.Log("Stop Exporting");
        state = State.IDLE;
        // The first event argument is true when at least one error was counted.
        bool res = errorCount > 0;
        OnEndExportMovie (res, exportCount, errorCount);

        if(aviMaker != null) {
            aviMaker.CloseAvi();
            aviMaker = null;
        }

        if(UnityHelpersShared.Camera3d != null)
            UnityHelpersShared.Camera3d.ResetAspect();

        if(SceneBuilder.Instance != null)
            SceneBuilder.Instance.IsAviMode = false;

        // A track still recorded here was interrupted, so its partial file is deleted.
        if (currentExportingTrack != null) {
            if (File.Exists(currentExportingTrack.PathExport)) {
                File.Delete(currentExportingTrack.PathExport);
            }

            currentExportingTrack = null;
        }
    }

    IEnumerator Export (TrackToExport trackToExport)
    {
        currentExportingTrack = trackToExport;
        state = State.Exporting;
        TurnOffSound(trackToExport.Model);

        // aviMaker is shared with Stop, and both close it and set it to null, so whichever runs
        // first closes the file.
        aviMaker = null;

        bool inited = false;
        try { 
            var path = trackToExport.PathExport;
            var model = trackToExport.Model;

            aviMaker = new AVIMaker(aviWidth, aviHeight, aviWidth * aviHeight * 8, path, model.SoundFilePath);
            inited = aviMaker.Init();
        }
        catch(Exception e) {
            Debug.LogError("Avi was not able to create: " + e);
        }

        // A failed Init counts as an error. Waiting lets LateUpdate move on to the next track, and
        // exportCount still rises below.
        if(!inited) {
            errorCount++;

            state = State.Waiting;
            currentExportingTrack = null;
            yield return null;
        }
        else {
            yield return StartCoroutine(ExportTask(trackToExport.Model));
            // A StopExport during the track has set IDLE and ended the run already.
            if(state == State.Exporting)
                state = State.Waiting;
            currentExportingTrack = null;
        }

        // Closes the file unless Stop has already done so during the track.
        if(aviMaker != null) {
            aviMaker.CloseAvi();
            aviMaker = null;
        }

        exportCount++;
    }

    IEnumerator ExportTask (TrackingModel model)
    {
        // Both early exits end the track without writing frames or counting an error; Export still
        // raises exportCount.
        if (aviMaker == null) {
            yield break;
        }

        // Waits for the end of a frame before switching the scene to AVI mode and the camera to
        // 16:9, and for one more frame after that before capturing.
        yield return new WaitForEndOfFrame();
        if (UnityHelpersShared.Camera3d == null) {
            yield break;
        }

        if(SceneBuilder.Instance != null)
            SceneBuilder.Instance.IsAviMode = true;

        UnityHelpersShared.Camera3d.aspect = aviAspect;

        yield return new WaitForEndOfFrame();

        var errorInExporing = false;

        using (FrameCapturer frameCapturer = new FrameCapturer(aviWidth, aviHeight))
        {
            // Steps from 0 up to model.Timer inclusive. For example, a 2 s track at 1/25 s gives
            // times 0, 0.04, 0.08 and so on, about 51 frames, with the exact end depending on
            // floating-point accumulation.
            for(var timer = 0.0; timer <= model.Timer; timer += framerate)
            {
                // StopExport sets IDLE, which ends the loop at the next check.
                if(state != State.Exporting) break;

                Frame frame = null;
                try {
                    // A frame that fails to calculate is skipped but marks the track as failed;
                    // progress is still reported for it.
                    frame = model.CalculateFrame (timer);
                }
                catch(Exception e)
                {
                    Debug.LogErrorFormat("Error while exporting video: {0}", e);
                    errorInExporing = true;
                }
                
                if (frame != null)
                {
                    if (UnityHelpersShared.Camera3d != null && frame.FOV > 0)
                        UnityHelpersShared.Camera3d.fieldOfView = frame.FOV;

                    SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up);

                    // Yields frames until the scene reports the new camera pose as ready, or until
                    // the export is stopped. Without a SceneBuilder it captures at once.
                    while(SceneBuilder.Instance != null && (!SceneBuilder.Instance.IsAviModeFrameReady && state == VideoTrackExporter.State.Exporting)) {
                        yield return new WaitForEndOfFrame();
                    }

                    if(state != State.Exporting) 
                        break;
                    
                    try {
                        byte[] encodedColors = frameCapturer.Capture();
                        bool result = aviMaker.AddFrame(encodedColors);
                        if(!result) {
                            Debug.LogErrorFormat("Unable to add a frame ({0}) into the movie file", timer);
                        }
                        errorInExporing |= !result;
                    }
                    catch(Exception e)
                    {
                        Debug.LogErrorFormat("Error while exporting video: {0}", e);
                        errorInExporing = true;
                    }
                }

                // Progress is the fraction of model.Timer reached, running from 0 up to about 1.
                OnExportProgressChange (model, (float)(timer / model.Timer));
                yield return null;
            }
        }

        // A track adds at most one to errorCount, however many of its frames failed.
        if(errorInExporing)
        {
            errorCount++;
        }

        if(UnityHelpersShared.Camera3d != null)
            UnityHelpersShared.Camera3d.ResetAspect();

        if(SceneBuilder.Instance != null)
            SceneBuilder.Instance.IsAviMode = false;
    }

    /// <summary>
    /// Redirects Camera3d into an offscreen render texture for each capture. Dispose restores the
    /// previous active render texture and camera target and frees both textures; the using block in
    /// ExportTask runs that cleanup even when the loop breaks.
    /// </summary>
    sealed class FrameCapturer : IDisposable
    {
        RenderTexture backupActiveRenderTexture;
        RenderTexture backupCameraTargetTexture;
        RenderTexture activeRenderTexture;
        Texture2D activeTexture;

        int width;
        int height;
        Rect rect;

        public FrameCapturer(int width, int height)
        {
            this.width = width;
            this.height = height;
            rect = new Rect(0, 0, width, height);

            backupActiveRenderTexture = RenderTexture.active;
            backupCameraTargetTexture = UnityHelpersShared.Camera3d.targetTexture;

            activeRenderTexture = TextureHelper.GetRenderTexture ("VideoTrackExporter activeRender", true, width, height);
            activeTexture = TextureHelper.CreateEmpty ("VideoTrackExporter active", width, height, TextureFormat.RGB24, false);
        }

        public byte[] Capture()
        {
            if (UnityHelpersShared.Camera3d == null) {
                return null;
            }

            RenderTexture.active = activeRenderTexture;
            UnityHelpersShared.Camera3d.targetTexture = activeRenderTexture;
            UnityHelpersShared.Camera3d.Render();

            // Copies the freshly rendered active render texture into the CPU-side texture.
            activeTexture.ReadPixels(rect, 0, 0, false);
            activeTexture.Apply();

            var encodedColors = EncodeColor(activeTexture.GetPixels(), width, height);

            return encodedColors;
        }

        public void Dispose()
        {
            if (UnityHelpersShared.Camera3d != null) {
                UnityHelpersShared.Camera3d.targetTexture = backupCameraTargetTexture;
            }

            RenderTexture.active = backupActiveRenderTexture;

            TextureHelper.ReleaseRenderTexture (activeRenderTexture);
            TextureHelper.DestroyTextureImmediate (activeTexture);
        }
    }

    /// <summary>
    /// Packs each pixel as 3 bytes in B, G, R order. Unity's GetPixels starts at the bottom row, so
    /// walking y downward writes the top row first. Channels are scaled by 255 and truncated, so
    /// 0.5 becomes 127.
    /// </summary>
    private static byte[] EncodeColor(Color[] colors, int width, int height)
    {
        var encoded = new byte[width * height * 3];

        var i = 0;

        for(var y = height - 1; y >= 0; y--)
        {
            for(var x = 0; x < width; x++)
            {
                var color = colors[y * width + x];
                encoded[i] = (byte)(255 * color.b);
                encoded[i + 1] = (byte)(255 * color.g);
                encoded[i + 2] = (byte)(255 * color.r);
                i += 3;
            }
        }

        return encoded;
    }
    #endregion Export

    #region AudioSource
    /// <summary>
    /// Stops any playback on this object's AudioSource and rewinds it to the start before a track
    /// is exported.
    /// </summary>
    void TurnOffSound(TrackingModel model)
    {
        if(GetComponent<AudioSource>() != null)
        {
            if(GetComponent<AudioSource>().isPlaying)
                GetComponent<AudioSource>().Stop();

            GetComponent<AudioSource>().time = 0;
        }
    }
    #endregion AudioSource
    #region Video resolution
    void ChangeResolution (settings.ApplicationOptionsBase.VideoResolutionEnum value)
    {
        Debug.LogFormat("VideoTrackExporter - change resolution: {0}", value);

        // Any value not listed gives 640x360, and each listed value maps to a size close to 16:9;
        // for example, P720 gives 1280x720.
        switch (value) {
            default:
                aviWidth = 640;
                aviHeight = 360;
                break;
            case settings.ApplicationOptionsBase.VideoResolutionEnum.P480:
                aviWidth = 854;
                aviHeight = 480;
                break;
            case settings.ApplicationOptionsBase.VideoResolutionEnum.P540:
                aviWidth = 960;
                aviHeight = 540;
                break;
            case settings.ApplicationOptionsBase.VideoResolutionEnum.P720:
                aviWidth = 1280;
                aviHeight = 720;
                break;
            case settings.ApplicationOptionsBase.VideoResolutionEnum.P1080:
                aviWidth = 1920;
                aviHeight = 1080;
                break;
        }
    }
    #endregion Video resolution
}
