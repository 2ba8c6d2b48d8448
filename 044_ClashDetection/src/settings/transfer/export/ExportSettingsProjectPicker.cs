/*
 * Lets the user pick target cloud projects for a settings export, showing the choice either as a
 * collapsed summary or as an expanded selectable list. Loading runs as a chain: LoadProjectList
 * starts an extra-auth check, whose callback starts the cloud projects loader, whose callback
 * fills the list. The field loader holds the step in flight, so a reload or Clear can cancel it.
 * The chosen projects live in the shared Options object and the state flags live in the screen
 * context, so SetContext and SetOptions must run before a load. Input goes to the loader view, to
 * the list while it is expanded, and to an Escape hotkey.
 */
using amazon.lib;
using application;
using aux;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using ui5;

namespace settings.transfer.export
{
    public class ExportSettingsProjectPicker : MonoBehaviour, IToggleConsumer, IConsumer
    {
        /// <summary>
        /// Public so the owning screen can switch the picker's interactability from its context
        /// flag.
        /// </summary>
        [SerializeField] public CanvasGroup canvasGroup;
		[SerializeField] private CollapsedViewMode collapsedView;
        [SerializeField] private ExpandedViewMode expandedView;
        [SerializeField] private LoaderView loaderView;

        private TransferSettingsScreenContext context;

        /// <summary>
        /// Current step of the load chain, or null once the project list has been handled;
        /// cancelled before a new load starts or on Clear.
        /// </summary>
        private loader.ICancelable loader;
        private Options currentOptions;

        /// <summary>
        /// Escape bound to the expanded view's cancel button; built in Start and used by Consume
        /// and Fill.
        /// </summary>
        private List<TriggerData> triggers;

        public Button CloseBtn => collapsedView.closeBtn;

        public event Action OnLoaded;
        public event Action OnProjectsSelected;

        public void Start()
        {
            collapsedView.selectBtn.onClick.AddListener(OnSelectBtnClick);
            expandedView.cancelBtn.onClick.AddListener(OnCancelSelectingBtnClick);
            expandedView.selectList.OnSelectionDone += OnSelectedProjectsChanged;
            // Handing LoadProjectList to the loader view lets it start the whole chain again.
            loaderView.SetHandlers(LoadProjectList);

            triggers = new List<TriggerData>()
            {
                expandedView.cancelBtn.Generate(
                    new HotKeyConfig(KeyCode.Escape)
                ),
            };

            expandedView.needAuthenticationWarningElement.onPointerClickWasOccurred += HandleExtraAuthWarningClick;
            collapsedView.needAuthenticationWarningElement.onPointerClickWasOccurred += HandleExtraAuthWarningClick;
        }

        private void HandleExtraAuthWarningClick(PointerEventData eventData)
        {
            licenses.PlatformLicensesHelper.ShowAuthWarning(UserText.ProjectsAuthWarning);
        }

        public void SetContext(TransferSettingsScreenContext context)
        {
            this.context = context;
        }

        public void SetOptions(Options options)
        {
            this.currentOptions = options;
        }

        public void LoadProjectList()
        {
            // The earlier chain is cancelled and dropped before a new one starts.
            if (loader != null)
            {
                loader.Cancel();
                loader = null;
            }

            // Resets to the collapsed loading state, clears both context flags and hides the auth
            // warnings until the check reports back.
            SetExpanded(false);
            loaderView.ShowLoading();
            context.IN.isProjectsPickerCoveringOptions.Value = false;
            context.IN.areProjectsSelected.Value = false;
            expandedView.needAuthenticationWarningElement.gameObject.SetActive(false);
            collapsedView.needAuthenticationWarningElement.gameObject.SetActive(false);

            // Step one of the chain; its callback replaces loader with the projects loader.
            loader = new ExtraAuthRequirementChecker(HandleExtraAuthRequirementChecked);
        }

        private void HandleExtraAuthRequirementChecked(bool isNeedExtraAuth)
        {
            expandedView.needAuthenticationWarningElement.gameObject.SetActive(isNeedExtraAuth);
            collapsedView.needAuthenticationWarningElement.gameObject.SetActive(isNeedExtraAuth);

            // Step two; the warnings are already set from the check result before the projects
            // arrive.
            loader = new CloudProjectsLoader(HandleProjectsLoaded);
        }

