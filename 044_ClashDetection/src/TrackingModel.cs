/*
 * Stores a camera path as a time-ordered list of Frame samples plus an optional sound file, and
 * converts it to and from a JSON document holding the frame list and the sound file name. Frames
 * arrive either live through AddFrame, which samples the 3D camera, or from a project track. Track
 * content is read synchronously or fetched asynchronously, parsed by the private SetFrames
 * overloads, and followed by copying the track's sound into the cache directory. Playback looks
 * frames up by time through GetFrameNumber, GetFrame and CalculateFrame. A second class implements
 * the same interface with no data, returning zero, -1, null or empty results.
 */
using amazon.lib;
using aux;
using LitJson;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using static ralveto.Project;
using vim.AppOp;

//Tracking wrapper class
public class TrackingModelImplementation : TrackingModel, IDisposable
{
    /// <summary>
    /// Becomes true only after a track's content has been parsed and its sound handled; both
    /// constructors leave it false.
    /// </summary>
    public bool isLoaded { get; private set; } = false;
    private ralveto.Project.Track projectPresentTrack;
    public ralveto.Project.Track ProjectPresentTrack => projectPresentTrack;

    public string Name { get; set; }
    public string SoundFileName
    {
        get { return _soundFileName; }
        // The name is normalized with ModifyExtension before comparing, so setting "voice" when
        // the name is already "voice.aac" changes nothing and logs nothing; any exception is only
        // logged.
        set
        {
            try
            {
                value = ModifyExtension(value);
                if (_soundFileName == value)
                {
                    return;
                }
                string prevValue = _soundFileName;
                _soundFileName = value;
                Debug.LogFormat("soundFileName was changed: '{0}' => '{1}'\nmodel: {2}", prevValue, _soundFileName, Name);
            }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public string SoundFilePath
    {
        get
        {
            // Without a sound name there is no cached file, so an empty path is returned instead.
            if (!String.IsNullOrEmpty(SoundFileName))
            {
                return Path.Combine(AppEntryPointBase.Instance.CachePath, SoundFileName);
            }
            return String.Empty;
        }
    }

    //current state of time during drawing
    public double Timer
    {
        // Reports the last frame's timer, which is the recorded length when frames are in time
        // order; 0 when there are no frames.
        get
        {
            double time = 0;
            if (frames.Count > 0)
            {
                time = frames[frames.Count - 1].timer;
            }

            return time;
        }
    }

    private const string soundFileExtension = ".mp2";
    private const string soundFileExtension2 = ".aac";
    private string _soundFileName;
    //playback frames on the path
    private List<Frame> frames = new List<Frame>();
    /// <summary>
    /// Holds the JPEG of the first recorded frame after MakePreview has run; each call replaces it.
    /// </summary>
    private MemoryStream preview;
    public MemoryStream Preview => preview;

    /// <summary>
    /// Captured asynchronously when the first frame is added; MakePreview consumes it and destroys
    /// it.
    /// </summary>
    private Texture2D firstFramePreview;
    public Texture2D PreviewAsTexture => firstFramePreview;

    /// <summary>
    /// Closes any previous preview stream and waits for the end of the frame, then encodes the
    /// first-frame texture. firstFramePreview must already have been set by AddFrame's screenshot
    /// callback. It is destroyed after encoding, and its JPEG bytes become Preview.
    /// </summary>
    public IEnumerator MakePreview(Action<bool> success)
    {
        preview?.Close();
        yield return new WaitForEndOfFrame();
        byte[] bytes = firstFramePreview.EncodeToJPG();
        UnityHelpersShared.Destroy(firstFramePreview);
        preview = new MemoryStream(bytes);

        success?.Invoke(true);
    }

    //frames count
    public int FramesCount
    {
        get
        {
            if (frames == null)
            {
                return 0;
            }
            return frames.Count;
        }
    }

    /// <summary>
    /// Takes the model's name from the last element of the track's path list, which must be
    /// non-empty; no frames are loaded here.
    /// </summary>
    public TrackingModelImplementation(ralveto.Project.Track projectPresentTrack)
    {
        this.projectPresentTrack = projectPresentTrack;
        List<string> trackName = projectPresentTrack.path;
        int lastIndex = trackName.Count - 1;
        Name = trackName[lastIndex];
        isLoaded = false;
    }
    public TrackingModelImplementation()
    {
        // Names a new recording after the current local time, formatted as day.month.year and
        // hour.minute.second.
        string date = string.Format("{0:dd.MM.yyyy} {0:HH.mm.ss}", DateTime.Now);
        Name = string.Format("Video {0}", date);
        isLoaded = false;
    }

    /// <summary>
    /// Returns null rather than an empty string when nothing was recorded. Otherwise it copies
    /// every frame into a FrameJson and serializes the list with the sound name, in the TrakingFile
    /// shape that SetFrames(string) reads back.
    /// </summary>
    public string GetFramesAsJSON(string SoundForPlay)
    {
        string str = string.Empty;
        if (frames.Count == 0)
        {
            return null;
        }

        List<FrameJson> framesArrayJson = new List<FrameJson>();
        foreach (Frame f in frames)
        {
            FrameJson frameJson = new FrameJson()
            {
                timer = f.timer,
                camX = f.CamPos.x,
                camY = f.CamPos.y,
                camZ = f.CamPos.z,
                upX = f.Up.x,
                upY = f.Up.y,
                upZ = f.Up.z,
                forwardX = f.Forward.x,
                forwardY = f.Forward.y,
                forwardZ = f.Forward.z,
                fov = f.FOV
            };
            framesArrayJson.Add(frameJson);
        }
        // Only the file name of the sound path is stored; ModifyExtension appends .aac when
        // neither known extension is present.
        string jsonPath = Path.GetFileName(SoundForPlay);
        TrakingFile trakingFile = new TrakingFile();
        trakingFile.cameraStream = framesArrayJson;
        trakingFile.soundFile = ModifyExtension(jsonPath);
        string result = JsonMapper.ToJson(trakingFile);

        return result;
    }

    ///
    /// Use this method only in a synchronous context (in main thread)
    ///
    public void SetFrames(ralveto.Project.Track presentTrack)
    {
        try
        {
            projectPresentTrack = presentTrack;
            List<string> trackName = projectPresentTrack.path;
            int lastIndex = trackName.Count - 1;
            Name = trackName[lastIndex];
            // Reads the track's content on the calling thread, then a main-thread callback marks
            // the model loaded, writes the sound to the cache and reconnects the presenter's
            // sound.
            using (Stream stream = presentTrack.Body.GetStream(ContentSubtype.Track))
            {
                // A missing content stream returns early, leaving isLoaded false and the previous
                // frames in place.
                if (stream == null)
                {
                    return;
                }
                // Reads the stream into one buffer sized by its Length, then decodes it as UTF-8
                // JSON.
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                string source = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                if (source != null)
                {
                    SetFrames(source);
                }

                // SerializeSound needs SoundFileName, which the parse above sets from the JSON, so
                // this must run after it.
                UnityDispatcher.BeginInvoke(() => 
                { 
                    isLoaded = true;
                    SerializeSound(presentTrack);
                    Singleton<TrackingPresenter>.Instance.ConnectSound();
                });
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Fetches the track content and then the sound through Exec.Project. A user cancel at either
    /// step returns without calling onFinish. A failed track fetch calls onFinish without setting
    /// isLoaded.
    /// </summary>
    public async void SetFramesAsync(ralveto.Project.Track presentTrack, Action onFinish)
    {
        try
        {
            (ResultInfo result, string tmpPath) = await Exec.Project("SetFramesAsync",
                           (Context ctx) => RevisionControl.RequestContentAsync(ctx, null, presentTrack.Body, ContentSubtype.Track),
                           (ex) => (RevisionControl.ProcessAsyncExceptionInfo(ex), default(string)));

            if (result.IsUserCancel)
            {
                return;
            }

            if (!result.IsOk) // Ошибка получения данных
            {
                onFinish?.Invoke();
                return;
            }
            try
            {
                // Reads the downloaded track content from the path returned with the result.
                byte[] bytes = File.ReadAllBytes(tmpPath);
                string source = System.Text.Encoding.UTF8.GetString(bytes);
                if (source != null)
                {
                    SetFrames(source);
                }
            }
            catch (Exception e)
            {
                // After logging, execution continues to the sound request below, so onFinish is
                // called again at the end.
                Debug.LogException(e);
                onFinish?.Invoke();
            }

            (result, tmpPath) = await Exec.Project("SetFramesAsync",
                           (Context ctx) => RevisionControl.RequestContentAsync(ctx, null, presentTrack.Body, ContentSubtype.Sound),
                           (ex) => (RevisionControl.ProcessAsyncExceptionInfo(ex), default(string)));
            if (result.IsUserCancel)
            {
                return;
            }
            Debug.LogWarning($"sound was loaded, state {result}\n{tmpPath}");
            // SerializeSound reads the sound from presentTrack.Body, not from tmpPath, and it is
            // skipped when no sound name was parsed; a failed sound fetch still marks the model
            // loaded.
            if (result.IsOk)
            {
                SerializeSound(presentTrack);
                Singleton<TrackingPresenter>.Instance.ConnectSound();
            }

            isLoaded = true;
            onFinish?.Invoke();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            onFinish?.Invoke();
        }
    }

    /// <summary>
    /// Copies the track's sound content into the cache file at SoundFilePath, replacing any
    /// existing file; it does nothing when no sound name was parsed, and errors are only logged.
    /// </summary>
    private void SerializeSound(ralveto.Project.Track presentTrack)
    {
        if (String.IsNullOrEmpty(SoundFileName))
        {
            return;
        }
        try
        {
            using (Stream strm = presentTrack.Body.GetStream(ContentSubtype.Sound))
            {
                // deserialize
                using (var fileStream = File.Create(SoundFilePath))
                {
                    strm.CopyTo(fileStream);
                }
                Debug.LogFormat("sound was deserialized to: {0}\ntrack: {1}", SoundFilePath, TypeHelperShared.FullPath(presentTrack));
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Функция интерполяции между кадрами.
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public Frame CalculateFrame(double time)
    {
        // Scans consecutive pairs of frames for the interval that contains time and interpolates
        // position, up and forward linearly, while FOV is the plain average of the two frames. A
        // time exactly on a frame returns that frame, except for the last one. Times before the
        // first frame, or at or after the last, give null.
        Frame target = null;
        for (int i = 0; i < frames.Count - 1; i++)
        {
            Frame currFrame = frames[i];
            Frame nextFrame = frames[i + 1];

            if (time == currFrame.timer) return currFrame;
            if ((time > currFrame.timer) && (time < nextFrame.timer))
            {
                // Fraction of the way through the interval: frames at 1.0 and 2.0 with time 1.25
                // give t = 0.25. Pairs with equal timers never pass the strict test above, so the
                // divisor is never zero.
                float t = (float)((time - currFrame.timer) / (nextFrame.timer - currFrame.timer));

                Vector3 pos = VectorsInterpolation(currFrame.CamPos, nextFrame.CamPos, t);
                // Up and forward are blended component-wise without renormalizing, so vectors
                // inside an interval can be shorter than unit length.
                Vector3 up = VectorsInterpolation(currFrame.Up, nextFrame.Up, t);
                Vector3 forward = VectorsInterpolation(currFrame.Forward, nextFrame.Forward, t);

                return new Frame(time, pos, up, forward, (currFrame.FOV + nextFrame.FOV) * 0.5f);
            }
        }

        return target;
    }

    /// <summary>
    /// Unclamped linear blend: factor 0 gives v1, 1 gives v2, and values outside 0..1 extrapolate.
    /// </summary>
    public Vector3 VectorsInterpolation(Vector3 v1, Vector3 v2, float factor)
    {
        return new Vector3(v1.x + (v2.x - v1.x) * factor, v1.y + (v2.y - v1.y) * factor, v1.z + (v2.z - v1.z) * factor);
    }

    /// <summary>
    /// Функция для получения номера текущего кадра.
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public int GetFrameNumber(double time)
    {
        // Returns the index of the last frame whose timer is at or below time, assuming frames are
        // in time order; -1 only when there are no frames.
        if (frames == null || frames.Count == 0)
        {
            return -1;
        }
        for (int i = 0; i < frames.Count; i++)
        {
            // With timers 0, 0.5, 1.0: time 0.7 stops at index 2 and returns 1, time -1 stops at
            // index 0 and is clamped to 0, and time 5 falls through to return 2.
            if (frames[i].timer > time)
            {
                return Math.Max(i - 1, 0); //Когда координаты курсора не меняются, то возможна ситуация со значением -1, чреватая ошибкой.
            }
        }

        return frames.Count - 1;
    }

    /// <summary>
    /// Достаёт кадр по номеру. В случае выхода за границы возвращает null.
    /// </summary>
    /// <param name="frameNumber"></param>
    /// <returns></returns>
    public Frame GetFrame(int frameNumber)
    {
        Frame frame = null;

        if (frameNumber >= 0 && frameNumber < frames.Count)
        {
            frame = frames[frameNumber];
        }

        return frame;
    }

    /// <summary>
    /// Функция для получения кадра для определённого момента времени.
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public Frame GetFrame(double time)
    {
        // GetFrame(int)'s bounds check turns the -1 returned for an empty list into a null frame.
        int frameNumber = GetFrameNumber(time);
        return GetFrame(frameNumber);
    }

    /// <summary>
    /// Фукнция для получения списка кадров.
    /// </summary>
    /// <returns></returns>
    public List<Frame> GetFrames()
    {
        // Returns the live list, so callers that modify it change the model's frames directly.
        return frames;
    }

    //add new frame during the drawing
    private void SetFrames(List<FrameJson> frameJsons, string soundFile)
    {
        // A null list, as when the JSON has no cameraStream, leaves the existing frames and sound
        // name untouched; otherwise all frames are replaced, with their doubles narrowed to float.
        if (frameJsons == null)
        {
            return;
        }
        frames.Clear();
        foreach (FrameJson fj in frameJsons)
        {
            Frame f = new Frame(fj.timer,
                                new Vector3((float)fj.camX, (float)fj.camY, (float)fj.camZ),
                                new Vector3((float)fj.upX, (float)fj.upY, (float)fj.upZ),
                                new Vector3((float)fj.forwardX, (float)fj.forwardY, (float)fj.forwardZ),
                                (float)fj.fov);
            frames.Add(f);
        }
        // A null or empty name passes through unchanged; any other name is cut to its file name
        // before the SoundFileName setter adds .aac if needed.
        SoundFileName = String.IsNullOrEmpty(soundFile) ? soundFile : Path.GetFileName(soundFile);
    }

    // add a new frame to frames array
    public void AddFrame(double dt)
    {
        // Without a 3D camera nothing is recorded.
        if (UnityHelpersShared.Camera3d == null)
        {
            return;
        }

        double time = 0;
        // The first frame starts an asynchronous screenshot whose texture later feeds MakePreview.
        if (frames.Count == 0)
        {
            ScreenshotMaker.Instance.ReadPixelsAsync(false, (texture) => { firstFramePreview = texture; });
        }
        // The first frame is stamped 0 whatever dt is, and later frames store dt itself as their
        // timer. Timer, GetFrameNumber and CalculateFrame therefore read it as an absolute time
        // and expect it to increase.
        if (frames.Count > 0)
        {
            time = dt;
        }
        //Save camera position, direction and FOV to frame
        Vector3 campos = UnityHelpersShared.Camera3d.transform.position;
        Vector3 up = UnityHelpersShared.Camera3d.transform.up;
        Vector3 forward = UnityHelpersShared.Camera3d.transform.forward;
        Frame frame = new Frame(time, campos, up, forward, UnityHelpersShared.Camera3d.fieldOfView);
        frames.Add(frame);
    }

    public void Dispose()
    {
        try
        {
            // Only the cached sound file is removed; with no sound name the path is empty,
            // File.Exists returns false, and nothing is deleted.
            if (File.Exists(SoundFilePath))
            {
                File.Delete(SoundFilePath);
            }
        }
        catch (Exception e)
        {
            DebugConsole.LogError("{0}", e);
        }
    }

    //create Json from saved in memory frames
    // structure of Json-data is class 'TrakingFile'

    #region JSON
    class TrakingFile
    {
        /// <summary>
        /// These field names are the JSON keys that GetFramesAsJSON writes and that parsing
        /// expects.
        /// </summary>
        public List<FrameJson> cameraStream;
        public string soundFile;
    }
    private void SetFrames(string trakingFileSource)
    {
        // An empty document is ignored; malformed JSON is logged below and leaves the current
        // frames unchanged.
        if (trakingFileSource == string.Empty || trakingFileSource.Length == 0)
        {
            return;
        }

        try
        {
            TrakingFile trakingFile = JsonMapper.ToObject<TrakingFile>(trakingFileSource);
            SetFrames(trakingFile.cameraStream, trakingFile.soundFile);
        }
        catch (Exception e)
        {
            DebugConsole.Log("Exception in Tracking: JsonToFrame: {0}", e);
        }
    }
    #endregion

    /// <summary>
    /// A non-empty name without .mp2 or .aac gets .aac appended, so "take1" becomes "take1.aac"
    /// while "a.mp2" stays as it is. A name that is only an extension becomes empty, and null or
    /// empty is returned unchanged.
    /// </summary>
    private string ModifyExtension(string value)
    {
        if (!String.IsNullOrEmpty(value) && !value.EndsWith(soundFileExtension) && !value.EndsWith(soundFileExtension2))
        {
            value += soundFileExtension2;
        }
        else if (value == soundFileExtension || value == soundFileExtension2)
        {
            value = String.Empty;
        }
        return value;
    }
}


/// <summary>
/// Implements TrackingModel with no frames: counts and Timer are 0, GetFrameNumber is -1, frame
/// lookups and GetFrames give null, and the loading methods do nothing, so isLoaded stays false.
/// </summary>
public class EmptyTrackingModelImplementation : TrackingModel, IDisposable
{
    public ralveto.Project.Track ProjectPresentTrack => null;
    public MemoryStream Preview => null;
    public Texture2D PreviewAsTexture => null;
    public bool isLoaded { get; private set; } = false;

    #region TrackingModel

    public string Name { get; set; }
    public string SoundFileName { get; set; }
    public string SoundFilePath { get; set; }
    /// <summary>
    /// Yields once and never invokes success.
    /// </summary>
    public IEnumerator MakePreview(Action<bool> success)
    {
        yield return null;
    }

    /// <summary>
    /// Функция для получения времени проигрывания файла.
    /// </summary>
    public double Timer => 0;

    /// <summary>
    /// Фукнция для получения числа кадров.
    /// </summary>
    public int FramesCount => 0;
    /// <summary>
    /// Returns an empty string, whereas the full model returns null when it has no frames.
    /// </summary>
    public string GetFramesAsJSON(string SoundForPlay)
    {
        return string.Empty;
    }

    /// <summary>
    /// Use this method only in a synchronous context (in main thread)
    /// </summary>
    public void SetFrames(ralveto.Project.Track presentTrack)
    {
    }

    public void SetFramesAsync(ralveto.Project.Track presentTrack, Action onFinish)
    {
    }

    /// <summary>
    /// Функция для получения номера текущего кадра.
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public int GetFrameNumber(double time)
    {
        return -1;
    }

    /// <summary>
    /// Достаёт кадр по номеру. В случае выхода за границы возвращает null.
    /// </summary>
    public Frame GetFrame(int frameNumber)
    {
        return null;
    }

    /// <summary>
    /// Функция для получения кадра для определённого момента времени.
    /// </summary>
    public Frame GetFrame(double time)
    {
        return null;
    }

    /// <summary>
    /// Фукнция для получения списка кадров.
    /// </summary>
    public List<Frame> GetFrames()
    {
        return null;
    }

    /// <summary>
    /// Функция интерполяции между кадрами.
    /// </summary>
    public Frame CalculateFrame(double time)
    {
        return null;
    }

    // add a new frame to frames array
    public void AddFrame(double framerate)
    {
    }
    public void Dispose()
    {
    }

    #endregion TrackingModel
}
