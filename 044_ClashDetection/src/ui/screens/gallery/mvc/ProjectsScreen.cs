/*
 * Shows the project gallery and reacts to outside events. When the screen is restored from its
 * minimized state, it clears the search, refreshes the user's licenses in the background and asks
 * for a repaint. When it is minimized, it clears the gallery. Connection changes and user logins
 * rebuild the gallery while the screen is visible, and a change of loaded project focuses that
 * project's element. Repaints are only flagged, and Update runs them one frame later while the
 * screen is visible, so several requests collapse into one. Each repaint shows the authentication
 * warning and reserves room for it.
 */
using amazon.lib;
using application.logic;
using aux;
using licenses;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using iGUI;
using ralveto;
using ui.screens.login;
using UnityEngine;
using vim.AppOp;
using Web = amazon.lib.Web;

namespace ui.screens.gallery.mvc
{
	public sealed class ProjectsScreen : GalleryScreen
	{

		[Header("Project gallery")]
		[SerializeField] ui.common.Area storageFilter;
		[SerializeField] private ProjectFilters filter;

		[Space]
		[SerializeField] private ui.common.Area authWarningGroup;
		[SerializeField] ui.common.Element authWarningLabel;

		[SerializeField] private iGUIElement galleryGroup;
		[SerializeField] ui.common.Area authElement;

		protected override bool ToolbarPassivity { set { base.ToolbarPassivity = value; storageFilter.Passive = value; } }


		protected override void Start()
		{
			base.Start();
			// The flag is true when the screen is minimized, so minimizing counts as the view
			// disappearing and restoring counts as it appearing.
			OriginalStateChanged += (bool minimized) => { if (minimized) OnViewDidDisappear(); else OnViewDidAppear(); };

			Controller.OnElementWasAdded += ProjectElementWasAdded;
			// Element changes reach the focus handler only for the element that is currently
			// focused.
			Controller.OnElementWasChanged += (GalleryElementModel element) => { if (element == Controller.FocusedItem) OnFocusedItemWasChangedHandler(element); };
			Controller.OnFocusedItemWasChanged += OnFocusedItemWasChangedHandler;
			Controller.OnFocusedItemWillShow += OnFocusedItemWasChangedHandler;
			Controller.OnFocusedItemWillHide += OnFocusedItemWasChangedHandler;
			OnFocusedItemWasChangedHandler(Controller.FocusedItem);

			authElement.clickCallback += () => Singleton<LoginScreen>.Instance.Show();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			if (Application.platform == RuntimePlatform.WindowsEditor)
				closeButton.Passive = LoadedProject.Instance == null;
			Web.OnConnectionChanged += InternetConnectionChanged;
			LoadedProject.OnProjectWasChanged += LoadedProjectChanged;
			amazon.lib.RevisionControl.OnCurrentUserLogin += CurrentUserChanged;
			// Calling the handler with the current project at once syncs the close button and the
			// focus without waiting for a change event.
			LoadedProjectChanged(null, LoadedProject.Instance);
		}

		protected override void OnDisable()
		{
			base.OnDisable();
			Web.OnConnectionChanged -= InternetConnectionChanged;
			amazon.lib.RevisionControl.OnCurrentUserLogin -= CurrentUserChanged;

			// The loaded-project handler is removed only when a ProjectOpener instance exists,
			// while the other two handlers are always removed.
			if (Singleton<ProjectOpener>.Instance != null)
			{
				LoadedProject.OnProjectWasChanged -= LoadedProjectChanged;
			}
		}

		protected override FilterImpl<GalleryElementModel> CreateFilter(SimpleFilterViewImpl filterView)
		{
			FilterImpl<GalleryElementModel> filter = new FilterImpl<GalleryElementModel>();
			filter.ConnectRequest(new ProjectElementModelSearchRequest(filterView));
			// this.filter is the serialized ProjectFilters field, not the local of the same name,
			// so text search and project filters are chained.
			filter.ConnectRequest(this.filter);
			return filter;
		}

