using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection
{
    /// <summary>
    /// The progress screen shown over the viewer while a queued clash operation runs: it opens with
    /// a caption, takes the progress and message reported to it, and closes on HideLoadingScreen.
    /// </summary>
    public class LoadingScreen : MonoBehaviour
    {
        public static LoadingScreen Singleton => aux.Singleton<LoadingScreen>.Instance;

        private bool shown;

        public float Progress { get; set; }

        public string Message
        {
            set => ui.screens.ProgressScreen.Information = value;
        }

        public void ShowLoadingScreen(string caption)
        {
            shown = true;
            Progress = 0;
            ui.screens.ProgressScreen.OperationName = caption;
            ui.screens.ProgressScreen.Information = null;
            ui.screens.ProgressScreen.Run(Steps(), null, null, false);
        }

        public void HideLoadingScreen()
        {
            shown = false;
        }

        private IEnumerable<float> Steps()
        {
            while (shown)
                yield return Progress;
        }
    }

    /// <summary>
    /// Where the save dialog puts a file: the folder chosen and the name typed, without extension.
    /// </summary>
    public struct SaveFileDialogResult
    {
        public bool ok;
        public string filePath;
        public string fileName;

        public string FullPath(string name) => System.IO.Path.Combine(filePath, name);
    }
}
