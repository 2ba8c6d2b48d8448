/*
 * Base gallery screen for image items that adds a select mode with group export and group delete.
 * The toggle button flips AreElementsInSelectMode, which sets or clears InSelecionMode on every
 * element and, through ElementWasAdded, on each element added later. The controller's
 * SelectedItems count drives the group buttons through RefreshGroupActions. Export asks for a
 * folder and runs an iterator on the progress screen, while delete asks for confirmation, deletes,
 * animates the removal and leaves select mode.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using application.logic;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using Element = ui.common.Element;
using System.IO;
using UnityEngine.Serialization;
using @async;

namespace ui.screens.gallery.mvc
{
	[DAMkit]
	public abstract class ImageGalleryScreen : GalleryScreen
	{
		[DAMkit(true)]
		[SerializeField]
		protected ToggleButton selectButton;

		[DAMkit(true)]
		[SerializeField]
		protected Element exportGroupButton;

		[DAMkit(true)]
		[SerializeField]
		protected Element deleteGroupButton;
		
		bool _areElementsInSelectMode;

		protected bool AreElementsInSelectMode
		{
			get => _areElementsInSelectMode;

			// Leaving select mode clears the selection before the group actions are refreshed, so
			// they see a count of zero.
			set
			{
				if (_areElementsInSelectMode == value) return;

				_areElementsInSelectMode = value;

				Controller.ForEach(ElementWasAdded);

				ToolbarPassivity = _areElementsInSelectMode;

				selectButton.CurrentState = _areElementsInSelectMode ? 1 : 0;

				if (!_areElementsInSelectMode)
				{
					Controller.SelectedItems.Clear();
				}

				RefreshGroupActions(Controller.SelectedItems.Count);
			}
		}

		protected abstract void RefreshGroupActions(int count);

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();
			Controller.SelectedItems.OnCountWasChanged += RefreshGroupActions;
			Controller.OnElementWasAdded += ElementWasAdded;

			selectButton.CurrentState = AreElementsInSelectMode ? 1 : 0;
			selectButton.clickCallback += () => AreElementsInSelectMode = !AreElementsInSelectMode;

			exportGroupButton.clickCallback += ExportGroup;
			deleteGroupButton.clickCallback += DeleteGroup;

			RefreshGroupActions(Controller.SelectedItems.Count);
		}

		void ElementWasAdded(GalleryElementModel model)
		{
			if (AreElementsInSelectMode)
			{
				model.VisualState |= GalleryElementModel.VisualStateEnum.InSelecionMode;
			}
			else
			{
				// Selected is dropped as well, because selection exists only inside select mode.
				model.VisualState &= ~GalleryElementModel.VisualStateEnum.InSelecionMode;
				model.VisualState &= ~GalleryElementModel.VisualStateEnum.Selected;
			}
		}

		protected override void OnAnimationFinished(bool minimized)
		{
			base.OnAnimationFinished(minimized);

			if (!minimized) Controller.CenterTheFocusedItem();
		}

		protected virtual void ResetScreen()
		{
			Controller.Clear();
			ClearSearch();
		}

		public override bool Minimized
		{
			get => base.Minimized;
			// Restoring the screen, by setting Minimized to false, always starts it outside select
			// mode.
			set
			{
				if (base.Minimized == value) return;

				base.Minimized = value;

				if (!value)
				{
					AreElementsInSelectMode = false;
				}
			}
		}

		private bool breakExport;

		/// <summary>
		/// Yields overall progress from 0 to 1. Each item gets an equal slice, and its own Export
		/// progress is scaled into that slice. With 4 items the slice is 0.25, so for i = 2 the
		/// base is 0.5 and an item progress of 0.4 yields 0.5 + 0.4 * 0.25 = 0.6. Setting
		/// breakExport stops the loop before the next item.
		/// </summary>
		private IEnumerable<float> ExportGroupImpl(string path)
		{
			breakExport = false;
			yield return 0.0f;

			// The selection is copied to an array because each exported item is unselected inside
			// the loop.
			var elements2Export = Controller.SelectedItems.ToArray();

			var elementProgress = 1.0f / elements2Export.Length;

			for (var i = 0; i < elements2Export.Length; i++)
			{
				if (breakExport) yield break;

				ProgressScreen.Information = $"{i + 1} of {elements2Export.Length}";

				var baseProgress = Convert.ToSingle(i) / elements2Export.Length;

				yield return baseProgress;

				var id = elements2Export[i];

				var element = Controller.Find(id) as ImageElementModel;

				if (element != null)
				{
					ProgressScreen.OperationName = string.Format(UserText.Exporting, element.Title);

					// Colons in the title become dots before the title is used as the file name
					// under the chosen folder.
					var elementPath = $"{Path.Combine(path, element.Title.Replace(':', '.'))}";
					var exportingProcess = element.Export(elementPath);

					foreach (var elementProgressInPercent in exportingProcess)
						yield return baseProgress + elementProgressInPercent * elementProgress;

					Controller.UnSelectItem(element);
				}
			}

			yield return 1.0f;

			AreElementsInSelectMode = false;
		}

		void ExportFinishedHandler(IEnumerableProcess process)
		{
			Singleton<FeaturesController>.Instance.RevertState(true);
		}

		void ErrornHandler(UserDecisionEnum result)
		{
			// Only Abort and Retry stop the export; any other decision, Unobtainable included,
			// returns without change.
			if (result == UserDecisionEnum.Unobtainable || result != UserDecisionEnum.Abort &&
			    result != UserDecisionEnum.Retry) return;

			breakExport = true;
			Singleton<VideoTrackExporter>.Instance.StopExport();
		}

		private void ExportGroup()
		{
			if (Controller.SelectedItems.Count <= 0) return;

			Action<bool, string> exportAction = (ok, path) =>
			{
				if (!ok) return;

				ProgressScreen.Run(ExportGroupImpl(path), ErrornHandler, ExportFinishedHandler,
					true);
			};

			NativeDialogs.ShowSelectFolderDialog(string.Empty, exportAction);
		}

		public virtual void DeleteGroup()
		{
			var count = Controller.SelectedItems.Count;
			if (count <= 0) return;

			var message = string.Format(UserText.reallyDeleteGroup, count);

			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, async (ok) =>
			{
				if (!ok) return;

				// The count is read again because the selection can change while the confirmation
				// is open.
				count = Controller.SelectedItems.Count;
				// result starts true whenever something was selected, so Refresh runs after the
				// last animation even if every callback reports false.
				var result = count > 0;
				var elementsForAnimatedRemoval = new List<GalleryElementModel>(count);

				foreach (var id in Controller.SelectedItems)
				{
					var element = Controller.Find(id) as ImageElementModel;

					if (element == null) continue;

					if (!await element.Delete())
						Trace.Error(string.Format(UserText.CantDeleteItem, element.Title));
					else
						elementsForAnimatedRemoval.Add(element);
				}

				Action<bool> animationCompletedCallback = state =>
				{
					result |= state;

					// count works as a countdown of animation callbacks; only the callback that
					// brings it to zero refreshes the controller and leaves select mode.
					if (--count != 0) return;

					if (result)
					{
						Controller.Refresh();
					}

					AreElementsInSelectMode = false;
				};

				foreach (var element in elementsForAnimatedRemoval)
				{
					Controller.RemoveElement(element, false, animationCompletedCallback);
				}
			});
		}
	}
}