		void OnViewDidAppear()
		{
			ClearSearch();
			RequestLicensesDataAsync().HandleExceptions();
			FireRepaintRequest();
		}

		async Task RequestLicensesDataAsync()
		{
			ResultInfo info = await Exec.App("Request licenses", amazon.lib.RevisionControl.UpdateUserLicensesAsync, amazon.lib.RevisionControl.ProcessAsyncExceptionInfo);

			// Resumes on the UI synchronization context before logging and flagging the repaint.
			await AsyncUtil.SynchronizationContextUI;

			string title = nameof(amazon.lib.RevisionControl.UpdateUserLicensesAsync);
			if (info.IsOk)
			{
				Debug.Log(title + " SUCCESSFULLY ended");
			}
			else
			{
				Debug.Log(title + " FAILED, result: " + info);
			}

			FireRepaintRequest();
		}

		void OnViewDidDisappear()
		{
			Controller.Clear();
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) { }

		void Update()
		{
			// While the screen is hidden the flag stays set, so the repaint runs on the first
			// Update after it becomes visible.
			if (!Visible) return;
			if (needToBeRepainted)
			{
				Repaint();
				needToBeRepainted = false;
			}
		}

		bool needToBeRepainted;
		void FireRepaintRequest()
		{
			needToBeRepainted = true;
		}

		void Repaint()
		{
			bool needToAuthenticate = LicensesHelper.DoesAuthenticationNeed;

			authWarningGroup.enabled = needToAuthenticate;

			authWarningLabel.Title = UserText.GetLocalizedString("Some of your projects might not be displayed here. To view all of your projects, please pass additional authentication.");

			RectOffset margin = galleryGroup.margin;
			// The gallery's bottom margin is set to the warning's height rounded up (37.2 gives
			// 38), so the list does not sit under the warning. It is set to 0 when no
			// authentication is needed.
			margin.bottom = needToAuthenticate ? (int)Mathf.CeilToInt(authWarningGroup.rect.height) : 0;
			// The margin is a copy, so it is edited and then assigned back through the setter.
			galleryGroup.margin = margin;

			this.Holder.refreshRect();
		}

		void OnFocusedItemWasChangedHandler(GalleryElementModel to) { }
		void ProjectElementWasAdded(GalleryElementModel e)
		{
			ProjectElementModel p = e as ProjectElementModel;
			if (p == null)
				return;
			// An element takes focus when nothing is focused, or when it is a cloud project that
			// can replace the current focus, but only once its adapter reports the project as
			// loaded.
			if (Controller.FocusedItem == null || p.Project.IsCloud)
				if (p.ProjectAdapter.IsProjectLoaded)
					Controller.FocusedItem = p;

		}

		void CurrentUserChanged()
		{
			// Login events that arrive while the screen is hidden are ignored.
			if (Visible)
			{
				Controller.Rebuild();
			}
		}

		void InternetConnectionChanged(bool connected)
		{
			if (Visible)
			{
				Controller.Rebuild();
			}
		}

		void LoadedProjectChanged(Project from, Project to)
		{
			if (Application.platform == RuntimePlatform.WindowsEditor)
				closeButton.Passive = to == null;

			// With no loaded project the id is null and the current focus is left unchanged.
			string id = to != null ? to.Id() : null;
			if (!string.IsNullOrEmpty(id))
			{
				Controller.FocusElement(id);
			}
		}

		protected override void Quit()
		{
			// Quitting reverts the feature state only when a project is loaded, otherwise it does
			// nothing.
			if (LoadedProject.Instance != null)
			{
				Singleton<FeaturesController>.Instance.RevertState(true);
			}
		}

		void OpenGallery()
		{
			// When the gallery is already the current state, its coroutines are stopped and it is
			// restored from minimized. Otherwise the feature state is switched to it.
			if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.PROJECTS_GALLERY_SCREEN)
			{
				StopAllCoroutines();
				Minimized = false;
			}
			else
			{
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
			}
		}

	}
}
