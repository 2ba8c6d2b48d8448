// Stand-in for UnityEngine's runtime services (Application, Screen, Display, Input, PlayerPrefs, SystemInfo,
// Resources, Cursor, JsonUtility) and the script attributes: values are held in memory; the command
// line comes from the host process; PlayerPrefs are kept in a dictionary.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class PropertyAttribute : Attribute { public int order { get; set; } }
    public sealed class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = true)] public sealed class SpaceAttribute : PropertyAttribute { public readonly float height; public SpaceAttribute() { height = 8; } public SpaceAttribute(float height) { this.height = height; } }
    public sealed class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    public sealed class MinAttribute : PropertyAttribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    public sealed class TextAreaAttribute : PropertyAttribute { public readonly int minLines, maxLines; public TextAreaAttribute() { minLines = 3; maxLines = 3; } public TextAreaAttribute(int minLines, int maxLines) { this.minLines = minLines; this.maxLines = maxLines; } }
    public sealed class MultilineAttribute : PropertyAttribute { public MultilineAttribute() { } public MultilineAttribute(int lines) { } }
    public sealed class ColorUsageAttribute : PropertyAttribute { public ColorUsageAttribute(bool showAlpha) { } public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } public ContextMenu(string itemName, bool isValidateFunction) { } public ContextMenu(string itemName, bool isValidateFunction, int priority) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class ContextMenuItemAttribute : PropertyAttribute { public ContextMenuItemAttribute(string name, string function) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { public RuntimeInitializeOnLoadMethodAttribute() { } public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Class)] public sealed class SelectionBaseAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ImageEffectOpaque : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class HelpURLAttribute : Attribute { public HelpURLAttribute(string url) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class DelayedAttribute : PropertyAttribute { }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, Lumin = 33, Stadia = 34, CloudRendering = 35 }
    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum ThreadPriority { Low, BelowNormal, Normal, High = 4 }
    public enum DeviceType { Unknown, Handheld, Console, Desktop }
    public enum ApplicationInstallMode { Unknown, Store, DeveloperBuild, Adhoc, Enterprise, Editor }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool isFocused { get; set; } = true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; }
        public static RuntimePlatform platform { get; set; } = Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Viewer";
        public static string companyName { get; set; } = "";
        public static string identifier { get; set; } = "";
        public static string unityVersion => "2022.3.0f1";
        public static string buildGUID => "";
        public static string systemCopyBuffer { get; set; } = "";
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static ApplicationInstallMode installMode => ApplicationInstallMode.Unknown;
        static string Dir(string sub) { var d = Path.Combine(Environment.GetEnvironmentVariable("VIEWER_DATA") ?? Path.Combine(Path.GetTempPath(), "viewer"), sub); Directory.CreateDirectory(d); return d; }
        public static string dataPath { get; set; } = Dir("Data");
        public static string persistentDataPath { get; set; } = Dir("persistent");
        public static string temporaryCachePath { get; set; } = Dir("cache");
        public static string streamingAssetsPath { get; set; } = Dir("StreamingAssets");
        public static string consoleLogPath => Path.Combine(Dir("logs"), "Player.log");
        public static string absoluteURL { get; set; } = "";
        static string[] commandLine = Environment.GetCommandLineArgs();
        /// <summary>The host sets the player's command line (Environment.GetCommandLineArgs reads the host's own).</summary>
        public static void SetCommandLineArgs(string[] args) { commandLine = args; }
        internal static string[] CommandLine => commandLine;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        internal static void RaiseLog(string c, string s, LogType t) { lock (stackTraceLogTypes) if (stackTraceLogTypes.TryGetValue(t, out var st) && st == StackTraceLogType.None) s = ""; logMessageReceived?.Invoke(c, s, t); logMessageReceivedThreaded?.Invoke(c, s, t); }
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action lowMemory;
        public static event Action<string> deepLinkActivated;
        public static event Action onBeforeRender;
        public static bool IsQuitting { get; private set; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            IsQuitting = true; quitting?.Invoke();
        }
        public static void OpenURL(string url) { Debug.Log("OpenURL " + url); }
        public static bool CanStreamedLevelBeLoaded(string levelName) => false;
        public static bool HasUserAuthorization(UserAuthorization mode) => true;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) => new AsyncOperation();
        static readonly Dictionary<LogType, StackTraceLogType> stackTraceLogTypes = new Dictionary<LogType, StackTraceLogType>();
        /// <summary>Kept per log type: a type set to None reaches the log callbacks without its stack trace.</summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { lock (stackTraceLogTypes) stackTraceLogTypes[logType] = stackTraceType; }
    }
    public enum StackTraceLogType { None, ScriptOnly, Full }
    public enum UserAuthorization { WebCam = 1, Microphone }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation, Landscape = 3 }
    public struct Resolution { public int width { get; set; } public int height { get; set; } public int refreshRate { get; set; } }
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static Rect[] cutouts => new Rect[0];
        public static int sleepTimeout { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }
    /// <summary>The monitors the host reports (it may set displays); by default one, rendering at the screen's size.</summary>
    public class Display
    {
        public static Display[] displays { get; set; } = { new Display() };
        public static Display main => displays[0];
        public int systemWidth { get; set; } = Screen.width;
        public int systemHeight { get; set; } = Screen.height;
        public int renderingWidth => this == main ? Screen.width : systemWidth;
        public int renderingHeight => this == main ? Screen.height : systemHeight;
    }
    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> store = new Dictionary<string, object>();
        public static void SetInt(string key, int value) { lock (store) store[key] = value; }
        public static void SetFloat(string key, float value) { lock (store) store[key] = value; }
        public static void SetString(string key, string value) { lock (store) store[key] = value; }
        public static int GetInt(string key, int defaultValue) { lock (store) return store.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static float GetFloat(string key, float defaultValue) { lock (store) return store.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static string GetString(string key, string defaultValue) { lock (store) return store.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static bool HasKey(string key) { lock (store) return store.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (store) store.Remove(key); }
        public static void DeleteAll() { lock (store) store.Clear(); }
        public static void Save() { }
    }

    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }
    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static OperatingSystemFamily operatingSystemFamily => Environment.OSVersion.Platform == PlatformID.Win32NT ? OperatingSystemFamily.Windows : OperatingSystemFamily.Linux;
        public static int systemMemorySize => 16384;
        public static int graphicsMemorySize => 2048;
        public static string graphicsDeviceName => "Null";
        public static string graphicsDeviceVendor => "Null";
        public static string graphicsDeviceVersion => "Null";
        public static int graphicsDeviceID => 0;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static int graphicsShaderLevel => 50;
        public static int maxTextureSize => 16384;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "CPU";
        public static int processorFrequency => 0;
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => false;
        public static bool supportsGyroscope => false;
        public static bool supportsAccelerometer => false;
        public static bool supportsVibration => false;
        public static bool supportsLocationService => false;
        public static int supportedRenderTargetCount => 8;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public const string unsupportedIdentifier = "n/a";
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>The host registers assets that would come from the build's Resources folders.</summary>
        public static void Register(string path, Object asset) { assets[path] = asset; }
        public static Object Load(string path) => assets.TryGetValue(path, out var o) ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static Object Load(string path, Type systemTypeInstance) => Load(path);
        public static T[] LoadAll<T>(string path) where T : Object { var l = new List<T>(); foreach (var kv in assets) if (kv.Key.StartsWith(path) && kv.Value is T t) l.Add(t); return l.ToArray(); }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest { asset = Load<T>(path) };
        public static ResourceRequest LoadAsync(string path) => new ResourceRequest { asset = Load(path) };
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }
    public class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => System.Text.Json.JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), new System.Text.Json.JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint });
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        public static object FromJson(string json, Type type) => System.Text.Json.JsonSerializer.Deserialize(json, type, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            var src = FromJson(json, objectToOverwrite.GetType());
            foreach (var f in objectToOverwrite.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) f.SetValue(objectToOverwrite, f.GetValue(src));
        }
    }
}
