/*
 * Presents a condition that refers to a search set. Refresh resolves the condition's reference to
 * a loaded MarkerSearchSet by GUID, then derives a title and a status caption from it. Those
 * captions drive both the view and the blocker errors. The height is fixed from the prefab, and
 * GetCondition returns the stored SetCondition itself.
 */
using System;
using vim;

namespace FindItems {
	public class SearchSetConditionPresenter :
		BaseSingleConditionPresenter<SearchSetConditionView, FindItemsSettingsDropdown> {

		public event Action OnTestSelectionRequested;

		public ralveto.Project.Props5.Search.SetCondition SetCondition { get; private set; }

		private MarkerSearchSet cachedMss;
		private string titleCaption;
		private string statusCaption;

		/// <summary>
		/// Treated as Missing whenever no loaded set was resolved.
		/// </summary>
		private MarkerSearchSet.SearchSetStatus statusEnum =>
			cachedMss?.Status ?? MarkerSearchSet.SearchSetStatus.Missing;

		public SearchSetConditionPresenter(SearchSetConditionView prefab, bool isInGroup) : base(prefab, isInGroup) {
			height = prefab.Height;
		}

		/// <summary>
		/// Only the Deleted and Missing statuses block; the stored status caption is the message.
		/// </summary>
		public override void GetBlockerErrors(System.Collections.Generic.List<string> errorOutputList) {
			if (statusEnum == MarkerSearchSet.SearchSetStatus.Deleted ||
			    statusEnum == MarkerSearchSet.SearchSetStatus.Missing) {

				errorOutputList.Add(statusCaption);
			}
		}

		public void Refresh(ralveto.Project.Props5.Search.SetCondition setCondition) {
			SetCondition = setCondition;
			var setRef = SetCondition?.Ref;
			// Find is available unless the condition is null or it has neither an embedded set nor
			// a Ref. A condition with a set but no Ref is still available.
			SetIsFindAvailable(!(setCondition == null ||
									(setCondition.set == null && setRef == null)));

			// Without a Ref, nothing is looked up, so the status falls to Missing and the caption
			// becomes the localized missing text.
			cachedMss = setRef != null ? vim.Marker.api.SearchSets.GetLoaded(setRef.GUID) : null;
			titleCaption = HelperV5.TryGetSearchSetDisplayName(cachedMss, setRef);
			statusCaption = cachedMss == null ?
				string.Format(aux.UserText.GetLocalizedString("Search Set \"{0}\" is missing."), titleCaption) :
				HelperV5.searchSetStatusUtil.GetNodeStatusString(cachedMss);

			RefreshView();
		}

		protected override void RefreshView() {
			base.RefreshView();
			if (IsViewExist) {
				View.Refresh(titleCaption, statusCaption);
			}
		}

		protected override void SubscribeForView() {
			base.SubscribeForView();
			View.OnTestSelectionClick += View_OnTestSelectionClick;
		}

		protected override void UnsubscribeFromView() {
			base.UnsubscribeFromView();
			View.OnTestSelectionClick -= View_OnTestSelectionClick;
		}

		protected override ralveto.Project.Props5.Search.Condition GetCondition() {
			return SetCondition;
		}

		private void View_OnTestSelectionClick() {
			OnTestSelectionRequested?.Invoke();
		}

		public override IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner) {
			return cloner.Clone(this);
		}
	}
}
