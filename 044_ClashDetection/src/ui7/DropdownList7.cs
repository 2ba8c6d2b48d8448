/*
 * Runs a dropdown list whose rows are presenters. SetPresenters clears the old rows, stores each
 * new presenter in parallel lists for drawing, selection and toggling, and hands them to the list
 * builder and the optional selectable group controller. A submission comes either from the
 * controller or from a row click, which becomes a one-element index array. Both paths call the
 * external callback, collapse the list, then call the subclass hook. Input2 reaches the controller
 * through Consume and Fill, and IsActive reports the expanded state.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;
using ui6;
using UVector2 = UnityEngine.Vector2;
using UDebug = UnityEngine.Debug;

namespace ui7
{
	/// <summary>
	/// Dropdown list element.
	/// </summary>
	public class DropdownList7 : DropdownList7Base, IToggleConsumer
	{
		/// <summary>
		/// Optional. When it is unassigned, controller selection, controller submission, Consume
		/// and Fill do nothing, and row clicks are the only way to submit.
		/// </summary>
		[SerializeField] private SingleSelectableGroupController selectableGroupController;

		public event Action ResetOwner;

		private readonly List<IDrawableCustomHeight> presenters = new List<IDrawableCustomHeight>();
		private readonly List<ISelectableBehaviour> selectables = new List<ISelectableBehaviour>();
		private readonly List<ITogglable> togglables = new List<ITogglable>();
		private event Action<IEnumerable<int>> OnSubmitted;

		protected override void Awake ()
		{
			base.Awake();
			Input2.Instance.RegisterBlocker(this);

			if (selectableGroupController != null)
			{
				selectableGroupController.Submitted += OnSelectedSubmitted;
				selectableGroupController.Selected += OnSelected;
			}
		}

		public void Toggle (ITogglable presenter)
		{
			// Comparison is by reference, so only the matching presenter is turned on and every
			// other one is turned off; a presenter not in the list turns them all off.
			foreach (var togglable in togglables)
				togglable.Toggle(togglable == presenter);
		}

		public void Toggle (int index)
		{
			// Example: with four rows and index 2, only the third row is toggled on; -1 or 4 turns
			// all four off.
			for (int i = 0; i < togglables.Count; i++)
				togglables[i].Toggle(i == index);
		}

		public void SetPresenters<T> (List<T> presenters, Action<IEnumerable<int>> onSubmitted) where T : IDrawableCustomHeight, ISelectableBehaviour, IClickable, ITogglable
		{
			ClearPreviousElements();

			for (int i = 0; i < presenters.Count; i++)
			{
				T presenter = presenters[i];
				// A C# for-loop variable is shared across iterations, so capturing i directly
				// would give every handler the final count; this copy is fresh per iteration.
				int capturedIndexOfPresenter = i;
				presenter.OnClick += () => ElementClickedHandler(capturedIndexOfPresenter);

				this.presenters.Add(presenter);
				this.selectables.Add(presenter);
				this.togglables.Add(presenter);
			}

			// Assigned after ClearPreviousElements, which resets it to null.
			OnSubmitted = onSubmitted;

			if (selectableGroupController != null)
			{
				selectableGroupController.Reset();
				selectableGroupController.SetSelectables(selectables);
			}

			// The builder is released before a new holder is linked over the rebuilt presenter
			// list.
			listBuilder.Release();
			var holder = new ElementsHolderCustom<IDrawableCustomHeight>(this.presenters);
			listBuilder.LinkList(holder);

			ResetOwner?.Invoke();
		}

		protected virtual void OnSelectedSubmittedInternal (IEnumerable<int> selectableIndices)
		{
		}

		private void OnSelectedSubmitted (IEnumerable<int> selectableIndices)
		{
			// Order matters: the external callback runs first, then the list collapses, then the
			// subclass hook runs, so a hook sees the list already closed.
			OnSubmitted?.Invoke(selectableIndices);
			SetExpanded(false);
			OnSelectedSubmittedInternal(selectableIndices);
		}

		private void OnSelected (int selectedIndex)
		{
			// A negative index means nothing is selected.
			if (selectedIndex < 0)
				return;

			// Scrolls only when the selected row is out of view, so moving within the visible part
			// does not jump the list.
			if (!listBuilder.IsElemVisible(presenters[selectedIndex]))
				listBuilder.FocusOnElem(presenters[selectedIndex]);
		}

		private void ClearPreviousElements ()
		{
			// Old presenters are released before the lists are cleared.
			foreach (var presenter in presenters)
				presenter.Release();

			presenters.Clear();
			selectables.Clear();
			togglables.Clear();
			OnSubmitted = null;
		}

		private void ElementClickedHandler (int index)
		{
			OnSelectedSubmitted(new[] { index });
		}

		// Input 2

		public void Consume (IReusableData inputData)
		{
			if (selectableGroupController != null)
				selectableGroupController.Consume(inputData);
		}

		public void Fill (Input2Log log)
		{
			if (selectableGroupController != null)
				selectableGroupController.Fill(log);
		}

		public bool IsActive => IsExpanded;
	}
}
