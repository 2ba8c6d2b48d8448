/*
 * Remembers, per project, the last day the load/unload window was opened, kept in PlayerPrefs. A
 * cache is filled lazily from the saved string on first use. Each SetIsOpened writes the whole
 * cache back at once. Projects are keyed by bucket name, or by file path URI when there is no
 * bucket.
 */
using System;
using System.Collections.Generic;
using System.Text;
using aux;
using UnityEngine;

public static class LoadUnloadWindowOpenStateHolder
{
    /// <summary>
    /// Stays null until the first public call, which makes Init load it from PlayerPrefs.
    /// </summary>
    static Dictionary<string, DateTime> cache;
    static string saveKey = "loadUnloadWindow_openState";     // Changing this will cause the old save to be lost

    public static void SetIsOpened(ralveto.Project project)
    {
        SetIsOpened(GetProjectKey(project.GetProjectReference()));
    }
    
    public static void SetIsOpened(string project)
    {
        Init();
        // DateTime.Today has no time part, so opening a project twice in one day stores the same
        // value.
        cache[project] = DateTime.Today;
        SaveData();
    }

    public static bool IsProjectOpenToday(ralveto.Project project)
    {
        return IsProjectOpenToday(GetProjectKey(project.GetProjectReference()));
    }
    
    public static bool IsProjectOpenToday(string project)
    {
        Init();
        if (!cache.TryGetValue(project, out var val))
        {
            return false;
        }

        // A missing key or a date from an earlier day both give false.
        return val == DateTime.Today;
    }

    public static string GetProjectKey(ralveto.ProjectReference projectReference)
    {
        // A null or empty bucket name makes the key the file path converted to a URI.
        return string.IsNullOrEmpty(projectReference.BucketName) ? projectReference.FilePath.ToUri() : projectReference.BucketName;
    }

    static void Init()
    {
        if (cache == null)
        {
            LoadData();
        }
    }

    static void LoadData()
    {
        var loadedData = PlayerPrefs.GetString(saveKey, string.Empty);
        cache = StringToCache(loadedData);
    }

    static Dictionary<string, DateTime> StringToCache(string str)
    {
        // Keys and dates alternate in the saved string, and halving the piece count drops an
        // unpaired trailing piece. An empty saved string splits into one piece, giving 1 / 2 = 0
        // pairs and an empty cache.
        var split = str.Split( ProjectManager.SaveDelimeters);
        var cachesLen = split.Length / 2;
        var cache_ = new Dictionary<string, DateTime>(cachesLen);
        for (int i = 0; i < cachesLen; i++)
        {
            var key = split[2 * i];
            // A date that fails to parse becomes DateTime's default, which never equals today, so
            // that project reads as not opened.
            DateTime.TryParse(split[2 * i + 1], System.Globalization.CultureInfo.InvariantCulture, default, out var result);
            cache_[key] = result;
        }

        return cache_;
    }

    static void SaveData()
    {
        try
        {
            var resultToSave = CacheToString(cache);
            PlayerPrefs.SetString(saveKey, resultToSave);
            PlayerPrefs.Save();
        }
        catch (Exception e)
        {
            // A failed save is only logged, and the in-memory cache keeps the new entry for this
            // session.
            Debug.LogException(e);
        }
    }

    static string CacheToString(Dictionary<string, DateTime> cache)
    {
        var sb = new StringBuilder();
        foreach (var item in cache)
        {
            var projectEID = item.Key;
            var data = item.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            sb.Append(projectEID);
            sb.Append(ProjectManager.SaveDelimeters);
            sb.Append(data);
            sb.Append(ProjectManager.SaveDelimeters);
        }

        return sb.ToString();
    }
}