        private void HandleProjectsLoaded(List<ProjectWrapper> datas)
        {
            this.loader = null;
            SetExpanded(false);

            // A null or empty result is shown as a load error.
            if (datas == null || datas.Count == 0)
            {
                loaderView.ShowError(UserText.SettingsTransferFailedToLoadProjectList, true);
                return;
            }

            // The open project is matched by comparing each Uuid with the CloudUUID of its
            // revision-control entry, looked up again for every element; Find returns null when
            // nothing matches, and that null becomes the source project.
            ProjectWrapper currentProject = datas.Find(x => x.Uuid == amazon.lib.RevisionControl.GetProjectsListItem(LoadedProject.Instance.GetProjectReference()).CloudUUID);
            currentOptions.SetSourceProject(currentProject);
            // The source is taken out so it can't also be a target; if it was the only project,
            // the empty-list error is shown instead.
            datas.Remove(currentProject);

            if (datas.Count == 0)
            {
                loaderView.ShowError(UserText.SettingsTransferLoadedProjectListIsEmpty, true);
                return;
            }

            expandedView.selectList.Refresh(datas);
            RefreshCollapsedViewLabels();
            loaderView.ShowSuccess();
        }

        private void OnSelectBtnClick()
        {
            SetExpanded(true);
        }

        private void OnCancelSelectingBtnClick()
		{
            SetExpanded(false);
            DispatchSelectedProjectsStateEvent();
		}

        private void OnSelectedProjectsChanged()
        {
            SetExpanded(false);
            currentOptions.SetTargetProjects(expandedView.selectList.GetSelectedItems());
            RefreshCollapsedViewLabels();
            DispatchSelectedProjectsStateEvent();
        }

        private void RefreshCollapsedViewLabels()
        {
			// A null target list counts as zero selected.
			int count = (this.currentOptions.targetProjects == null) ? 0 : this.currentOptions.targetProjects.Count;
			collapsedView.selectedCountLabel.text = string.Format(UserText.SettingsTransferSelectedProjectsCount, count);

			RefreshSelectedListLabel();
		}

		/// <summary>
		/// Fits as many project names as the label can show in full within
		/// selectedListLabelPreferredSize, measuring each candidate text with the label's text
		/// generator and ending with a suffix for the hidden rest when they don't all fit.
		/// </summary>
		private void RefreshSelectedListLabel()
        {
            ZText label = collapsedView.selectedListLabel;
            List<ProjectWrapper> targetProjects = this.currentOptions.targetProjects;

            if (targetProjects == null || targetProjects.Count == 0) {
                label.text = string.Empty;
                return;
            }

            TextGenerator textGenerator = label.cachedTextGenerator;
            
            TextGenerationSettings settings = label.GetGenerationSettings(collapsedView.selectedListLabelPreferredSize);

            List<string> strings = new List<string>() { targetProjects[0].ToString() };

            string formingStr = strings[0];
            textGenerator.PopulateWithErrors(formingStr, settings, label.gameObject);

            int i = 1;

            // Adds names while the previous text was fully visible; it stops at the end of the
            // list or one name after the first overflow, leaving i equal to the number of names in
            // strings.
            for (; i < targetProjects.Count && textGenerator.characterCountVisible == formingStr.Length; i++)
            {
                strings.Add(targetProjects[i].ToString());
                formingStr = ListUtil.FormString(strings);
                textGenerator.PopulateWithErrors(formingStr, settings, label.gameObject);
            }

            int hiddenCount = targetProjects.Count - i;
            // This suffix only reaches the label if the trim loop runs; when every name fits,
            // formingStr still holds the names alone.
            strings.Add(string.Format(UserText.AndNOthers, hiddenCount));

            // Each pass drops the last name and rewrites the suffix for one more hidden project
            // until the text fits or one name is left. Example: with five projects where adding
            // the fourth overflows, i ends at 4; the passes try three names plus a suffix for 2,
            // then two names plus 3, down to one name plus 4.
            while (i > 1 && textGenerator.characterCountVisible < formingStr.Length)
            {
                i--;
                strings.RemoveAt(i);

                hiddenCount = targetProjects.Count - i;
                strings[i] = string.Format(UserText.AndNOthers, hiddenCount);

                formingStr = ListUtil.FormString(strings);
                textGenerator.PopulateWithErrors(formingStr, settings, label.gameObject);
            }

            label.text = formingStr;
        }

