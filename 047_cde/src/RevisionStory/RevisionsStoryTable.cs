/*
 * Shows the revisions of one sheet as a list and tracks which rows are selected and toggled.
 * Refresh binds a revision holder and shows a loading image until the holder reports it has
 * finished. Each time the holder changes, one RowPresenter is rebuilt per revision, and the
 * remembered toggled and selected ids are reapplied so those states survive the rebuild. A single
 * click selects a row, and a double click raises OnRevisionDoubleClicked. The Make Current button
 * raises OnRevisionMakeCurrent for a selected Evvirel revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;

namespace RevisionStory
{
	/// <summary>
	/// Binds the generic table to RowView as its row prefab type.
	/// </summary>
	public class RevisionsStoryTable : RevisionsStoryTableBase<RowView>
	{

	}


	/// <summary>
	/// Represents a flat list of revisions for single sheet, contains table view, click logic , callbacks
	/// </summary>
	public class RevisionsStoryTableBase<PREFAB>: MonoBehaviour, IRevisionStoryTable
		where PREFAB : RowViewBase
	{
		/// <summary>
		/// Revision item views selectors
		/// </summary>
		List<RowPresenter> presenters = new List<RowPresenter>();

		[SerializeField] public CustomHeightListBuilder5 listBuilder;
		[SerializeField] private PREFAB itemPrefab;
		[SerializeField] private Button makeCurrentButton;
		[SerializeField] private GameObject loadingImage;

		/// <summary>
		/// holder of all revisions
		/// </summary>
		IRevisionsHolder revisionsHolder;
		/// <summary>
		/// Two ids can highlight rows at once: a row is toggled when its Guid equals either
		/// toggledRevisionId or toggleAuxRevision.
		/// </summary>
		string toggledRevisionId;
		string toggleAuxRevision;
		string selectedRevisionId;
		/// <summary>
		/// Set in Awake after the list is linked; until then Refresh does not release the list
		/// builder.
		/// </summary>
		bool revisionsHolderInited;

		public event Action<NN<IRevision>> OnRevisionDoubleClicked;
		public event Action<NN<IEvvirelSheetRevizion>> OnRevisionMakeCurrent;

		/// <summary>
		/// Rebinds table to new revision source
		/// </summary>
		public void Refresh(IRevisionsHolder revisionsHolder)
		{
			// The old holder is unsubscribed and deactivated before the swap, so its later changes
			// can no longer rebuild this table. Passing null leaves the table empty and inactive.
			ToggleLoading(false);
			if (this.revisionsHolder != null)
			{
				this.revisionsHolder.OnChanged -= HandleRevisionsChanged;
				this.revisionsHolder.Deactivate();
			}

			this.revisionsHolder = revisionsHolder;
			if (this.revisionsHolder != null)
			{
				this.revisionsHolder.OnChanged += HandleRevisionsChanged;
				ToggleLoading(true);
				this.revisionsHolder.LoadOnce();
			}

			Refresh();
		}

		public void ToggleRevision(string revisionId)
		{
			toggledRevisionId = revisionId;
			presenters.ForEach(x => x.Toggle(x.Guid == toggleAuxRevision || x.Guid == toggledRevisionId));
		}

		public void ToggleAuxRevision(string revisionId)
		{
			toggleAuxRevision = revisionId;
			presenters.ForEach(x => x.Toggle(x.Guid == toggleAuxRevision || x.Guid == toggledRevisionId));
		}

		protected virtual void Awake()
		{
			listBuilder.LinkList(new ElementsHolderCustom<RowPresenter>(presenters));
			revisionsHolderInited = true;
			makeCurrentButton.onClick.AddListener(MakeCurrent);
		}

		/// <summary>
		/// Each change rebuilds every row; the loading image is hidden only when the holder reports
		/// it has finished.
		/// </summary>
		void HandleRevisionsChanged(bool finished)
		{
			if (finished)
				ToggleLoading(false);
			Refresh();
		}

		void ToggleLoading(bool loading)
		{
			loadingImage.SetActive(loading);
		}

		public void SelectRevision(string revisionId)
		{
			selectedRevisionId = revisionId;
			presenters.ForEach(x => x.Select(x.Guid == revisionId));

			// Visibility and interactability are recomputed on every selection, including the one
			// that ends each Refresh.
			makeCurrentButton.gameObject.SetActive(MakeCurrentVisible());
			makeCurrentButton.interactable = MakeCurrentCanExecute();
		}

		/// <summary>
		/// Rows are rebuilt from scratch. An id whose revision no longer exists matches no row,
		/// which leaves nothing toggled or selected for it.
		/// </summary>
		void Refresh()
		{
			if (revisionsHolderInited)
				listBuilder.Release();

			presenters.Clear();

			if (revisionsHolder != null)
				foreach (var revision in revisionsHolder.GetRevisions())
				{
					var revPresenter = new RowPresenter(itemPrefab, revision, false, false);
					revPresenter.OnClick += () => ItemOnClick(revPresenter);
					var rev = revision;
					revPresenter.OnDoubleClick += () => ItemOnDoubleClick(revPresenter, rev);
					presenters.Add(revPresenter);
				}

			listBuilder.SetDirty();
			ToggleRevision(toggledRevisionId);
			SelectRevision(selectedRevisionId);

			listBuilder.IsActive = revisionsHolder != null;
		}

		void ItemOnDoubleClick(RowPresenter revPresenter, IRevision rev)
		{
			if (OnRevisionDoubleClicked != null)
			{
				// CDE revisions and Evvirel revisions are counted under different statistics
				// before the event is raised.
				NN<IRevision>? revision1 = NN<IRevision>.TryCreate(revPresenter?.Revision);
				if (revision1 != null)
				{
					//Stats
					if (!revision1.Value.nn.IsEvvirelSheetRevizion)
						Statistics.AddStat(vim.StatActionType.loadFileFromCDERevisionStory);
					else
						Statistics.AddStat(vim.StatActionType.loadFileFromCDERevisionStoryRow);

					OnRevisionDoubleClicked(revision1.Value);
				}
			}
		}

		private void ItemOnClick(RowPresenter revPresenter)
		{
			SelectRevision(revPresenter?.Guid);
		}

		void MakeCurrent()
		{
			if (OnRevisionMakeCurrent != null && !string.IsNullOrEmpty(selectedRevisionId))
			{
				// The event fires only when a row with the selected id exists and yields a
				// non-null Evvirel revision wrapper.
				var revObj = GeneralHelper.CreateNN(presenters.Find(x => x.Guid == selectedRevisionId)?.Revision?.GetEvvirelSheetRevizion());
				if (revObj != null)
					OnRevisionMakeCurrent?.Invoke(revObj.Value);
			}
		}

		bool MakeCurrentVisible()
		{
			var rev = presenters.FirstOrDefault(x => x.Guid == selectedRevisionId);
			if (rev != null && rev.Revision.IsEvvirelSheetRevizion)
			{
				// Make Current is hidden for the first Evvirel row in list order. For example,
				// with rows E1, C1 and E2, selecting E1 hides the button and selecting E2 shows
				// it; C1 never shows it.
				var isLast = presenters.Find(p => p.Revision.IsEvvirelSheetRevizion) == rev;
				return !isLast;
			}
			return false;
		}

		bool MakeCurrentCanExecute()
		{
			if (!MakeCurrentVisible())
				return false;

			var rev = presenters.FirstOrDefault(x => x.Guid == selectedRevisionId);
			if (rev != null && rev.Revision != null && rev.Revision.IsEvvirelSheetRevizion)
			{
				var doc = rev.Revision.GetEvvirelSheetRevizion().GetSheetDocument();
				// Beyond being visible, the action needs project change operations enabled and the
				// REVERT_REVISION right on the row's sheet document.
				return !LoadedProject.AllChangeOperationsDisabled() && SheetsHelper.HasActionRights(doc, SheetsHelper.eSheetActions.REVERT_REVISION);
			}
			return false;
		}
	}
}
