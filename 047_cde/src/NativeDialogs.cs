using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AOT;
using settings;
using UnityEngine;
using vim;

public static class NativeDialogs
{
    static IDisposable inputBlocker;

    private static bool _isNativeDialogVisible;
    public static bool IsNativeDialogVisible
    {
        get => _isNativeDialogVisible;
        private set
        {
            if (_isNativeDialogVisible == value)
                return;
            
            _isNativeDialogVisible = value;

            if (_isNativeDialogVisible)
            {
                if (inputBlocker == null)
                    inputBlocker = UIHelperShared.RequestInputBlocker();
            }
            else
            {
                inputBlocker?.Dispose();
                inputBlocker = null;
            }
        }
    }
    
    public struct ExtensionFilter
    {
        public string extNoDot;
        public string desc;

        public ExtensionFilter(string extNoDot, string desc)
        {
            this.extNoDot = extNoDot;
            this.desc = desc;
        }
    }

    #region PC

#if UNITY_EDITOR_WIN || UNITY_STANDALONE_WIN || UNITY_SA // UNITY_SA: the desktop standalone build this project makes

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "SetLogCallback")]
    private static extern void SetLogCallback(LogDelegate callback);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "_openSelectFolderDialog")]
    private static extern void _openSelectFolderDialog(FolderSelectedDelegate folderSelectedDelegate,
        IntPtr parentWindow, string defaultFolder);
    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "PC_ShowSaveFileDialog")]
    private static extern void PC_ShowSaveFileDialog(FileSelectedDelegate callback, string title,
        string defaultFileName, string filter, uint defaultFilterIndex, IntPtr parentWindow);
    
    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "PC_ShowExportIssuesDialog")]
    private static extern void PC_ShowExportIssuesDialog(ExportIssuesDelegate callback, string title,
        string defaultFileName, string filter, uint defaultFilterIndex, uint versionIndex, IntPtr parentWindow, string[] localizations);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "PC_ShowSaveIfcDialog")]
    private static extern void PC_ShowSaveIfcDialog(IfcFileSelectedDelegate callback, string title,
        string defaultFileName, uint defaultFilterIndex, bool defaultIsFederated, IntPtr parentWindow, string[] localizations);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "_openSelectFileDialog")]
    private static extern void _openSelectFileDialog(FilesSelectedDelegate fileSelectedDelegate,
        string filePath, string[] filterNames, string[] filterValues, int filterCount, bool allowMultiSelect,
        IntPtr parentWindow);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "_openSaveFileDialog")]
    private static extern void _openSaveFileDialog(ItemSaveSelectedDelegate fileSelectedDelegate,
        string tempName, string filter, string defaultExtension, IntPtr parentWindow);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "_openSaveVideoDialog")]
    private static extern void _openSaveVideoDialog(VideoSelectedDelegate fileSelectedDelegate,
        string tempName, string filter, int selectedQualityID, IntPtr parentWindow, string selectedExtension, 
        string[] quality, int qualityCount, string[] localizations);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "_openSelectMacAppFolderDialog")]
    private static extern void _openSelectMacAppFolderDialog(ExportToExeDelegate folderSelectedDelegate,
        IntPtr parentWindow, string defaultFolder, bool exportIssues);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "_openExportToExeDialog")]
    private static extern void _openExportToExeDialog(ExportToExeDelegate fileSelectedDelegate,
        string tempName, string filter, bool exportIssuesPicked, IntPtr parentWindow, string selectedExtension, string[] localizations);

    [DllImport("PCNativeDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
        EntryPoint = "_openSystemColorPicker")]
    private static extern void _openSystemColorPicker(ColorSelectedDelegate callback, IntPtr parentWindow);

    private const string pluginName = "PCNativeDialogs";
    private const string keyExportIssues = "keyExportIssues";
    public delegate void PickCallbackDelegate(bool approved, string path);

    private static void OpenSelectFileDialogPC(Action<bool, string[]> callback, Dictionary<string, string> filter,
        bool allowMultiSelect, string filePath)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;

        var paths = new string[filter.Count];
        var filters = new string[filter.Count];
        var i = 0;
        foreach (var key in filter.Keys)
        {
            paths[i] = key;
            filters[i] = filter[key];
            i++;
        }

        _openSelectFileDialog(OnFileSelected, filePath, paths, filters, i, allowMultiSelect,
            aux.PlatformHelperShared.MainWindowHandler);
    }

    /// <summary>
    /// Opens Windows native color picker
    /// </summary>
    /// <param name="callback">Callback return result and selected color in format r + (g << 8) + (b << 16) + (a << 24)</param>
    public static void OpenColorPicker(Action<bool, int> callback)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;
        onFinishColorSelectingCallback = callback;
        _openSystemColorPicker(OnColorSelected, aux.PlatformHelperShared.MainWindowHandler);
    }

