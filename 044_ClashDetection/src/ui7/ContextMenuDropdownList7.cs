/*
 * Builds a context-menu list from option objects and runs the chosen option's Action when a
 * submission arrives. SetOptions keeps the option list and creates one presenter per option in the
 * same order, so a submitted presenter index is also an option index. Presenters are handed to the
 * base with no submit callback. Actions therefore run only through the OnSelectedSubmittedInternal
 * override, after the base has already collapsed the list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;

namespace ui7
{
	//context menu list class
	public class ContextMenuDropdownList7 : DropdownList7
	{
		[SerializeField] private ContextMenuDropdownListElement7 defaultDropdownElementPrefab;

		private List<ContextMenuDropdownListElement7Options> options;

		protected override void OnSelectedSubmittedInternal (IEnumerable<int> selectableIndices)
		{
			// A null sequence counts as empty. Only the first index is used, so a submission with
			// several indices runs one action.
			bool hasValue = selectableIndices?.Any() ?? default;
			if (hasValue)
			{
				int firstSelectedIndex = selectableIndices.First();
				options[firstSelectedIndex].Action?.Invoke();
			}
		}

		public void SetOptions (List<ContextMenuDropdownListElement7Options> options)
		{
			// The caller's list is stored by reference, so changing it later changes which action
			// a submitted index runs.
			this.options = options;

			using PooledObject<List<ContextMenuDropdownListElement7Presenter>> pooledPresenters =
				CollectionPool<List<ContextMenuDropdownListElement7Presenter>, ContextMenuDropdownListElement7Presenter>.Get(out var presenters);

			for (int i = 0; i < options.Count; i++)
			{
				ContextMenuDropdownListElement7Options option = options[i];

				// An option without its own prefab falls back to the serialized default;
				// GetPreferredWidthOfElement applies the same rule, so the measured width matches
				// the built row.
				ContextMenuDropdownListElement7 prefab = option.ElementPrefab != null
					? option.ElementPrefab
					: defaultDropdownElementPrefab;

				var presenter = new ContextMenuDropdownListElement7Presenter(option, prefab, HelperV5.UIElementHeight);
				presenter.SetInteractible(option.IsInteractible);

				presenters.Add(presenter);
			}

			// The pooled list returns to the pool when this method exits; SetPresenters copies its
			// items into its own lists, so the base keeps no reference to it.
			SetPresenters(presenters, null);
		}

		public float GetPreferredWidthOfElement (ContextMenuDropdownListElement7Options option)
		{
			return (option.ElementPrefab != null
				? option.ElementPrefab
				: defaultDropdownElementPrefab).CalculatePreferredWidth(option.Caption);
		}
	}
}
