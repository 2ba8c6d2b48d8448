/*
 * A reduced revision list that supports only selection and double click, with no toggling and no
 * Make Current action. It binds a revision holder the same way RevisionsStoryTableBase does and
 * rebuilds one RowPresenter per revision on each holder change. Callers read the chosen revision
 * through selectedRevision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;
using static ralveto.Project;

namespace RevisionStory
{
	public class RevisionsStoryTable_SelectOnly: MonoBehaviour
	{
		/// <summary>
		/// Revision item views selectors
		/// </summary>
		List<RowPresenter> presenters = new List<RowPresenter>();

		[SerializeField] public CustomHeightListBuilder5 listBuilder;
		[SerializeField] private RowView itemPrefab;
		[SerializeField] private GameObject loadingImage;

		/// <summary>
		/// holder of all revisions
		/// </summary>
		IRevisionsHolder revisionsHolder;
		string selectedRevisionId;
		bool revisionsHolderInited;
		/// <summary>
		/// Null when nothing is selected or when the selected id matches no current row; it is
		/// updated only in SelectRevision.
		/// </summary>
		public IRevision selectedRevision { get; private set; }
		public event Action<NN<IRevision>> OnRevisionDoubleClicked;

		/// <summary>
		/// Rebinds table to new revision source
		/// </summary>
		public void Refresh(IRevisionsHolder revisionsHolder)
		{
			// The previous holder is unsubscribed and deactivated first. The loading image stays
			// visible until the new holder reports it has finished.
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

		public void SelectRevision(string revisionId)
		{
			selectedRevisionId = revisionId;
			presenters.ForEach(x => x.Select(x.Guid == selectedRevisionId));
			selectedRevision = presenters.FirstOrDefault(x => x.Guid == selectedRevisionId)?.Revision;
		}

		void Awake()
		{
			listBuilder.LinkList(new ElementsHolderCustom<RowPresenter>(presenters));
			revisionsHolderInited = true;
			itemPrefab.CreatePool(1);
		}

		void HandleRevisionsChanged(bool finished)
		{
			if (finished)
				ToggleLoading(false);
			Refresh();
		}

		void Refresh()
		{
			if (revisionsHolderInited)
				listBuilder.Release();
			presenters.Clear();

			if (revisionsHolder != null)
				foreach (var revision in revisionsHolder.GetRevisions())
				{
					RowPresenter revPresenter = new RowPresenter(itemPrefab, revision, false, false);
					revPresenter.OnClick += () => ItemOnClick(revPresenter);
					var rev = revision;
					revPresenter.OnDoubleClick += () => ItemOnDoubleClick(revPresenter, rev);
					presenters.Add(revPresenter);
				}

			listBuilder.SetDirty();
			// Reapplying the remembered id after a rebuild points selectedRevision at the revision
			// behind the new row with that id, or at null if there is none.
			SelectRevision(selectedRevisionId);
			listBuilder.IsActive = revisionsHolder != null;
		}

		void ToggleLoading(bool loading)
		{
			loadingImage.SetActive(loading);
		}

		void ItemOnDoubleClick(RowPresenter revPresenter, IRevision local)
		{
			NN<IRevision>? revision1 = NN<IRevision>.TryCreate(revPresenter?.Revision);
			if (revision1 != null)
				OnRevisionDoubleClicked?.Invoke(revision1.Value);
		}

		private void ItemOnClick(RowPresenter revPresenter)
		{
			SelectRevision(revPresenter?.Guid);
		}

		void HandleIsLoadingChanged(bool loading)
		{
			loadingImage.SetActive(loading);
		}
	}
}
