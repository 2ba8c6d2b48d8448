/*
 * Bootstraps a Unity application. Awake sets up the session, cache folders, logging, network,
 * input, settings and submodules. Start hooks window-title updates and starts an async sequence
 * that records a launch statistic, awaits a gate check, sets Initialized and opens a deep-linked
 * or startup project. Subclasses supply platform services through abstract getters, which
 * SharedSingletonsInitialisation registers as shared singletons, and they also fill in hooks such
 * as ApplicationSpecificInitialisation. Unity console output and Log output are routed into each
 * other, with prefixes and a suffix marker to stop messages looping, and shutdown has sync and
 * async paths that swallow the exception of each step.
 */
using fts;

using Overlay;


using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using aux;

using Common;

using Evvirel;

using ui.common;

using UnityEngine;
using UnityEngine.UI;

using vim;

using vim.AppOp;

using static vim.MarkerAPI.Cache;

using ralveto;
using static ralveto.Utils;

using Log = amazon.lib.Log;
using SystemInfo = UnityEngine.SystemInfo;
using Screen = UnityEngine.Screen;
using FolderStorage = vim.MarkerAPI.Cache.FolderStorage;
using com.evvirel.shared.Runtime;

/// <summary>
/// MonoBehaviour base for the app entry point; its Awake, Start and OnDisable drive start-up and
/// teardown, and it reaches its own instance through Singleton&lt;AppEntryPointBase&gt;.
/// </summary>
public abstract class AppEntryPointBase : MonoBehaviour
{
    /// <summary>
    /// Starts false and is set true only in RunAsync, after CheckDorviLinAsync returns true; the
    /// handler added in Awake reacts to that change.
    /// </summary>
    public readonly IEventedProperty<bool> Initialized = new EventedProperty<bool>(false);
    /// <summary>
    /// One shared instance that RTLWrapConvert overwrites on every call, so each wrap conversion
    /// reuses it rather than allocating.
    /// </summary>
    private RTL.UnityFontInfo fontInfoCache = new RTL.UnityFontInfo();
    /// <summary>
    /// A fresh GUID is generated each time Initialize runs.
    /// </summary>
    public Guid SessionId { get; private set; }

    public static AppEntryPointBase Instance => Singleton<AppEntryPointBase>.Instance;
    /// <summary>
    /// Initialize resets this to false; only subclasses can set it, through the protected setter.
    /// </summary>
    public static bool IsDorviLinRunning { get; protected set; } = false;

    /// <summary>
    /// Null until InitializeCache fills it, so CachePath throws if read before that call.
    /// </summary>
    private IDictionary<RuntimePlatform, string> platformCaches;
    public string CachePath
    {
        get
        {
            // A platform that InitializeCache did not add leaves path null, and null is then
            // returned.
            platformCaches.TryGetValue(Application.platform, out string path);
            return path;
        }
    }

    private FtsManager _ftsManager;

