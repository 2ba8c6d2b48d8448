/*
 * Screen that shows the revision history panel for the loaded project. Two wrappers adapt either a
 * project list item or a loaded Project to the context interface the panel reads. Show sets that
 * context and, if the controller is not in the revisions state yet, only switches the state,
 * leaving the actual display to the state handler. Minimizing hides the panel holder, and the back
 * element reverts the controller state.
 */
using static amazon.lib.RevisionControl;
using application.logic;
using ui.screens.revisions;
using aux;
using System;
using UnityEngine;
using ui.common;
using Screen = ui.common.Screen;
using ralveto;

namespace ui.screens {
	public sealed class ProjectRevisionsScreen : Screen {
		private class ProjectRevisionWrapper : IProjectRevisionContext {
			private readonly ProjectItem RawData;

			public string Id => RawData.Id;
			public bool IsCloud => RawData.IsCloud;
			public string Title => RawData.Title;
			public bool IsCacheValid => RawData.IsValidCache;
			public string CacheRevision => RawData.CacheRevizion;
			public ProjectReference Reference => RawData.Reference;

			public ProjectRevisionWrapper(ProjectItem data) {
				if (data == null) throw new ArgumentNullException();
				RawData = data;
			}
		}

		private sealed class ProjectWrapper : IProjectRevisionContext {
			private readonly Project RawData;

			/// <summary>
			/// A project detached from a bucket keeps reporting the bucket name it had before
			/// detaching as its Id; otherwise the shared helper derives the Id.
			/// </summary>
			public string Id => string.IsNullOrEmpty(RawData.Params.bucketNameBeforeDetaching) ? ProjectHelperShared.Id(RawData) : RawData.Params.bucketNameBeforeDetaching;
			/// <summary>
			/// Counts as cloud when it is not local, or when it recorded a revision before
			/// detaching.
			/// </summary>
			public bool IsCloud => !RawData.IsLocal || !string.IsNullOrEmpty(RawData.Params.revisionBeforeDetaching);
			public string Title => RawData.Title;
			/// <summary>
			/// A loaded project is treated as having a valid cache in every case.
			/// </summary>
			public bool IsCacheValid => true;
			public string CacheRevision => RawData.Params.revision;
			public ProjectReference Reference => RawData.GetProjectReference();

			public ProjectWrapper(Project data) {
				if (data == null) throw new ArgumentNullException();
				RawData = data;
			}
		}

		[SerializeField] private Area backElement;
		[SerializeField] private Area panelHolder;
		[SerializeField] private RevisionsHistoryPanel panel;

		protected override void Awake() {
			base.Awake();
			_originalState= true;
		}

		protected override void Start() {
			base.Start();
			OriginalStateChanged += (minimized) => {
				panelHolder.setEnabled(!minimized);
			};

			backElement.clickCallback += () => { Singleton<FeaturesController>.Instance.RevertState(true); };
		}

		protected override void ProcessStateChanging(ScreensEnum @from, ScreensEnum to) {}

		public override void Show() {
			Project p = LoadedProject.Instance;
			// With no loaded project there is nothing to show, and the state is left unchanged.
			if (p == null) {
				return;
			}
			panel.Context = new ProjectWrapper(p);
			// Setting the state raises the controller's state change, which displays this screen;
			// only when the state is already the revisions screen does Show run directly.
			if (FeaturesController.Instance.CurrentState != ScreensEnum.PROJECT_REVISINS_SCREEN) {
				FeaturesController.Instance.CurrentState = ScreensEnum.PROJECT_REVISINS_SCREEN;
			}
			else {
				base.Show();
			}
		}

		public void MinimizeWithDelay() {
			// Minimizes after 0.3 seconds, run as a coroutine on this screen.
			var routine = MinimizeWithDelay(0.3f);
			StartCoroutine(routine);
		}

		public void Close() {
			Minimized = true;
		}
		protected override void ViewWillAppear() {
			base.ViewWillAppear();
			// Reloads the panel contents each time the screen is about to appear.
			panel.Refresh();
		}
	}
}
