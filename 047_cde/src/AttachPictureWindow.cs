/*
 * Opens the native file picker with extension filters chosen by a FilterMode and hands the picked
 * paths to a caller's callback, saving a picked path under a fixed key as the last used location.
 * The list overload reports once with all paths, or with false and an empty list on cancel. The
 * single-path overload stores its callback in a field, reports once per picked file, and stays
 * silent on cancel. Both overloads store their filters in currentFilters before opening the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using FileSystem;

public class AttachPictureWindow
{
	public static AttachPictureWindow Instance => LSingleton<AttachPictureWindow>.Instance;

    public enum FilterMode
    {
        PICTURE,
        PDF_AND_DWF,
        ISSUE_COMMENT_ATTACH
    }

    /// <summary>
    /// A no-op default, so onFinishSelection can invoke it before any callback is set; each
    /// single-path BeginInvoke replaces it, so only the latest caller is notified.
    /// </summary>
    private Action<bool, string> onFinishAction = (a, b) => { };
    /// <summary>
    /// Keys are the labels shown in the picker; values are semicolon-separated patterns.
    /// </summary>
    private Dictionary<string, string> filterPdfsAndDWFs = new Dictionary<string, string>
    {
        { "All (*.pdf, *.dwfx)", "*.pdf;*.dwfx" },
        { "pdf", "*.pdf" },
        { "dwfx", "*.dwfx" },
    };

    const string attachmentPictureLastPathKey = nameof(attachmentPictureLastPathKey);

    Dictionary<string, string> GetFilters(FilterMode filtermode)
    {
        switch(filtermode)
        {
            case FilterMode.PICTURE:
                return GetFilters(SerializedDataHolder.AllSupportedImageExtensions);
            case FilterMode.PDF_AND_DWF:
                return filterPdfsAndDWFs;
            case FilterMode.ISSUE_COMMENT_ATTACH:
                return GetFilters(SerializedDataHolder.AllSupportedExtensions);
            default:
                UnityEngine.Debug.LogError("unknown filter mode: " + filtermode);
                return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Joins the extensions into one pattern under a single All entry, e.g. {".png", ".jpg"} gives
    /// "*.png;*.jpg"; an empty list gives an empty pattern.
    /// </summary>
    static Dictionary<string, string> GetFilters(IList<string> list)
    {
        var s = string.Empty;
        for (int i = 0; i < list.Count; i++)
        {
            s += "*" + list[i];
            if (i != list.Count - 1)
            {
                s += ";";
            }
        }

        return new Dictionary<string, string> { 
            { "All", s }
        };
    }

    Dictionary<string, string> currentFilters = new Dictionary<string, string>();

    public void BeginInvoke(Action<bool, List<string>> onFinish, FilterMode filtermode, bool allowMultiSelect = true)
    {
        currentFilters = GetFilters(filtermode);

        NativeDialogs.OpenSelectFileDialog((state, filePaths) =>
        {
            if(filePaths == null)
            {
                // A null result counts as no selection, so the else branch reports false with an
                // empty list.
                filePaths = new string[0];
            }
            List<string> list = filePaths.ToList();

            UnityEngine.Debug.LogWarning($"success: {state} paths: {ListUtil.FormString(list)}");

            if (state && list.Any())
            {
                // Only the first path is saved as the last used location; an exception thrown by
                // the callback is logged instead of escaping into the dialog's callback.
                FileManager.SetLastPathForKey(attachmentPictureLastPathKey, list.First());

                try
                {
                    onFinish.Invoke(true, list);
                }
                catch (Exception e)
                {
                    DebugConsole.LogError("{0}", e);
                }
            }
            else
            {
                onFinish(false, new List<string>());
            }
        }, currentFilters, allowMultiSelect);
    }

    public void BeginInvoke(Action<bool, string> onFinish, FilterMode filtermode = FilterMode.PICTURE)
    {
        currentFilters = GetFilters(filtermode);
        onFinishAction = onFinish;

		OpenStandaloneAttachPictureWindow();
    }

    void OpenStandaloneAttachPictureWindow()
    {
        // Multi-select is always on here, and the callback runs once per path; since each path is
        // saved in turn, the last one remains stored.
        NativeDialogs.OpenSelectFileDialog((state, filePaths) =>
        {
            if (!state) return;
            
            foreach (var item in filePaths)
            {
                var result = new FileSystem.FileManager.Result
                {
                    Ok = state,
                    FullPath = item
                };
                onFinishSelection(result);
            }
        }, currentFilters, true);
    }

    void onFinishSelection(FileSystem.FileManager.Result result)
    {
        if (result.Ok)
        {
            FileManager.SetLastPathForKey(attachmentPictureLastPathKey, result.FullPath);

            try
            {
                onFinishAction.Invoke(true, result.FullPath);
            }
            catch (Exception e)
            {
                DebugConsole.LogError("{0}", e);
            }
        }
        else
        {
            onFinishAction(false, null);
        }
    }
}