        private void DispatchSelectedProjectsStateEvent()
        {
            // Non-empty targets raise OnProjectsSelected, otherwise OnLoaded; the export screen
            // sends both to the same handler.
            if (this.currentOptions.targetProjects != null && this.currentOptions.targetProjects.Count > 0)
            {
                context.IN.areProjectsSelected.Value = true;
                OnProjectsSelected?.Invoke();
            }
            else
            {
                context.IN.areProjectsSelected.Value = false;
                OnLoaded?.Invoke();
            }
        }

		private void SetExpanded(bool value)
        {
			// Only one of the two views is shown at a time.
			collapsedView.SetActive(!value);
			expandedView.SetActive(value);

            expandedView.selectList.SetListBuilderActive(value);
            // On expand the list is synced to the current targets, which needs currentOptions to
            // be set.
            if (value)
            {
                expandedView.selectList.RefreshSelection(currentOptions.targetProjects);
            }

            // Guarded so this also works before SetContext.
            if (context != null)
            {
                context.IN.isProjectsPickerCoveringOptions.Value = value;
            }
		}

        public void DeselectProjects()
        {
            // Clears the list's selection, then runs the normal selection-done path so the
            // options, labels and events follow the list.
            expandedView.selectList.RefreshSelection(null);
            if (context != null)
            {
                context.IN.areProjectsSelected.Value = false;
            }
            OnSelectedProjectsChanged();
        }

        public void Clear()
        {
            if (this.loader != null)
            {
                this.loader.Cancel();
                this.loader = null;
            }

            this.loaderView.ShowSuccess();

            if (context != null)
            {
                context.IN.areProjectsSelected.Value = false;
            }

            // After this, SetOptions must run again before a load or an expand, both of which read
            // currentOptions.
            this.currentOptions = null;
            SetExpanded(false);
        }

        /// <summary>
        /// Reports the loader view's activity as this consumer's.
        /// </summary>
        bool IToggleConsumer.IsActive => loaderView.IsActive;

        public void Consume(IReusableData inputData)
        {
            loaderView.Consume(inputData);
            // The list only gets input while the expanded view covers the options.
            if (context.IN.isProjectsPickerCoveringOptions.Value)
            {
                expandedView.selectList.Consume(inputData);
            }
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            loaderView.Fill(log);
            expandedView.selectList.Fill(log);
            log.Fill(triggers, true);
        }

        #region helper classes

        /// <summary>
        /// One display mode of the picker, made of a header and a content container that are always
        /// shown or hidden together.
        /// </summary>
        [Serializable]
        private class ViewMode
        {
            [SerializeField] private GameObject headerContainer;
            [SerializeField] private GameObject contentContainer;

			public void SetActive(bool value)
            {
                headerContainer.SetActive(value);
                contentContainer.SetActive(value);
            }
		}
        
        [Serializable]
        private class CollapsedViewMode: ViewMode
        {
            [SerializeField] public Button closeBtn;
            [SerializeField] public Button selectBtn;
            [SerializeField] public ZText selectedCountLabel;
            [SerializeField] public ZText selectedListLabel;
            /// <summary>
            /// Default bounds used when measuring whether the selected-names text fits.
            /// </summary>
            [SerializeField] public UnityEngine.Vector2 selectedListLabelPreferredSize = new UnityEngine.Vector2(886, 30);
            [SerializeField] public Area5 needAuthenticationWarningElement;
        }

        [Serializable]
        private class ExpandedViewMode : ViewMode
        {
            [SerializeField] public Button cancelBtn;
            [SerializeField] public ProjectMultiSelectList selectList;
            [SerializeField] public Area5 needAuthenticationWarningElement;
        }

        #endregion
    }
}
