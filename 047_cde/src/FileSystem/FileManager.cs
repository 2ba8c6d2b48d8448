/*
 * Remembers, per PlayerPrefs key, the directory of the last file path used, and falls back to the
 * documents path when nothing is stored or no directory can be taken from the path.
 */
using aux;
using amazon.lib;
using System.IO;
using UnityEngine;

namespace FileSystem
{
    public static class FileManager
    {
        public static string GetLastPathForKey(string key)
        {
            return PlayerPrefs.GetString(key, UnityHelpersShared.DocumentsPath);
        }

        public static void SetLastPathForKey(string key, string fullPath)
        {
            var lastPath = UnityHelpersShared.DocumentsPath;
            try
            {
                lastPath = Path.GetDirectoryName(fullPath);
            }
            catch
            {
                lastPath = UnityHelpersShared.DocumentsPath;
            }
            finally
            {
                // The key is written even when GetDirectoryName throws; in that case it stores the
                // documents path.
                PlayerPrefs.SetString(key, lastPath);
            }
        }

        public class Result
        {
            public bool   Ok       ;
            public string FullPath  = string.Empty;
        }
    }
}