#endif

    #endregion

    private static Action<bool, string[]> onFinishFileSelectingCallback = (a, b) => { };
    private static Action<bool, string> onFinishFileSavingCallback = (a, b) => { };
    private static Action<bool, string> onFinishVideoCallback = (a, b) => { };
    private static Action<bool, string, bool> onFinishExportToExeCallback = (a, b, c) => { };
    private static Action<bool, string> onFinishFolderSelectingCallback = (a, b) => { };

    private static Action<bool, int> onFinishColorSelectingCallback;

    /// <summary>
    /// Opens the native file selection dialog
    /// </summary>
    public static void OpenSelectFileDialog(Action<bool, string[]> callback, Dictionary<string, string> filter,
        bool allowMultiSelect, string filePath = null)
    {
        if (IsNativeDialogVisible)
            return;
        
        onFinishFileSelectingCallback = callback;
        if (filter == null || filter.Count == 0)
        {
            filter = new Dictionary<string, string> { { "*.*", "*.*" } };
        }

        OpenSelectFileDialogPC(callback, filter, allowMultiSelect, filePath);
    }

    public static void ShowSelectFolderDialog(string defaultFolder, Action<bool, string> callback)
    {
        if (IsNativeDialogVisible)
            return;
        
        IsNativeDialogVisible = true;
        onFinishFolderSelectingCallback = callback;

        SetLogCallback(LogHandler);
        _openSelectFolderDialog(OnFolderSelected, aux.PlatformHelperShared.MainWindowHandler, defaultFolder);
    }

    public static Task<(bool ok, string folder)> ShowSelectFolderDialogAsync(string defaultFolder)
    {
        var tcs = new TaskCompletionSource<(bool ok, string folder)>();
        ShowSelectFolderDialog(defaultFolder, (ok, folder) => tcs.SetResult((ok, folder))); 
        return tcs.Task;
    }

    public static async Task<(bool ok, string filePath)> ShowSaveFileDialogAsync(string tempName, string filter, string defaultExt)
    {
        var tcs = new TaskCompletionSource<(bool ok, string filePath)>();
        try
        {
            ShowSaveFileDialog((chosen, path) => tcs.SetResult((chosen, path)), tempName, filter, defaultExt);
        }
        catch (Exception e)
        {
            tcs.SetException(e);
        }
        return await tcs.Task;
    }

    public static async Task<(bool ok, string filePath, BcfVersionIndex index)> ShowExportIssuesDialogAsync(string tempName, string filter, string defaultExt)
    {
        var tcs = new TaskCompletionSource<(bool ok, string filePath, BcfVersionIndex index)>();
        try
        {
            ShowExportIssuesDialog((chosen, path, index, versionIndex) => tcs.SetResult((chosen, path, (BcfVersionIndex)versionIndex)), tempName, filter, defaultExt);
        }
        catch (Exception e)
        {
            tcs.SetException(e);
        }
        return await tcs.Task;
    }

    public static string MakeExtensionFilterString(ExtensionFilter item)
    {
        return MakeExtensionFilterString(new List<ExtensionFilter> { item });
    }

    public static string MakeExtensionFilterString(List<ExtensionFilter> list)
    {
        string filterString = string.Empty;
        foreach (ExtensionFilter item in list)
        {
            filterString += $"{item.desc}|*.{item.extNoDot}|";
        }

        filterString += "|";
        return filterString;
    } 

    public static void ShowSaveFileDialog(
        Action<bool, string> callback,
        string defaultFileName,
        string filter,
        string defaultExtension)
    {
        if (IsNativeDialogVisible)
            return;
        
        IsNativeDialogVisible = true;
        onFinishFileSavingCallback = callback;
        
        if (string.IsNullOrEmpty(defaultExtension))
        {
            defaultExtension = string.Empty;
        }

        // Пустую строку нельзя передать на ТТ, работает только как null
        if (string.IsNullOrEmpty(filter))
        {
            filter = null;
        }

        _openSaveFileDialog(OnSaveFileSelected, defaultFileName, filter, defaultExtension, aux.PlatformHelperShared.MainWindowHandler);
    }
    
    private static Action<bool, string, uint> _fileWasSelectedCallbackCache;
    
    public static void ShowSaveFileDialog(Action<bool, string, uint> callback, string defaultFileName, string filter, uint filterIndex = 0, string title = "Save as")
    {
        if (IsNativeDialogVisible)
            return;
        
        IsNativeDialogVisible = true;
        _fileWasSelectedCallbackCache = callback;
        
        PC_ShowSaveFileDialog(FileWasSelectedCallbackWrapper, title, defaultFileName, filter, filterIndex, aux.PlatformHelperShared.MainWindowHandler);
    }
    
    private static Action<bool, string, uint, uint> _exportIssuesCallbackCache;
    
    public static void ShowExportIssuesDialog(Action<bool, string, uint, uint> callback, string defaultFileName, string filter, string defaultExt, uint filterIndex = 0, uint versionIndex = 0, string title = "Save as")
    {
        if (IsNativeDialogVisible)
            return;
        
        IsNativeDialogVisible = true;
        _exportIssuesCallbackCache = callback;
        
        PC_ShowExportIssuesDialog(ExportIssuesCallbackWrapper, title, defaultFileName, filter, filterIndex, versionIndex, aux.PlatformHelperShared.MainWindowHandler, new string[] { aux.UserText.BcfSpecification, "BCF 3.0", "BCF 2.1" });
    }
    
    private static Action<bool, string, uint, bool> _ifcFolderWasSelectedCallbackCache;
    
    public static void ShowSaveIfcDialog(Action<bool, string, uint, bool> callback, string defaultFileName, uint filterIndex = 0, bool isFederated = false, string title = "Save as")
    {
        if (IsNativeDialogVisible)
            return;
        
        IsNativeDialogVisible = true;
        _ifcFolderWasSelectedCallbackCache = callback;
        
        PC_ShowSaveIfcDialog(FolderWasSelectedCallbackWrapper, title, defaultFileName, filterIndex, isFederated, aux.PlatformHelperShared.MainWindowHandler, new string[] { aux.UserText.IfcSpecification, "IFC 4", "IFC 2x3", aux.UserText.GetLocalizedString("IFC.Format.Federated") });
    }

    private static Action<bool, string, uint> _folderWasSelectedCallbackCache;

    [MonoPInvokeCallback(typeof(LogDelegate))]
    private static void LogHandler(string message)
    {
    }

    private const string availableQuality =
        "640x360 (360p);854x480 (480p);960x540 (540p);1280x720 (720p);1920x1080 (1080p)";

    public static void ShowSaveVideoDialog(
        Action<bool, string> callback,
        string tempName,
        string filter,
        string defaultExtension = null)
    {
        if (IsNativeDialogVisible)
            return;
        
        IsNativeDialogVisible = true;
        if (string.IsNullOrEmpty(defaultExtension))
        {
            defaultExtension = string.Empty;
        }

        if (resolutionIDByTitle == null)
        {
            resolutionIDByTitle = new Dictionary<string, int>
            {
                { "640x360 (360p)", 0 },
                { "854x480 (480p)", 1 },
                { "960x540 (540p)", 2 },
                { "1280x720 (720p)", 3 },
                { "1920x1080 (1080p)", 4 }
            };
        }

        onFinishVideoCallback = callback;
        var quality = SettingsServiceBase.Instance.CurrentSettings.VideoResolution;
        var qualityStr = aux.SingletonShared<IPlatformSpecific>.Instance.VideoResolutionEnum2String(quality);
        int selectedID = resolutionIDByTitle[qualityStr];

        string[] availableQualityArray = new string[] { "640x360 (360p)", "854x480 (480p)", "960x540 (540p)", "1280x720 (720p)", "1920x1080 (1080p)" };

        _openSaveVideoDialog(OnVideoSelected, tempName, filter, selectedID,
            aux.PlatformHelperShared.MainWindowHandler, defaultExtension, availableQualityArray, 5, new string[] { aux.UserText.Quality } );
    }

    public static void ShowExportToExeDialog(Action<bool, string, bool> callback,
        string tempName,
        string filter,
        string defaultExtension = null)
    {
        if (IsNativeDialogVisible)
            return;
        
        IsNativeDialogVisible = true;
        onFinishExportToExeCallback = callback;

        var isExportIssuesPicked = PlayerPrefs.GetInt(keyExportIssues, 0) == 1 ? true : false;

        if (defaultExtension == null)
            defaultExtension = "";

        _openExportToExeDialog(OnSaveToExeFileSelected, tempName, filter, isExportIssuesPicked,
            aux.PlatformHelperShared.MainWindowHandler, defaultExtension, new string [] { aux.UserText.ExportIssues, aux.UserText.No, aux.UserText.Yes });
    }

    public static void ShowSelectMacAppFolderDialog(string defaultFolder, Action<bool, string, bool> callback)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;
        var isExportIssuesPicked = PlayerPrefs.GetInt(keyExportIssues, 0) == 1 ? true : false;
        onFinishExportToExeCallback = callback;

        SetLogCallback(LogHandler);
        _openSelectMacAppFolderDialog(OnSaveToExeFileSelected, aux.PlatformHelperShared.MainWindowHandler, defaultFolder, isExportIssuesPicked);
    }

    [MonoPInvokeCallback(typeof(ExportToExeDelegate))]
    private static void OnSaveToExeFileSelected(bool state, string path, bool exportIssues)
    {
        if (path == null)
        {
            path = string.Empty;
        }

        if (state)
        {
            PlayerPrefs.SetInt(keyExportIssues, exportIssues ? 1 : 0);
        }

        Debug.Log($"EXE SaveFileSelected State {state} Path {path} ExportIssues {exportIssues}");
        onFinishExportToExeCallback.Invoke(state, path, exportIssues);
        IsNativeDialogVisible = false;
    }

    [MonoPInvokeCallback(typeof(ItemSaveSelectedDelegate))]
    private static void OnSaveFileSelected(bool state, string path)
    {
        if (path == null)
        {
            path = string.Empty;
        }

        Debug.Log($"SaveFileSelected State {state} Path {path}");

        onFinishFileSavingCallback.Invoke(state, path);
        IsNativeDialogVisible = false;
    }

    [MonoPInvokeCallback(typeof(FileSelectedDelegate))]
    private static void FileWasSelectedCallbackWrapper(bool approved, string path, uint filterIndex)
    {
        Debug.LogFormat("file was selected, approved: {0}, path: {1}, filterIndex: {2}", approved, path, filterIndex);
        
        IsNativeDialogVisible = false;
        
        if (string.IsNullOrEmpty(path))
            approved = false;
        
        if (approved && !SystemHelpersShared.IsFileWritable(path))
        {
            aux.Trace.Error(string.Format(aux.UserText.GetLocalizedString("Warning! File '{0}' is not writable"), path));
            approved = false;
        }
        
        _fileWasSelectedCallbackCache?.Invoke(approved, path, filterIndex);
    }

    [MonoPInvokeCallback(typeof(ExportIssuesDelegate))]
    private static void ExportIssuesCallbackWrapper(bool approved, string path, uint filterIndex, uint versionIndex)
    {
        IsNativeDialogVisible = false;
        
        if (string.IsNullOrEmpty(path))
            approved = false;
        
        if (approved && !SystemHelpersShared.IsFileWritable(path))
        {
            aux.Trace.Error(string.Format(aux.UserText.GetLocalizedString("Warning! File '{0}' is not writable"), path));
            approved = false;
        }
        
        _exportIssuesCallbackCache?.Invoke(approved, path, filterIndex, versionIndex);
    }

    [MonoPInvokeCallback(typeof(FileSelectedDelegate))]
    private static void FolderWasSelectedCallbackWrapper(bool approved, string path, uint filterIndex)
    {
        Debug.LogFormat("file was selected, approved: {0}, path: {1}, filterIndex: {2}", approved, path, filterIndex);
        
        IsNativeDialogVisible = false;
        
        if (string.IsNullOrEmpty(path))
            approved = false;
       
        _folderWasSelectedCallbackCache?.Invoke(approved, path, filterIndex);
    }
    
    [MonoPInvokeCallback(typeof(IfcFileSelectedDelegate))]
    private static void FolderWasSelectedCallbackWrapper(bool approved, string path, uint filterIndex, bool isFederated)
    {
        Debug.LogFormat("file was selected, approved: {0}, path: {1}, filterIndex: {2}, isFederated: {3}", approved, path, filterIndex, isFederated);
        
        IsNativeDialogVisible = false;
        
        if (string.IsNullOrEmpty(path))
            approved = false;
       
        _ifcFolderWasSelectedCallbackCache?.Invoke(approved, path, filterIndex, isFederated);
    }

    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnFileSelected(int fileCount, string[] path, bool state)
    {
        if (!state)
            path = null;
        
        var log = path != null ? String.Join("\n", path) : "";
        Debug.Log($"native filedialog result: {state}, path: {log}");
        onFinishFileSelectingCallback.Invoke(state, path);
        IsNativeDialogVisible = false;
    }

    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnFolderSelected(bool state, string path)
    {
        if (!state)
            path = null;

        Debug.Log($"native filedialog result: {state}, path: {path}");
        onFinishFolderSelectingCallback.Invoke(state, path);
        IsNativeDialogVisible = false;
    }
    
    private static Dictionary<string, int> resolutionIDByTitle;

    [MonoPInvokeCallback(typeof(VideoSelectedDelegate))]
    private static void OnVideoSelected(bool state, string path, string quality)
    {
        if (path == null)
        {
            path = string.Empty;
        }

        Debug.Log(
            $"Set Video resolution: {SettingsServiceBase.Instance.CurrentSettings.VideoResolution} returned quality: {quality}");

        var selectedResolution = aux.SingletonShared<IPlatformSpecific>.Instance.String2VideoResolutionEnum(quality);
        if (selectedResolution != ApplicationOptionsBase.VideoResolutionEnum.None)
        {
            SettingsServiceBase.Instance.CurrentSettings.VideoResolution = selectedResolution;     
        }
        
        onFinishVideoCallback.Invoke(state, path);
        
        IsNativeDialogVisible = false;
    }

    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnColorSelected(bool approved, int color)
    {
        Debug.Log($"native color picker approved: {approved}, color: 0x{color:X8}");
        onFinishColorSelectingCallback?.Invoke(approved, color);
        IsNativeDialogVisible = false;
    }

    private delegate void ItemSaveSelectedDelegate(bool state,
        [MarshalAs(UnmanagedType.LPWStr)] string Path);

    private delegate void FilesSelectedDelegate(int fileCount,
        [MarshalAs(UnmanagedType.LPArray,
            ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)]
        string[] filePaths, bool state);

    private delegate void FileSelectedDelegate(bool approved, [MarshalAs(UnmanagedType.LPWStr)] string fullPath, uint extensionIndex);
    private delegate void ExportIssuesDelegate(bool approved, [MarshalAs(UnmanagedType.LPWStr)] string fullPath, uint extensionIndex, uint versionIndex);
    private delegate void IfcFileSelectedDelegate(bool approved, [MarshalAs(UnmanagedType.LPWStr)] string fullPath, uint extensionIndex, bool isFederated);

    private delegate void FolderSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string folderPath);

    private delegate void VideoSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string folderPath,
        [MarshalAs(UnmanagedType.LPWStr)] string quality);

    private delegate void ExportToExeDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)] string folderPath,
        bool exportIssues);

    private delegate void LogDelegate([MarshalAs(UnmanagedType.LPWStr)] string message);

    private delegate void ColorSelectedDelegate(bool approved, int color);
}
