/*
 * Shows the items of a container in an embedded viewer, moving through them on the viewer's next
 * and previous events and leaving through a given exit state or by reverting the feature state.
 * Showing switches the app to EMBEDDED_VIEWER and publishes whether issue attachments or documents
 * are on screen. The shared state-changed event deactivates the items when the app leaves this
 * state and re-shows the last ones when it returns.
 */
namespace embedded_viewer
{
	using application.logic;
	using aux;
	using System;
	using UnityEngine;

	internal class MinimizedMode : IMode
	{
		bool IMode.IsVisible => false;

		DependentUIConnection IMode.ToolbarConnection => null;

		bool IMode.IsRevisionPanelOpened => false;

		void IMode.Activate()
		{ }

		void IMode.Close()
		{ }
	}
	public class Controller
	{
		public static Controller Instance => LSingleton<Controller>.Instance;

		public IEventedProperty<bool> IsViewingDocsProp => IsViewingDocs;
		public IEventedProperty<bool> IsViewingIssueAttachesProp => IsViewingIssueAttaches;

		ScreensEnum thisState = ScreensEnum.EMBEDDED_VIEWER;
		private Viewer viewer;
		private IItemsContainer currentItems;
		private IItemsContainer lastItems;
		private IGoState exitToState;
		private EventedProperty<bool> IsViewingDocs = new EventedProperty<bool>();
		private EventedProperty<bool> IsViewingIssueAttaches = new EventedProperty<bool>();
		public Controller()
		{
			viewer = new Viewer(Singleton<EmbeddedViewerUI>.Instance);
			viewer.OnNext += Next;
			viewer.OnPrevious += Previous;
			viewer.OnExit += Exit;
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
		}

		/// <summary>
		/// exitToState decides where Exit goes, and null makes Exit revert the feature state
		/// instead; if showing fails, it exits at once.
		/// </summary>
		public void Show(IItemsContainer items, IGoState exitToState)
		{
			this.exitToState = exitToState;
			SetThisState();
			if (!SetCurrentItemsAndShow(items))
			{
				Debug.LogError("Exception: ViewerController could not show item");
				Exit();
			}
		}

		/// <summary>
		/// Deactivates and unsubscribes the previous container, keeps it in lastItems, then
		/// activates the new one. The flags are set only when showing worked: issue items set
		/// IsViewingIssueAttaches, other items set IsViewingDocs, and null or failure clears both.
		/// </summary>
		private bool SetCurrentItemsAndShow(IItemsContainer items)
		{
			if (currentItems != null)
			{
				currentItems.OnContextChanged -= HandleChanged;
				currentItems.Deactivate();
			}
			lastItems = currentItems;
			currentItems = items;
			if (currentItems != null)
			{
				currentItems.Activate();
				currentItems.OnContextChanged += HandleChanged;
			}
			var result = ShowItems(currentItems);
			IsViewingIssueAttaches.Value = result && currentItems?.IsIssueItems() == true;
			IsViewingDocs.Value = result && currentItems?.IsIssueItems() == false;
			return result;
		}

		private void Exit()
		{
			if (exitToState != null)
			{
				exitToState.Go();
			}
			else
			{
				Singleton<FeaturesController>.Instance.RevertState(true);
			}
		}

		private void HandleChanged()
		{
			RefreshCurrentTextAndArrows();
		}

		private void RefreshCurrentTextAndArrows()
		{
			if (currentItems != null)
			{
				currentItems.GetCurrentIndex(out IndexData? data);
				viewer.RefreshNumbers(data);
				currentItems.GetNextPreviousState(out NextPrevData? previousNext);
				viewer.RefreshNextPrevious(previousNext);
			}
		}

		/// <summary>
		/// Refreshes the counters and arrows, then shows the current item; with no container or no
		/// current item, the viewer closes and false is returned.
		/// </summary>
		private bool ShowItems(IItemsContainer items)
		{
			bool result = false;
			var current = items?.GetCurrent();
			if (current != null)
			{
				RefreshCurrentTextAndArrows();
				current.ShowIn(viewer);
				result = true;
			}
			if (!result)
			{
				viewer.Close();
			}
			return result;
		}

		/// <summary>
		/// Ignores ShowItems' result, so if GetCurrent then returns null, the viewer closes without
		/// leaving the state.
		/// </summary>
		private void Next()
		{
			if (currentItems != null)
			{
				currentItems.GoNext();
				ShowItems(currentItems);
			}
		}

		private void Previous()
		{
			if (currentItems != null)
			{
				currentItems.GoPrevious();
				ShowItems(currentItems);
			}
		}

		/// <summary>
		/// The handler is detached while the state is set, so any change event raised by that
		/// assignment doesn't reach ProcessStateChanging.
		/// </summary>
		void SetThisState()
		{
			var fController = Singleton<FeaturesController>.Instance;
			fController.CurrentStateChanged -= ProcessStateChanging;
			fController.CurrentState = thisState;
			fController.CurrentStateChanged += ProcessStateChanging;
		}

		/// <summary>
		/// Message and modal boxes are ignored, so the items stay shown under them. Entering this
		/// state with nothing shown re-shows lastItems with no exit state; leaving it while showing
		/// deactivates the items but keeps them in lastItems.
		/// </summary>
		protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;

			var shouldShow = to == thisState;
			if ((currentItems != null) != shouldShow)
			{
				if (shouldShow)
				{
					Show(lastItems, null);
				}
				else
				{
					SetCurrentItemsAndShow(null);
					//We should not reset last items until Exit button pressed
				}
			}
		}
	}
} //namespace embedded_viewer
