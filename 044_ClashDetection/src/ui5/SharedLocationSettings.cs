/*
 * Dialog for choosing the shared location folder, shown and hidden by enabling its Canvas. Each
 * new path, whether read from PlayerPrefs in Awake or picked in the folder browser, goes through a
 * coroutine that asks the platform layer to validate it as a UNC path, and only an accepted result
 * is stored and shown in the label and OK button. OK writes the path back to PlayerPrefs, hides
 * the dialog and raises OnSharedLocationPathAccepted. Cancel and Close only hide it, and Escape
 * and Return are bound to Close and OK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using input2;
using static UIHelperShared;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Canvas))]
    public sealed class SharedLocationSettings : MonoBehaviour
    {
        private Canvas holder;
        
        [SerializeField] private Button closeButton;
        [SerializeField] private Text pathToSharedLocationFolder;
        [SerializeField] private Button browseButton;
        [SerializeField] private Button okButton;
        [SerializeField] private Button cancelButton;

        [SerializeField] private Text message;

        public string Message
        {
            get => message.text;
            set => message.text = value;
        }

        public bool IsVisible
        {
            get => UIHelper.IsVisible(holder);
            set
            {
                // Unchanged values return early, so OnVisibleWasChanged fires only on an actual
                // toggle, with the value read back from the canvas.
                if(IsVisible == value) return;

                holder.enabled = value;
                OnVisibleWasChanged?.Invoke(IsVisible);
            }
        }

        public event Action<bool> OnVisibleWasChanged;

        private string _sharedLocationPath;
        
        private const string KEY_SHARED_LOCATION_PATH = "NewProjectSharedLocationPathKey";

        /// <summary>
        /// The public setter never stores the value itself; it only starts validation, and the
        /// stored path changes later when the platform callback accepts it.
        /// </summary>
        public string SharedLocationPath
        {
            get => SharedLocationPathInternal;
            private set
            {
                if (SharedLocationPathInternal == value)
                {
                    return;
                }
                
                // A coroutine still waiting on an earlier validation is stopped before the new one
                // starts.
                if (routine != null)
                {
                    StopCoroutine(routine);
                }
                var enumerator = UpdatePathToSharedLocationFolder(value);
                routine = StartCoroutine(enumerator);
            }
        }

        private string SharedLocationPathInternal
        {
            get => _sharedLocationPath;
            set
            {
                if (_sharedLocationPath == value)
                {
                    return;
                }

                _sharedLocationPath = value;
                OnSharedLocationPathWasChanged?.Invoke();
            }
        }

        private void Awake()
        {
            holder = GetComponent<Canvas>();
            
            cancelButton.onClick.AddListener(HandleCancelClick);
            closeButton.onClick.AddListener(HandleCancelClick);
            okButton.onClick.AddListener(HandleOkClick);
            browseButton.onClick.AddListener(HandleBrowseClick);

            // Subscribed before the stored path is loaded, so the label and OK button show it once
            // validation completes.
            OnSharedLocationPathWasChanged += Refresh;

            SharedLocationPath = ReadSharedLocationPath();
            
            InitializeHotkeys();
        }

        private void HandleCancelClick()
        {
            IsVisible = false;
        }

        private Coroutine routine;

        private IEnumerator UpdatePathToSharedLocationFolder(string value)
        {
            Message = string.Empty;
            yield return new WaitForEndOfFrame();

            var isDone = false;
            Action<string> callback = unc =>
            {
                // When local drives are not allowed, a non-empty result that does not begin with
                // two backslashes is rejected, and the error names the path as entered rather than
                // the callback's value. An empty or null result is stored as it is.
                if (!ralveto.Utils.GlobalConfig.IsEnableLocalDriveAsSharedLocation()
                    && !string.IsNullOrEmpty(unc) && !unc.StartsWith("\\\\"))
                {
                    aux.Trace.Error(string.Format(aux.UserText.DirectoryIsNotANetworkPath, value));
                }
                else
                {
                    SharedLocationPathInternal = unc;
                }
                
                isDone = true;
            };
            
            aux.SingletonShared<IPlatformSpecific>.Instance.ValidateUNC(value, callback);

            // Polls each frame until the callback has run, which also covers a callback made
            // synchronously inside ValidateUNC.
            while (!isDone)
            {
                yield return new WaitForEndOfFrame();
            }
            // Cleared so the next request does not try to stop a finished coroutine.
            routine = null;
        }

        public Action OnSharedLocationPathWasChanged;
        public Action OnSharedLocationPathAccepted;

        private void HandleOkClick()
        {
            WriteSharedLocationPath(SharedLocationPath);
            
            IsVisible = false;

            OnSharedLocationPathAccepted?.Invoke();
        }

        public void Refresh()
        {
            pathToSharedLocationFolder.text = SharedLocationPath;
            // OK stays disabled until a validated, non-empty path is stored.
            okButton.interactable = !string.IsNullOrEmpty(SharedLocationPath);
        }

        private void HandleBrowseClick()
        {
            Action<bool, string> resultHandler = (approved, path) =>
            {
                try
                {
                    if (!approved)
                    {                      
                        return;
                    }

                    SharedLocationPath = path;
                }
                catch (Exception ex)
                {
                    // Exceptions from the path assignment are reported through Trace instead of
                    // escaping the dialog callback.
                    aux.Trace.Error($"{ex}");
                }
                
            };

            
            // A stored path that no longer exists on disk opens the browser without a starting
            // folder.
            var initialPath = Directory.Exists(SharedLocationPath) ? SharedLocationPath : string.Empty;
            NativeDialogs.ShowSelectFolderDialog(initialPath, resultHandler);
        }

        #region Hotkeys
        
        public List<input2.TriggerData> Hotkeys { get; private set; }
        
        private void InitializeHotkeys()
        {
            var hotkeys = new List<TriggerData>();
            hotkeys.Add(closeButton.Generate(new HotKeyConfig(KeyCode.Escape)));
            hotkeys.Add(okButton.Generate(new HotKeyConfig(KeyCode.Return)));
            Hotkeys = hotkeys;
        }
        #endregion

        #region Model

        private static string ReadSharedLocationPath()
        {
            // PlayerPrefs returns an empty string when the key has never been written.
            return PlayerPrefs.GetString(KEY_SHARED_LOCATION_PATH);
        }

        public static void WriteSharedLocationPath(string path)
        {
            PlayerPrefs.SetString(KEY_SHARED_LOCATION_PATH, path);
            PlayerPrefs.Save();
        }
        #endregion //Model
    }
}
