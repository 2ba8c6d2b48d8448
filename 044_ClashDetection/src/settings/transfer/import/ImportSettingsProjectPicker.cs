/*
 * Picks the source project for a settings import. LoadProjectList runs two steps: an
 * ExtraAuthRequirementChecker, then a CloudProjectsLoader. Each is stored in
 * currentRequestHandler, so a new load or Clear cancels the one running. The project matching the
 * loaded one becomes the target in CurrentOptions, and the rest fill the combobox. CurrentOptions
 * must be set before loading, because the load handlers write into it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using ui5;

namespace settings.transfer.import
{
	public class ImportSettingsProjectPicker : MonoBehaviour, input2.IToggleConsumer
	{
		[SerializeField] public CanvasGroup canvasGroup;
		[SerializeField] private ProjectSelectionComboBox2 sourceProjectComboBox;
		[SerializeField] private LoaderView loaderView;

		[Space]
		[SerializeField] private Area5 needAuthenticationWarningElement;

		public event Action OnLoaded;
		public event Action OnProjectsSelected;

		#region handler
		public void Start()
		{
			sourceProjectComboBox.OnItemClicked += HandleProjectSelected;
			loaderView.SetHandlers(LoadProjectList, null, null);
			needAuthenticationWarningElement.onPointerClickWasOccurred += (data) => licenses.PlatformLicensesHelper.ShowAuthWarning(aux.UserText.ProjectsAuthWarning, null);
		}

		private loader.ICancelable currentRequestHandler;
		/// <summary>
		/// Cancels any earlier chain and hides the auth warning until the new check reports.
		/// </summary>
		public void LoadProjectList()
		{
			if (currentRequestHandler != null)
			{
				currentRequestHandler.Cancel();
				currentRequestHandler = null;
			}
			
			needAuthenticationWarningElement.gameObject.SetActive(false);
			currentRequestHandler = new ExtraAuthRequirementChecker(HandleExtraAuthRequirementChecked);
			loaderView.ShowLoading();
		}

		private void HandleExtraAuthRequirementChecked(bool isNeedExtraAuth)
		{
			needAuthenticationWarningElement.gameObject.SetActive(isNeedExtraAuth);
			// The check's result shows the auth warning, and then the project load starts as the
			// second step.
			currentRequestHandler = new CloudProjectsLoader(HandleProjectsLoaded);
		}

		private void HandleProjectsLoaded(List<ProjectWrapper> datas)
		{
			currentRequestHandler = null;
			// An empty or missing list is shown as a load failure with the same message as a
			// missing current project.
			if (datas == null || datas.Count == 0)
			{
				loaderView.ShowError(aux.UserText.SettingsTransferFailedToLoadProjectList, true, null);
				return;
			}

			// The current project is found by comparing each Uuid with the cloud UUID of the
			// loaded project. If it is absent, the list counts as failed.
			var selected_project = datas.Find((x) => x.Uuid == amazon.lib.RevisionControl.GetProjectsListItem(LoadedProject.Instance.GetProjectReference()).CloudUUID);
			if (selected_project == null)
			{
				loaderView.ShowError(aux.UserText.SettingsTransferFailedToLoadProjectList, true, null);
				return;
			}
			CurrentOptions.SetTargetProjects(new List<ProjectWrapper>() { selected_project });
			// Example: from three projects, the current one becomes the target and two fill the
			// combobox, with OnLoaded raised. If only the current one is loaded, the list is
			// reported as empty.
			datas.Remove(selected_project);

			if (datas.Count == 0)
			{
				loaderView.ShowError(aux.UserText.SettingsTransferLoadedProjectListIsEmpty, true, null);
				return;
			}

			sourceProjectComboBox.Model.Value = datas;
			// A single remaining project is selected at once, so OnProjectsSelected is raised
			// instead of OnLoaded.
			if(datas.Count == 1) 
			{
				var preselected_project = datas[0];
				HandleProjectSelected(preselected_project);
			}
			else
			{
				OnLoaded?.Invoke();
			}
			loaderView.ShowSuccess();
			sourceProjectComboBox.FireRepaintRequest();
		}

		private void HandleProjectSelected(ProjectWrapper model)
		{
			sourceProjectComboBox.SelectedItem.Value = model;
			CurrentOptions.SetSourceProject(model);
			OnProjectsSelected?.Invoke();
		}

		public void DeselectProject()
		{
			sourceProjectComboBox.SelectedItem.Value = null;
		}
		#endregion

		#region Model
		private Options _currentOptions;
		public Options CurrentOptions
		{
			get { return _currentOptions; }
			set
			{
				if (_currentOptions == value) return;
				_currentOptions = value;
			}
		}

		/// <summary>
		/// Cancels any load, resets the loader view, drops the options and collapses the combobox
		/// with nothing selected.
		/// </summary>
		public void Clear()
		{
			if (currentRequestHandler != null)
			{
				currentRequestHandler.Cancel();
				currentRequestHandler = null;
			}
			loaderView.ShowSuccess();
			CurrentOptions = null;
			sourceProjectComboBox.SelectedItem.Value = null;
			sourceProjectComboBox.IsExpanded = false;
			needAuthenticationWarningElement.gameObject.SetActive(false); 
		}
		#endregion

		bool input2.IToggleConsumer.IsActive => loaderView.IsActive;

		public void Consume(input2.IReusableData inputData) => loaderView.Consume(inputData);

		public void Fill(input2.Input2Log log) => loaderView.Fill(log);
	}
}
