/*
 * Gallery model for one project item that derives its id, title, date, status text and a
 * ProjectInfoData adapter from the assigned ProjectItem. It pushes those values to a
 * ProjectElementView. Assigning Project recomputes them, refreshes any open info popup for the
 * same id, unloads content when the preview link changes and raises Kind when the archived or
 * suspended state flips. The gear opens the info popup with handlers chosen by the adapter, and
 * each handler first resets the loaded project when it is this one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using application.logic;
using static amazon.lib.RevisionControl;
using UnityEngine;
using vim;
using vim.AppOp;
using Object = UnityEngine.Object;
using AppOp = vim.AppOp;

namespace ui.screens.gallery.mvc
{
	public sealed class ProjectElementModel : GalleryElementModel
	{
		ProjectItem _project;

		private ProjectInfoData _projectAdapter;

		public string Tooltip
		{
			get
			{
				// The file path is shown only for cloud projects with a cache or for detached
				// ones, with the extension cut off, so "a/b.ext" shows as "a/b".
				if (Project.IsCloud && Project.HasCache || Project.HadBeenDetached)
				{
					var ending = System.IO.Path.HasExtension(Project.Reference.FilePath)
						? System.IO.Path.GetExtension(Project.Reference.FilePath)
						: string.Empty;

					var path = !string.IsNullOrEmpty(ending)
						? Project.Reference.FilePath.Remove(Project.Reference.FilePath.Length - ending.Length)
						: Project.Reference.FilePath;

					return string.Format("Id: {0} ({1})\n{2:dd/MM/yyyy HH:mm:ss}", Id, path,
						ModificationDate);
				}

				return string.Format("Id: {0}\n{1:dd/MM/yyyy HH:mm:ss}", Id, ModificationDate);
			}
		}

		public string DetailInformation { private set; get; }

		public ProjectInfoData ProjectAdapter
		{
			get { return _projectAdapter; }
			set
			{
				// An equal adapter raises no change, so assigning the same state does not repaint
				// the view.
				if (_projectAdapter.Equals(value))
				{
					return;
				}

				_projectAdapter = value;
				FierOnDataChanged(ChangesEnum.VisualState);
			}
		}

		private ProjectInfoData CreateVisualStateAdapter()
		{
			return new ProjectInfoData(Project) {Preview = PreviewTexture};
		}

		public void RefreshProjectState()
		{
			ProjectAdapter = CreateVisualStateAdapter();
			
			//update title according to opened project
			var currentProject = LoadedProject.Instance;
			// The loaded project's title is used only when it matches Id under the default Match
			// check but not under Match with false; otherwise the item's own title is used.
			if (ProjectHelperShared.Match(currentProject, Id) && !ProjectHelperShared.Match(currentProject, Id, false))
			{
				Title = currentProject.Title;
			}
			else
			{
				Title = Project.Title;
			}

			// An open info popup that shows this project gets the new adapter and redraws.
			if (ProjectInfoPopup.IsViewInstantiated && ProjectInfoPopup.Instance.IsActive &&
			    ProjectInfoPopup.Instance.Adapter.item.Id == Project.Id)
			{
				ProjectInfoPopup.Instance.Adapter = ProjectAdapter;
				ProjectInfoPopup.Instance.UpdateData();
			}
		}

		public bool IsUpdateAvailable => ProjectItemHelperShared.IsUpdateAvailable(Project);

		public ProjectItem Project
		{
			get => _project;
			set
			{
				var oldValue = _project;
				_project = new ProjectItem(value);

				Id = _project.Id;
				Title = _project.Title;

				// The date shown is the latest of the cloud, cache and recently opened dates, and
				// a missing one counts as DateTime.MinValue. For an invalid cloud project with a
				// cache from 10:00 that was last opened at 12:00, 12:00 wins.
				var cloudModified = _project?.IsValidCloud == true ? _project.CloudModified : DateTime.MinValue;
				var cacheModified = _project.HasCache ? _project.CacheModified : DateTime.MinValue;
				var recentModified = ProjectOpener.GetRecentDateForProject(_project.Reference) ?? DateTime.MinValue;
				var modified = recentModified > cacheModified ? recentModified : cacheModified;
				modified = modified > cloudModified ? modified : cloudModified;
				ModificationDate = modified;

				// The checks run in this order, and the first that holds gives the text: local,
				// offline (invalid cloud or no connection), archived, suspended, update available,
				// shared location, and cloud otherwise.
				DetailInformation = !_project.IsCloud
					? UserText.Local
					: (!_project.IsValidCloud || !amazon.lib.Web.LastConnected) ? UserText.Offline
					: _project.CloudArchived ? UserText.Archived
					: _project.CloudSuspended ? UserText.Suspended
					: IsUpdateAvailable ? UserText.WasUpdated
					: _project.Reference.IsLocalStorage ? UserText.SharedLocation
					: UserText.Cloud;

				// This runs after Id and Title are set, because it compares the loaded project
				// with Id and may replace Title.
				RefreshProjectState();

				UpdateContent(oldValue, _project);
				CheckFilter(oldValue, _project);
			}
		}

		private void UpdateContent(ProjectItem from, ProjectItem to)
		{
			var oldPreview = from != null ? from.SmallPreviewLink : string.Empty;
			var newPreview = to != null ? to.SmallPreviewLink : string.Empty;

			// A preview link that differs, ignoring case, unloads the loaded content; a null item
			// counts as an empty link.
			if (string.Compare(oldPreview, newPreview, true) != 0)
			{
				UnloadContent();
			}
		}

		private void CheckFilter(ProjectItem from, ProjectItem to)
		{
			if (from == null || to == null)
			{
				return;
			}

			// These are the flags that ProjectFilters tests, so a change raises Kind.
			if (from.CloudArchived != to.CloudArchived || from.CloudSuspended != to.CloudSuspended)
			{
				FierOnDataChanged(ChangesEnum.Kind);
			}
		}

		public ProjectElementModel(ProjectItem data, GalleryScrollView _controller, GalleryElementView _viewPrefab) :
			base(_controller, _viewPrefab)
		{
			Project = data;
		}

		public override bool IsSelectable => false;

		public override void Select()
		{
		}

		public override void Unselect()
		{
		}

		public override void Highlight()
		{
			VisualState |= VisualStateEnum.Highlighted;
		}

		public override void Unhighlight()
		{
			VisualState &= ~VisualStateEnum.Highlighted;
		}

		public override void Action()
		{
			if (Project == null)
			{
				Trace.Error(string.Format(UserText.CantOpenProject, string.Empty));
				return;
			}

			if (Project.IsV5Project())
			{
				doAction();
			}
		}

		private void doAction()
		{
			// The issue tracker opens only when opening fails, reverting the feature state also
			// fails and a project is still loaded.
			if (!Singleton<ProjectOpener>.Instance.Open(Project) &&
			    !Singleton<FeaturesController>.Instance.RevertState(false) &&
			    LoadedProject.Instance != null)
			{
				LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
			}
		}

		public override async Task<bool> Delete()
		{
			using (new ralveto.Utils.LogStopwatch("Delete project", null, true, true, 10))
			{

				if (Project == null) return false;

				// When this project is the loaded one, it is reset before its data is removed.
				if (LoadedProject.Instance != null && ProjectHelperShared.Id(LoadedProject.Instance) == Project.Id)
				{
					await LoadedProject.ResetIfLoaded();
				}

				// A cloud project succeeds when RemoveProjectAsync, run through AppOp.Exec.App,
				// returns IsOk; a local one succeeds when DeleteCaches returns true.
				if (Project.IsCloud)
				{
					var result = await AppOp.Exec.App("RemoveProject",
						ctx => RevisionControl.RemoveProjectAsync(ctx, Project.Reference),
						RevisionControl.ProcessAsyncExceptionInfo);
					return result.IsOk;
				}
				else
					return RevisionControl.DeleteCaches(Project.Reference);
			}
		}

		protected override GalleryElementView Spawn()
		{
			var view = base.Spawn() as ProjectElementView;
			view.OnStatusClicked += () => Controller.FocusedItem = this;

			// Clear data clears the cache for cloud projects and deletes otherwise; remove
			// unsubscribes where the adapter allows it and deletes otherwise.
			Action clearDataHandler = () =>
			{
				if (ProjectAdapter.IsCloudProject) ClearCacheHandler();
				else DeleteHandler();
			};
			Action removeHandler = () =>
			{
				if (ProjectAdapter.IsProjectUnsubscribable) UnsubscribeHandler();
				else DeleteHandler();
			};

			view.OnGearClicked += () =>
			{
				ProjectInfoPopup.Instance.Show(ProjectAdapter, Action,
					LoadCacheHandler, clearDataHandler, removeHandler);
			};

			return view;
		}

		private void DeleteHandler()
		{
			var message = Project.IsCloud ? UserText.reallyArchive : UserText.reallyDelete;

			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, async wasApproved =>
			{
				if (!wasApproved) return;

				if (!await Delete())
					Trace.Error(string.Format(
						Project.IsCloud ? UserText.CantArchiveItem : UserText.CantDeleteItem, Title));
				else if (ProjectInfoPopup.IsViewInstantiated)
				{
					ProjectInfoPopup.Instance.Minimized = true;
				}
			});
		}

		private void ClearCacheHandler()
		{
			ClearCachePopup.Instance.Show(Title, async options =>
			{
				if ((LoadedProject.Instance != null ? ProjectHelperShared.Id(LoadedProject.Instance) : null) == Project?.Id)
				{
					await LoadedProject.ResetIfLoaded();
				}

				var error = ProjectItemHelperShared.ClearCacheResultToString(RevisionControl.ClearCaches(Project?.Reference, options));
				if (!string.IsNullOrEmpty(error))
				{
					Trace.Error(error);

					return;
				}

				RefreshProjectState();

				// After clearing, an item that is no valid cloud project and has nothing left to
				// clear is removed from the gallery, and the popup is closed.
				if (!Project.IsValidCloud && !ProjectAdapter.IsCacheClearable)
				{
					if (ProjectInfoPopup.IsViewInstantiated)
					{
						ProjectInfoPopup.Instance.Minimized = true;
					}

					Controller.RemoveElement(this);
				}
			});
		}

		private void UnsubscribeHandler()
		{
			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.reallyUnsubscribe, async wasApproved =>
			{
				if (!wasApproved) return;

				if (LoadedProject.Instance != null && ProjectHelperShared.Id(LoadedProject.Instance) == Project.Id)
				{
					await LoadedProject.ResetIfLoaded();
				}

				var result = await RevisionControl.UnsubscribeProjectAsync(Project.Reference);
				if (!result.IsOk)
				{
					Trace.Error(string.Format(UserText.cantUnsubscribe, Title));
				}
				else
				{
					if (ProjectInfoPopup.IsViewInstantiated)
					{
						ProjectInfoPopup.Instance.Minimized = true;
					}

					Controller.RemoveElement(this);
				}
			});
		}

		private void LoadCacheHandler()
		{
			ProjectHelperShared.LoadFullCache(Project.Reference, Project.Title);
		}

		protected override void RequestPreview(Action<Texture> answer)
		{
			// The wrapper refreshes the adapter after each answer so it picks up PreviewTexture;
			// when there is no link, the answer is null.
			Action<Texture> wrapper = (Texture texture) =>
			{
				answer(texture);

				RefreshProjectState();
			};

			if (!string.IsNullOrEmpty(Project.SmallPreviewLink))
			{
				ProjectHelperShared.RequestToDownloadImage(Project.SmallPreviewLink, true, FilterMode.Point, wrapper);
			}
			else
			{
				wrapper(null);
			}
		}

		public override void Repaint(float x, float y)
		{
			base.Repaint(x, y);

			var view = View as ProjectElementView;
			view.Refresh(VisualState, ProjectAdapter);

			view.RefreshTooltip(Tooltip);
			view.RefreshStatus(DetailInformation);
		}

		public override void OnDataWasChangedHandler(ChangesEnum changes)
		{
			base.OnDataWasChangedHandler(changes);

			var view = View as ProjectElementView;
			if (view == null)
			{
				return;
			}

			if (changes.HasInt(ChangesEnum.VisualState))
			{
				view.Refresh(VisualState, ProjectAdapter);
				view.RefreshStatus(DetailInformation);
			}

			if (changes.HasInt(ChangesEnum.Id))
			{
				view.RefreshTooltip(Tooltip);
			}

			if (changes.HasInt(ChangesEnum.Title))
			{
				view.Refresh(Title);
			}
		}
	}
}
