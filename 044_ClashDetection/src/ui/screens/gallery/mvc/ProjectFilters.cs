/*
 * Filter panel for the project gallery with one storage combo box. Picking an entry sets
 * StorageFiler, which saves the choice to PlayerPrefs, syncs the combo box and asks the gallery to
 * filter again. MatchFilter then admits items by the chosen storage type. The saved choice is
 * restored only in the editor or in debug builds, and other builds start with All.
 */
using UnityEngine;
using Element = ui.common.Element;
using amazon.lib;
using application.logic;
using aux;

namespace ui.screens.gallery.mvc
{
	[DAMkit]
	public sealed class ProjectFilters : GalleryFilters
	{
		[DAMkit(true)]
		[SerializeField]
		private ui.common.ExpandableComboBox storageFilterComboBox;

		private const string ProjectStorageFilterKey = "ProjectsScreen.StorageFilterKey";

		/// <summary>
		/// Starting at -1 makes the first assignment in Start differ from the stored value, so that
		/// assignment always fires the change event and syncs the combo box.
		/// </summary>
		private ProjectsFilterType _storageFiler = (ProjectsFilterType) (-1);

		private ProjectsFilterType StorageFiler
		{
			get => _storageFiler;
			set
			{
				if (_storageFiler == value) return;

				_storageFiler = value;

				OnStorageFilerChanged?.Invoke(_storageFiler);
				FireOnFilterValueChanged();
			}
		}

		private event System.Action<ProjectsFilterType> OnStorageFilerChanged;

		public override bool AreFiltersPresent => true;

		public override bool IsActive => StorageFiler != (ProjectsFilterType) (-1);

		protected override void Start()
		{
			base.Start();

			storageFilterComboBox.Items.OnSelectedItemWasChanged += (id) =>
				StorageFiler = EnumUtil.FromInt((int) id, ProjectsFilterType.All);

			OnStorageFilerChanged += (storage) =>
			{
				PlayerPrefs.SetInt(ProjectStorageFilterKey, (int) storage);
				storageFilterComboBox.Items.SelectedItem = (int) storage;
			};

			var storage = ((Application.isEditor || Debug.isDebugBuild) ? EnumUtil.FromInt(PlayerPrefs.GetInt(ProjectStorageFilterKey), ProjectsFilterType.All) : ProjectsFilterType.All);
			this.StorageFiler = storage;
		}

		public override bool MatchFilter(GalleryElementModel item)
		{
			var projectItem = item as ProjectElementModel;

			// Every item is rejected once the app's cancellation token is set.
			if (projectItem?.Project == null || vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested) return false;

			var project = projectItem.Project;
			var isV5 = project.IsV5Project();
			switch (this.StorageFiler)
			{
				// All shows only V5 projects: cloud ones unless archived or suspended, and local
				// ones unless they are detached copies whose former bucket is still in the
				// gallery.
				case ProjectsFilterType.All: 
					if(isV5)
					{
						if (project.IsCloud)
						{
							if (project.CloudArchived || project.CloudSuspended)
								return false;

							// A shown cloud project hides its detached copies, found by
							// IdBeforeDetaching equal to its Id.
							HideDetachedInstances(projectItem);

							return true;
						}
						else
						{
							if (!project.HadBeenDetached) return true;
							return projectItem.Controller.Find(
								       project.Parameters.bucketNameBeforeDetaching) == null;
						}
					}
					return false;
				case ProjectsFilterType.Local:
				case ProjectsFilterType.Personal:
				case ProjectsFilterType.Offline:
				case ProjectsFilterType.Archive:
					// The other filter types are passed on to ProjectItem.MatchesFilter.
					return project.MatchesFilter(this.StorageFiler);
				default:
					return false;
			}
		}

		private void HideDetachedInstances(ProjectElementModel model)
		{
			if (model == null || model.Controller == null)
			{
				return;
			}

			System.Predicate<GalleryElementModel> predicate = (element) =>
			{
				var viewModel = element as ProjectElementModel;
				if (viewModel == null)
				{
					return false;
				}

				if (!viewModel.Project.HadBeenDetached || viewModel.Project.IdBeforeDetaching != model.Id)
				{
					return false;
				}

				return true;
			};

			var detachedInstances = model.Controller.FindAll(predicate);

			if (detachedInstances == null || detachedInstances.Count == 0)
			{
				return;
			}


			foreach (var viewModel in detachedInstances)
			{
				model.Controller.HideElement(viewModel);
			}
		}
	}
}
