/*
 * Loads the cloud project list into a combo box, shows loading and error feedback, and writes the
 * chosen project into the current Options. SetOptions must come before a selection, since
 * selecting calls into those options; Clear cancels any pending load and drops them. A load fires
 * OnLoadStarted, then either OnLoadError, OnLoaded or, for a one-project list, OnProjectsSelected
 * directly.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using aux;
using loader;

namespace settings.transfer.import
{
    public class NewProjectProjectPicker : MonoBehaviour
    {
        // ---------------------------------

        [SerializeField] private ProjectSelectionComboBox sourceProjectComboBox;

        [Space]
        [SerializeField] private RawImageAnimation loadAnim;
        [SerializeField] private ZText errorText;
        
        // ---------------------------------

        public event Action OnLoadStarted;
        public event Action OnLoaded;
        public event Action OnLoadError;
        public event Action OnProjectsSelected;
        
        // ---------------------------------

        private ICancelable currentRequestHandler;

        private Options currentOptions;

        // ---------------------------------

        public void Start()
        {
            sourceProjectComboBox.SetDefaultButtonText(UserText.SettingsTransferSelectProject, true);
            
            sourceProjectComboBox.OnUserSelectedItem += HandleProjectSelected;
        }

        public void SetOptions(Options options)
        {
            currentOptions = options;
        }

        public void LoadProjectList()
        {
            // Any load still in flight is cancelled before its handle is replaced, so only one
            // request is tracked at a time.
            currentRequestHandler?.Cancel();
            currentRequestHandler = new CloudProjectsLoader(HandleProjectsLoaded);

            errorText.text = UserText.LoadingTheListOfProjectText;
            Repaint(true);

            OnLoadStarted?.Invoke();
        }
        
        private void HandleProjectsLoaded(List<ProjectWrapper> datas)
        {
            // The request has finished, so the handle is dropped and a later Clear will not try to
            // cancel it.
            currentRequestHandler = null;

            if (datas == null)
            {
                errorText.text = UserText.SettingsTransferFailedToLoadProjectList;
                Repaint(false);
                OnLoadError?.Invoke();
                return;
            }

            if (datas.Count == 0)
            {
                errorText.text = UserText.SettingsTransferLoadedProjectListIsEmpty;
                Repaint(false);
                OnLoadError?.Invoke();
                return;
            }
            
            sourceProjectComboBox.Refresh(datas);
            
            // A single project is picked automatically; in that case OnProjectsSelected fires and
            // OnLoaded does not.
            if (datas.Count == 1)
            {
                HandleProjectSelected();
            }
            else
            {
                OnLoaded?.Invoke();
            }
            
            // Reached only on a successful load, so any earlier loading or error text is removed.
            errorText.text = string.Empty;
            Repaint(false);
        }
        
        
        private void HandleProjectSelected()
        {
            // Relies on SetOptions having been called; Clear sets currentOptions to null.
            currentOptions.SetSourceProject(sourceProjectComboBox.SelectedItem);
            OnProjectsSelected?.Invoke();
        }

        public void DeselectProject()
        {
            sourceProjectComboBox.DeselectItem();
        }
        
        // ---------------------------------

        public void Clear()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            errorText.text = string.Empty;
            Repaint(false);
            currentOptions = null;
            sourceProjectComboBox.Expanded = false;
        }

        /// <summary>
        /// The animation plays only while a load is pending; every other path stops it.
        /// </summary>
        private void Repaint(bool isLoading)
        {
            if (isLoading)
                loadAnim.Play();
            else
                loadAnim.Stop();
        }
    }
}