    /// <summary>
    /// Mobile platforms use the temporary cache path. Desktop platforms use StreamingAssetsPath
    /// when the binary is consolidated, and otherwise the Windows working folder or
    /// persistentDataPath. Each desktop branch adds both the player and the editor key, and only
    /// for the running OS family, so Add never meets a duplicate key on a single call.
    /// </summary>
    private void InitializeCache()
    {
        Log.Write("Initialize cache paths...");
        platformCaches = new Dictionary<RuntimePlatform, string>
        {
            { RuntimePlatform.Android, Application.temporaryCachePath },
            { RuntimePlatform.IPhonePlayer, Application.temporaryCachePath },
        };

        // A second call would rebuild the dictionary from scratch, so the later Add calls cannot
        // collide with entries left over from an earlier run.
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            string cacheLocation = null;
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                cacheLocation = StreamingAssetsPath;
            }
            else
            {
                cacheLocation = GlobalConfig.WindowsWorkingFolder();
            }
            platformCaches.Add(RuntimePlatform.WindowsPlayer, cacheLocation);
            platformCaches.Add(RuntimePlatform.WindowsEditor, cacheLocation);
        }

        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            string location = null;
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                location = StreamingAssetsPath;
            }
            else
            {
                location = Application.persistentDataPath;
            }
            platformCaches.Add(RuntimePlatform.OSXPlayer, location);
            platformCaches.Add(RuntimePlatform.OSXEditor, location);
        }

        if (Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor)
        {
            string location = string.Empty;
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                location = StreamingAssetsPath;
            }
            else
            {
                location = Application.persistentDataPath;
            }
            platformCaches.Add(RuntimePlatform.LinuxPlayer, location);
            platformCaches.Add(RuntimePlatform.LinuxEditor, location);
        }
    }

    public static string StreamingAssetsPathStatic { get; private set; }

    protected abstract void ApplicationSpecificInitialisation();
    protected abstract void DeinitializePlatformSpecificModules();
    protected abstract void AnalizeSpecificStartupSettings();
    protected abstract SettingsServiceBase GetSettingService { get; }
    protected abstract IUserActivityMonitor GetUserActivityMonitor { get; }
    protected abstract IPlatformSpecific GetPlatformSpecific { get; }
    protected abstract IVRManager GetVRManager { get; }
    protected abstract IARManager GetARManager { get; }
    protected abstract IRuntimePropertiesShared GetRuntimeProperties { get; }
    protected abstract IMessageBoxPopup GetMessageBoxPopup { get; }
    protected abstract IMessageBoxAsync GetMessageBoxAsync { get; }
    protected abstract IMessageBoxWithRememberedChoiceAsync GetMessageBoxWithRememberedChoicePopup { get; }
    protected abstract IMessageBoxWithCountDown GetMessageBoxWithCountDown { get; }
    protected abstract ClashDetection.IClashTestsManager GetClashTestsManager { get; }
    protected abstract IClashOperation GetClashOperation { get; }
    protected abstract IWidget3DXYZ GetWidget3DXYZ { get; }
    protected abstract ITextContextMenuView GetTextContextMenuView { get; }
    protected abstract IIntegrationLoginUI GetIntegrationLoginWindow { get; }
    protected abstract integration.sharepoint.IEnterSharepointURLScreen GetEnterSharepointURLScreen { get; }
    protected abstract integration.sharepoint.IConnectSharepointLibrariesScreen GetConnectSharepointLibrariesScreen { get; }
    protected abstract WhitelistStateBase GetWhiteListMonitor { get; }
    protected abstract integration.asite.ISelectAsiteRegionScreen GetSelectAsiteRegionScreen { get; }
    protected abstract integration.asite.IConnectAsiteIntegrationScreen GetConnectAsiteIntegrationScreen { get; }
    /// <summary>
    /// The Initialized handler is attached before Initialize and RunAsync, so it is in place before
    /// Initialized can turn true. The project-change handler resets spovf_counter, so the first
    /// frustum error is logged again for each project.
    /// </summary>
    protected virtual void Awake()
    {
        // LastLoginSaver is initialised only when Initialized becomes true, which happens after
        // CheckDorviLinAsync succeeds.
        Initialized.OnChanged += value =>
        {
            if (value)
            {
                LastLoginSaver.Instance.Initialize();
            }
        };

        LoadedProject.OnProjectWasChanged += (oldProj, newProj) =>
        {
            // Resetting to 0 lets HandleLog log the first "Screen position out of view frustum"
            // error again.
            spovf_counter = 0; // no limitations on logs after application load/project switching
        };

        Initialize();
    }

    /// <summary>
    /// In built players, defaultTitle captures the native window title before the first update, so
    /// a project with an empty title falls back to it. The Windows editor only locates the window
    /// and never changes its title. RunAsync is not awaited; its faults go to HandleExceptions.
    /// </summary>
    protected virtual void Start()
    {
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer)
        {
            PlatformHelperShared.FindMainWindow();
            // Must come before UpdateWindowTitle, because the MainWindowTitle setter substitutes
            // defaultTitle for an empty value.
            defaultTitle = MainWindowTitle;
            UpdateWindowTitle();
            LoadedProject.OnProjectWasChanged += (from, to) => UpdateWindowTitle();
            LoadedProject.OnProjectPropertiesWereChanged += (project) => UpdateWindowTitle();
        }
        else if (Application.platform == RuntimePlatform.WindowsEditor)
        {
            PlatformHelperShared.FindMainWindow();
        }

        RunAsync().HandleExceptions();
    }

    /// <summary>
    /// Copies the font, size and style from the Unity FontData into the shared cache, then converts
    /// the text with the given width.
    /// </summary>
    private string RTLWrapConvert(string value, float width, FontData fontData)
    {
        fontInfoCache.Font = fontData.font;
        fontInfoCache.FontSize = fontData.fontSize;
        fontInfoCache.FontStyle = fontData.fontStyle;
        return UnityHelpersShared.RTLConvert(value, width, fontInfoCache);
    }

    /// <summary>
    /// Installs the RTL callbacks on Text when RTL is enabled and clears them otherwise. It is
    /// called once during Initialize and again on every change of the setting.
    /// </summary>
    private void ui5RTLCallbacksRefresh()
    {
        if (UnityHelpersShared.IsRTLEnabled)
        {
            Text.RTLConvertCallback = UnityHelpersShared.RTLConvert;
            Text.RTLWrapConvertCallback = RTLWrapConvert; // NOTE: With Unity it use Font and Size when calculates RTL Wrap
        }
        else
        {
            Text.RTLConvertCallback = null;
            Text.RTLWrapConvertCallback = null;
        }
    }


    /// <summary>
    /// Order matters here. The UI synchronization context is captured on the main thread.
    /// InitializeCache must run before CachePath is copied into the global paths. Logging starts
    /// after those paths are set. ApplicationSpecificInitialisation runs before
    /// ApplyStartupSettings, which reads SettingsServiceBase.Instance.
    /// </summary>
    protected virtual void Initialize()
    {
        SessionId = Guid.NewGuid();
        AsyncUtil.SynchronizationContextUI = SynchronizationContext.Current;
        HostApp.nativeTextureFormat = SceneBuilder.GetNativeTextureFormat();
        LZMA.unityProgressCompress = PlatformHelperShared.LZMAprogressCompress;
        LZMA.unityProgressUncompress = PlatformHelperShared.LZMAprogressUncompress;
        // Clustering in major Unity 2019 - SystemInfo.maxTextureSize return 2048, because it's requested api level and that's quite enough.
        if (SystemInfo.maxTextureSize <= 2048)
        {
            HostApp.textureMax2048 = true;
        }
        Utils.CropAndResizePngWorker = TextureOperations.CropAndResizePng;
        Utils.ConvertToPngWorker = TextureOperations.ConvertToPng;
        ProxySettingsManager.SetLoadSaveImplementation();
        // Caps rendering at 30 frames per second. AddStat later reports this value.
        Application.targetFrameRate = 30;
        IsDorviLinRunning = false;
        RevisionHolder.revisionN = config.StartupSettings.Revision;
        RevisionHolder.revisionHash = config.StartupSettings.RevisionHash;

        var runtime = PlatformHelperShared.Runtime;
        // The product id is always Viewer in this base class.
        HostApp.Id product = HostApp.Id.Viewer;
        HostApp.set(runtime, product);
        GlobalConfig.IsBinaryConsolidated = config.StartupSettings.IsBinaryConsolidated;
        InitializeCache();
        GlobalConfig.WorkingFolder = CachePath;
        amazon.lib.RevisionControl.cloudProjectsPath = CachePath;
        amazon.lib.Web.SetCachedDownloadFolder(CachePath);
        Utils.temporaryCachePath = CachePath;
        // Marker cache files go in a ".markers_cache" subfolder of CachePath.
        FolderStorage.folder_path = Path.Combine(CachePath, ".markers_cache");

        StreamingAssetsPathStatic = Application.streamingAssetsPath;

        InitLog();

        Log.Write(PlatformHelperShared.GetExtendedVersionInfo());
        Log.Write(string.Format(@"Runtime: {0}
                    Prooduct: {1}
                    WorkingFolder: {2}
                    SystemInfo.maxTextureSize = {3}
                    SystemInfo.graphicsDeviceType: {4}", runtime, product, CachePath, SystemInfo.maxTextureSize, SystemInfo.graphicsDeviceType));

        ApplicationSpecificInitialisation();
        ApplyStartupSettings();
        WebWrap.Configure();
        InitializeNetwork();
        InputHelper.Initialize();
        Singleton<KeysCounter>.CreateInstance();
        HotkeysController.Initialize();
        RenderTo1024x768.Activate();
        ProjectManager.Initialize();
        InitializeBigScreenshot();

        // These GL capabilities are enabled only when OpenGL is in use.
        if (PlatformHelperShared.IsOpenGLEnabled)
        {
            PlatformHelperShared.glEnable(0x8642); //GL_VERTEX_PROGRAM_POINT_SIZE
            PlatformHelperShared.glEnable(PlatformHelperShared.GL_POINT_SMOOTH);
        }

        // The method subscribes to the setting first and then calls the handler once, so the
        // current RTL value takes effect immediately.
        SettingsServiceBase.Instance.CurrentSettings.OnIsRTLEnabledWasChanged += ui5RTLCallbacksRefresh;
        ui5RTLCallbacksRefresh();
        InitializeSubmodules();
        services.AccountController.Initialize();
    }

    private void InitializeNetwork()
    {
        var jsonCommandProcessor = new NetworkClient(Singleton<NetworkControl>.Instance);
    }

    protected virtual void InitializeBigScreenshot()
    {
    }

    /// <summary>
    /// Opens the VectorDocumentProcessor that OnDisable later closes. It also keeps a reference to
    /// the FtsManager singleton.
    /// </summary>
    protected virtual void InitializeSubmodules()
    {
        Localization.LocalizationImpl.Initialize();

        Log.Write("_____ VectorDocumentProcessor is going to initializing...");
        VectorDocumentProcessor.Instance.Open();
        _ = LSingleton<Overlay.TilesTextureCache>.Instance; // it's important to call to Singleton - it creates cleaning coroutines after project changed!!!
        _ftsManager = FtsManager.Instance;

        InitializeTextContextMenu();
        RevisionControl.Initialize();
    }

    /// <summary>
    /// The InputField copy/paste menu events are hooked to the trigger only when enable is true.
    /// The trigger's active state is always set to match, and the returned flag reports that state.
    /// </summary>
    protected virtual bool InitializeTextContextMenu()
    {
        bool enable = false;
        if (enable)
        {
            InputField.CopyPasteMenuVisualizer += text => TextContextMenuTrigger.Instance.Trigger(new TextContextMenuInputContext(text));
            InputField.CopyPasteMenuCanceler += () => TextContextMenuTrigger.Instance.CancelCurrentContext();
        }

        TextContextMenuTrigger.Instance.SetActive(enable);
        return enable;
    }

    /// <summary>
    /// Collects display, graphics, language and navigation details into a string map and records an
    /// AppLaunch statistic. For example, StartupMode.Mode2d is reported as "2D" under
    /// "default_screen".
    /// </summary>
    protected void AddStat()
    {
        const string startup_screen = "default_screen";

        string getStartupModeCaption()
        {
            switch (SettingsServiceBase.Instance.CurrentSettings.StartupMode.Value)
            {
                case ProjectOpener.StartupMode.Default: return "IssueTracker";
                case ProjectOpener.StartupMode.Mode2d: return "2D";
                case ProjectOpener.StartupMode.Mode3d: return "3D";
                default: return "Unhandled";
            }
        }

        var details = new Dictionary<string, string>();
        details["navigation_mode"] = SettingsServiceBase.Instance.CurrentSettings.NavigationMode.SerializeViewType();
        details["graphic_mode"] = SettingsServiceBase.Instance.CurrentSettings.OverallQuality.SerializeViewType();
        details["language"] = SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.Value.SerializeViewType();
        details["resolution"] = Screen.currentResolution.ToString();
        details["screen"] = string.Format("{0} x {1}", Screen.width, Screen.height);
        // The invariant culture keeps the decimal separator as '.' whatever the system locale is.
        details["dpi"] = Screen.dpi.ToString(CultureInfo.InvariantCulture);
        details["fullscreen"] = Screen.fullScreen.ToString();
        details["fullScreenMode"] = Screen.fullScreenMode.ToString();
        details["aux.UnityHelpers.NativeScreen"] = string.Format("{0} x {1}", aux.UnityHelpersShared.NativeScreenWidth, aux.UnityHelpersShared.NativeScreenHeight);
        details["API"] = SystemInfo.graphicsDeviceVersion;
        details["Target frame rate"] = Application.targetFrameRate.ToString();
        details[startup_screen] = getStartupModeCaption();

        // The "proxy_server" key is added only when the proxy is on; otherwise the key is absent,
        // not "false".
        if (amazon.lib.Web.ProxySettings.IsOn)
        {
            details["proxy_server"] = "true";
        }
        Statistics.AddStat(StatActionType.AppLaunch, details);
    }

    /// <summary>
    /// The default null means no value. RunAsync treats null like false: the statistic is still
    /// sent, and null is passed on to CheckConnectStart.
    /// </summary>
    protected virtual bool? InitializeShareOnlineMirror()
    {
        return null;
    }

    /// <summary>
    /// The connection check is skipped for consolidated binaries, and the launch statistic is
    /// skipped only when isShareOnline is exactly true. If CheckDorviLinAsync returns false, the
    /// method returns early: Initialized stays false and no first state or project is opened.
    /// </summary>
    private async Task RunAsync()
    {
        var isShareOnline = InitializeShareOnlineMirror();
        if (!config.StartupSettings.IsBinaryConsolidated)
        {
            amazon.lib.Web.CheckConnectStart(isShareOnline);
        }
        // NOTE: don't send if command line has parameter bypass
        if (isShareOnline != true)
        {
            AddStat();
        }

        Log.Write("Run! StartupSettings:\n  " + config.StartupSettings.ToString2());

        if (!await CheckDorviLinAsync())
        {
            return;
        }

        Log.Write("AppEntryPoint is initialized...");
        Initialized.Value = true;
        OpenFirstState();
        OpenProjectIfSpecified();
    }

    /// <summary>
    /// A project from a deep link takes precedence; the startup parameters are checked only when no
    /// link opened a project.
    /// </summary>
    private void OpenProjectIfSpecified()
    {       
        // deeplink
        if (DeepLinksManager.TryOpenProjectIfLinkIsPassed())
        {
            return;
        }

        // if not then check startup parameters
        OpenStartupProject(); 
    }

    /// <summary>
    /// Only a full, non-temporary login reopens the most recent project, and nothing opens when no
    /// recent reference is stored.
    /// </summary>
    private void TryOpenRecentProject()
    {
        if (UserInfo.IsLogin && !UserInfo.IsLoginTemporaty) // only if user is login
        {
            var (title, recentReference, revision) = ProjectManager.Instance.GetRecentOpenedProject();
            if (recentReference != null)
            {
                Log.Write($"Open previous project {title ?? string.Empty} by reference: {recentReference}");
                OpenProjectAfterDelay(title, recentReference, revision);
            }
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a consolidated binary looks for a startup project
    /// even with no login. The method returns true only when a project was found and queued.
    /// </summary>
    private bool OpenStartupProject()
    {
        if (UserInfo.IsLogin && !UserInfo.IsLoginTemporaty  // only if user is login (not in temporary mode) or it's No Evvirel Service mode
            || config.StartupSettings.IsBinaryConsolidated)
        {
            if (ProjectOpener.GetStartupProjectToOpen(out string title, out ProjectReference projectReference))
            {
                Log.Write($"Open startup project {title ?? string.Empty} by reference: {projectReference}");
                OpenProjectAfterDelay(title, projectReference);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The two Task.Yield calls resume through the current synchronization context, so Open runs
    /// after the calling code and work already posted have finished. Because the method is async
    /// void, callers cannot await it.
    /// </summary>
    private async void OpenProjectAfterDelay(string title, ProjectReference projectReference, int revision = -1)
    {
        await Task.Yield();
        await Task.Yield();
        Singleton<ProjectOpener>.Instance.Open(title, projectReference, revision, false, false);
    }

    protected virtual void OpenFirstState()
    {
    }

    /// <summary>
    /// The default gate always passes. Overrides returning false stop RunAsync before
    /// initialization completes.
    /// </summary>
    protected virtual async Task<bool> CheckDorviLinAsync()
    {
        await Task.CompletedTask;
        return true;
    }

    /// <summary>
    /// Closes the project and the app resource guard asynchronously, then releases the module
    /// resources.
    /// </summary>
    public async Task DeinitializeModulesAsync()
    {
        await ReleaseProjectResourcesAsync();
        ReleaseModuleResources();
    }

    /// <summary>
    /// The synchronous teardown terminates and closes the project, releases the modules, and then
    /// blocks the calling thread for 100 ms.
    /// </summary>
    public void DeinitializeModules()
    {
        ReleaseProjectResources();
        ReleaseModuleResources();
        Thread.Sleep(100);
    }

    /// <summary>
    /// Each close has its own try block, so a failure in closing the project still lets the app
    /// resource guard close.
    /// </summary>
    static async Task ReleaseProjectResourcesAsync()
    {
        try
        {
            await LoadedProject.CloseAsync(true);
        }
        catch { }

        try
        {
            await ResourceGuard.App.Close();
        }
        catch { }
    }

    /// <summary>
    /// Terminates the project's guard before closing the project. The null-conditional skips that
    /// step when no project is loaded.
    /// </summary>
    static void ReleaseProjectResources()
    {
        try { LoadedProject.Instance?.Guard.Terminate(); } catch { }
        try { LoadedProject.Close(true); } catch { }
        try { ResourceGuard.App.Terminate(); } catch { }
    }

    /// <summary>
    /// Returns Ok at once unless the current user's ticket is marked Temporary; a null user or
    /// ticket counts as not temporary.
    /// </summary>
    public static Task<amazon.lib.ResultInfo> CheckTempUserSessionAndRelease()
    {
        if (UserInfo.CurrentUser?.Ticket?.Temporary != true)
        {
            return Task.FromResult(amazon.lib.ResultInfo.Ok);
        }
        return LastLoginSaver.InvalidateCurrentSession();
    }

    /// <summary>
    /// DeinitializePlatformSpecificModules is the only call here without a try block, so an
    /// exception from it propagates and RevisionControl.Terminate is not reached.
    /// </summary>
    void ReleaseModuleResources()
    {
        try { TextureCache.OnAppQuit(); } catch { }
        try { Singleton<NetworkControl>.Instance.Client?.OnApplicationQuit(); } catch { }
        DeinitializePlatformSpecificModules();
        try { amazon.lib.RevisionControl.Terminate(); } catch { }
    }

    /// <summary>
    /// Closes the processor that InitializeSubmodules opened.
    /// </summary>
    void OnDisable()
    {
        VectorDocumentProcessor.CloseInstance();
    }
    /// <summary>
    /// 0 means the next "Screen position out of view frustum" error is logged; HandleLog sets it to
    /// 1 after the first one.
    /// </summary>
    private int spovf_counter = 0;
    private const string lastLogCleanupDateKey = "lastLogCleanupDate";
    private const string logAmazonLibKey = "amazon.lib:";
    /// <summary>
    /// A non-breaking space appended to Unity-originated messages, so the Log listener in InitLog
    /// can recognise them and not echo them back.
    /// </summary>
    private const string logViewerToAmazonLibPrefix = "\u00A0";

    private void HandleLog(string logString, string stackTrace, LogType logType)
    {
        // Messages starting with "amazon.lib:" were written by WriteToUnityConsole from Log output. Dropping them
        // here stops the same text from going back into Log.
        if (logString.StartsWith(logAmazonLibKey))
        {
            return;
        }

        // Exceptions are logged with their stack trace, and the other filters below do not apply
        // to them.
        if (logType == LogType.Exception)
        {
            Log.Write("{0} : {1}. {2}", logType, logString, stackTrace);
            return;
        }

        if (logType == LogType.Log && logString.StartsWith("Skipped"))
        {
            // Ignore messages about skipped events - it's a buffer overflow issue,
            // where UI event may overwrite 'clicked' event. Since the app doesn't
            // really use onmouseover/onmouseout events, those events are skipped.
            return;
        }

        // For example, the first frustum error after start-up or a project change moves the
        // counter from 0 to 1 and is logged; later ones are dropped until the counter is reset.
        if (logType == LogType.Error && logString.StartsWith("Screen position out of view frustum"))
        {
            if (spovf_counter == 0)
                ++spovf_counter;
            else
                return;
        }

        // The trailing marker lets the writeLogEvent listener skip this message instead of sending
        // it back to the Unity console.
        Log.Write("{0} : {1}{2}", logType, logString, logViewerToAmazonLibPrefix);
    }

    /// <summary>
    /// Flushes at once so the unobserved exception reaches the log even if the process ends soon
    /// after.
    /// </summary>
    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Write($"TaskScheduler_UnobservedTaskException: {e.Exception}");
        Log.Flush();
    }

    /// <summary>
    /// A message containing "ERROR at", or "exception" in any letter case, becomes a Unity error.
    /// "Warning" is matched case-sensitively and becomes a warning; anything else is a plain log.
    /// The prefix is what makes HandleLog ignore these messages, and failures are swallowed.
    /// </summary>
    internal static void WriteToUnityConsole(string message)
    {
        try
        {
            if (message.Contains("ERROR at") || message.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                UnityEngine.Debug.LogError("amazon.lib: " + message);
            }
            else if (message.Contains("Warning"))
            {
                UnityEngine.Debug.LogWarning("amazon.lib: " + message);
            }
            else
            {
                UnityEngine.Debug.Log("amazon.lib: " + message);
            }
        }
        catch { }
    }

    /// <summary>
    /// Full stack traces are kept only for the macOS player, except for exceptions, which always
    /// get full traces. The main-thread id is captured here, during Initialize on the main thread,
    /// so listeners can send messages from other threads through MainThreadActions. The Windows
    /// editor matches both platform blocks and can get two listeners.
    /// </summary>
    private void InitLog()
    {
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        PlatformHelperShared.InitializePluginsRedirection(); // extern C variables (in plugin names starts with unique name first).

        var stackTraceType = StackTraceLogType.None;
        if (Application.platform == RuntimePlatform.OSXPlayer)
        {
            stackTraceType = StackTraceLogType.Full;
        }
        else
        {
            stackTraceType = StackTraceLogType.None;
        }

        // We don't want to see stack traces for warnings and errors.
        Application.SetStackTraceLogType(LogType.Log, stackTraceType);
        Application.SetStackTraceLogType(LogType.Warning, stackTraceType);
        Application.SetStackTraceLogType(LogType.Error, stackTraceType);
        Application.SetStackTraceLogType(LogType.Exception, StackTraceLogType.Full);

        if (Application.platform == RuntimePlatform.WindowsEditor ||
            Application.platform == RuntimePlatform.Android)
        {
            int mainThreadId = Thread.CurrentThread.ManagedThreadId;
            Log.writeLogEvent += (message) =>
            {
                // Messages carrying the marker came from HandleLog, so forwarding them would send
                // them back to Unity.
                if (message.EndsWith(logViewerToAmazonLibPrefix))
                {
                    return; // already handled
                }

                if (mainThreadId == Thread.CurrentThread.ManagedThreadId)
                {
                    WriteToUnityConsole(message);
                }
                else
                {
                    MainThreadActions.Add(() => WriteToUnityConsole(message));
                }
            };
        }

        if (Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WindowsEditor)
        {
            // In consolidated app, we also want to handle messages from amazon.lib.Log
            // and write it to console to be able to catch them in any way.
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                int mainThreadId = Thread.CurrentThread.ManagedThreadId;
                Log.writeLogEvent += (message) =>
                {
                    if (mainThreadId == Thread.CurrentThread.ManagedThreadId)
                    {
                        try { UnityEngine.Debug.Log("amazon.lib: " + message); }
                        catch { }
                    }
                    else
                    {
                        MainThreadActions.Add(() => { try { Log.Write("amazon.lib: " + message); } catch { } });
                    }
                };
            }
            else
            {
                LogHelper.InitializeLog("viewer", logFilePath: null);
                Application.logMessageReceived += HandleLog;
                LogAfterAppStarts.Flush();
                Log.ViewerToAmazonLibSuffix = logViewerToAmazonLibPrefix;
                // Passes a threshold of 10485760 bytes (10 MiB) and a getter and setter that keep
                // the last cleanup date in PlayerPrefs under lastLogCleanupDateKey.
                LogHelper.Cleanup(10485760/*10M*/, () => PlayerPrefs.GetString(lastLogCleanupDateKey, string.Empty),
                    (s) => PlayerPrefs.SetString(lastLogCleanupDateKey, s), true);
            }
        }
        else if (Application.platform == RuntimePlatform.Android) // log for Android
        {
            string logPath;
            // On Android the log folder comes from calling GetLogsFolder on the current Unity
            // activity through JNI.
            using (var actClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
            {
                var activity = actClass.GetStatic<AndroidJavaObject>("currentActivity");
                logPath = activity.Call<string>("GetLogsFolder");
            }
            LogHelper.InitializeLog("viewer", logFilePath: null, logsFolder: logPath);
            Application.logMessageReceived += HandleLog;
            LogAfterAppStarts.Flush();
            Log.Write("Log created in path: " + LogHelper.LogFilePath);
            LogHelper.Cleanup(10485760/*10M*/, () => PlayerPrefs.GetString(lastLogCleanupDateKey, string.Empty),
                (s) => PlayerPrefs.SetString(lastLogCleanupDateKey, s), true);
        }
        // the served sqlite-net reaches the native library through a provider (e_sqlite3), set before its first call
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        // Logging the native SQLite version also makes the first call through the provider set
        // just above.
        Log.Write("SQLite3 Version: {0}", SQLite.SQLite3.LibVersionNumber());
    }

    /// <summary>
    /// The language from the startup settings wins when it is set. When it is not set and the
    /// current setting is None, the system language is used; when it is not set and a language is
    /// already chosen, that choice stays.
    /// </summary>
    protected virtual void ApplyStartupSettings()
    {
        AnalizeSpecificStartupSettings();

        config.StartupSettings.ProjectToOpen = ReplacePathes(config.StartupSettings.ProjectToOpen);

        if (SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage == LanguageId.None ||
            config.StartupSettings.Language != LanguageId.None)
        {
            var lang = config.StartupSettings.Language;
            if (lang == LanguageId.None)
            {
                lang = SystemLanguage2SupportedLanguage();
            }
            SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.Value = lang;
        }
    }

    /// <summary>
    /// Casts Unity's SystemLanguage number directly to LanguageId. The result is kept only if it is
    /// a defined LanguageId value; otherwise, or on an exception, the default language is returned.
    /// </summary>
    public static Evvirel.LanguageId SystemLanguage2SupportedLanguage()
    {
        try
        {
            LogAfterAppStarts.Log("get system language: " + Application.systemLanguage.ToString());
            var evvirel_sl = (Evvirel.LanguageId)Application.systemLanguage; // NOTE we add localization for Evvirel.LanguageId not SystemLanguage
            return Enum.IsDefined(typeof(Evvirel.LanguageId), evvirel_sl) ? evvirel_sl : Evvirel.Languages.Default.LanguageId;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogException(e);
            return Evvirel.Languages.Default.LanguageId;
        }
    }

    public enum SpecialFolder
    {
        Desktop,
        Documents,
        Home
    }

    /// <summary>
    /// Null until SpecialFolders is first read, and cached from then on.
    /// </summary>
    private static string[] specialFolders = null;

    /// <summary>
    /// Built once, holding the desktop folder and then the documents path. If building it throws,
    /// an empty array is cached and the build is never retried.
    /// </summary>
    public static string[] SpecialFolders
    {
        get
        {
            if (specialFolders != null)
            {
                return specialFolders;
            }

            try
            {
                specialFolders = new string[]
                {
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                    UnityHelpersShared.DocumentsPath
                };
            }
            catch (Exception e)
            {
                DebugConsole.LogError("{0}", e);
                specialFolders = new string[0];
            }

            return specialFolders;
        }
    }

    // any changes in this values must be agregged with updating in AppEntryPoint from com.evvirel.client.Runtime project
    private static string DataPath
    {
        get
        {
            string result = null;
            // iOS and Android resolve to the documents path; every other platform uses
            // Application.dataPath.
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    result = UnityHelpersShared.DocumentsPath;
                    break;
                case RuntimePlatform.Android:
                    result = UnityHelpersShared.DocumentsPath;
                    break;
                default:
                    result = Application.dataPath;
                    break;
            }

            return result;
        }
    }

    public static string StreamingAssetsPath => Application.streamingAssetsPath;

    /// <summary>
    /// Replaces ${DataPath} and ${CachePath} with URI forms of those paths, and
    /// ${StreamingAssetsPath} with the raw path. Any remaining ${...} without whitespace is then
    /// removed. For example, "${CachePath}/a${Foo}" becomes the cache URI followed by "/a". Null or
    /// empty input is returned unchanged.
    /// </summary>
    public string ReplacePathes(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        value = System.Text.RegularExpressions.Regex.Replace(value, @"\${DataPath}", ProjectHelperShared.ToUri(DataPath));
        value = System.Text.RegularExpressions.Regex.Replace(value, @"\${CachePath}", ProjectHelperShared.ToUri(CachePath));
        value = System.Text.RegularExpressions.Regex.Replace(value, @"\${StreamingAssetsPath}", StreamingAssetsPath);
        value = System.Text.RegularExpressions.Regex.Replace(value, @"\${\S*}", string.Empty);
        return value;
    }


    /// <summary>
    /// Holds the window title captured in Start; the MainWindowTitle setter uses it when given an
    /// empty title.
    /// </summary>
    [NonSerialized]
    private string defaultTitle = string.Empty;

    /// <summary>
    /// With no loaded project the title is empty, so the setter restores defaultTitle.
    /// </summary>
    private void UpdateWindowTitle()
    {
        MainWindowTitle = LoadedProject.Instance != null ? LoadedProject.Instance.Title : string.Empty;
    }

    public string MainWindowTitle
    {
        get
        {
            return PlatformHelperShared.MainWindowTitle;
        }

        set
        {
            PlatformHelperShared.MainWindowTitle = string.IsNullOrEmpty(value) ? defaultTitle : value;
        }
    }


    /// <summary>
    /// Registers each subclass-provided getter result as its shared singleton. Subclasses must call
    /// this before code reads those singletons; it is not called from this class.
    /// </summary>
    protected void SharedSingletonsInitialisation()
    {
        SingletonShared<SettingsServiceBase>.SetInstance(GetSettingService);
        SingletonShared<IUserActivityMonitor>.SetInstance(GetUserActivityMonitor);
        SingletonShared<IPlatformSpecific>.SetInstance(GetPlatformSpecific);
        VRManagerShared.SetInstance(GetVRManager);
        ARManagerShared.SetInstance(GetARManager);
        SingletonShared<IRuntimePropertiesShared>.SetInstance(GetRuntimeProperties);
        SingletonShared<IMessageBoxPopup>.SetInstance(GetMessageBoxPopup);
        SingletonShared<IMessageBoxAsync>.SetInstance(GetMessageBoxAsync);
        SingletonShared<IMessageBoxWithRememberedChoiceAsync>.SetInstance(GetMessageBoxWithRememberedChoicePopup);
        SingletonShared<IMessageBoxWithCountDown>.SetInstance(GetMessageBoxWithCountDown);
        SingletonShared<ClashDetection.IClashTestsManager>.SetInstance(GetClashTestsManager);
        SingletonShared<IClashOperation>.SetInstance(GetClashOperation);
        SingletonShared<IWidget3DXYZ>.SetInstance(GetWidget3DXYZ);
        SingletonShared<ITextContextMenuView>.SetInstance(GetTextContextMenuView);
        SingletonShared<WhitelistStateBase>.SetInstance(GetWhiteListMonitor);
        SingletonShared<IIntegrationLoginUI>.SetInstance(GetIntegrationLoginWindow);
        SingletonShared<integration.sharepoint.IEnterSharepointURLScreen>.SetInstance(GetEnterSharepointURLScreen);
        SingletonShared<integration.sharepoint.IConnectSharepointLibrariesScreen>.SetInstance(GetConnectSharepointLibrariesScreen);
        SingletonShared<integration.asite.ISelectAsiteRegionScreen>.SetInstance(GetSelectAsiteRegionScreen);
        SingletonShared<integration.asite.IConnectAsiteIntegrationScreen>.SetInstance(GetConnectAsiteIntegrationScreen);
    }
}
