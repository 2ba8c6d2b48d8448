/*
 * Keeps a gallery of the loaded project's video tracks as a list of presenters, ordered by the
 * chosen sort, and drives VideoGalleryView from that list. Tracks come in through Show, which adds
 * all project tracks, and through the project's add event. They leave through the remove, close
 * and delete paths. The search filter only flags presenters as filtered and never removes them,
 * and the sort choice is saved to PlayerPrefs. The constructor restores the sort before it hooks
 * SortingType.OnChanged, and Dispose has to run to unhook the project, web, language, resolution
 * and view events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux.Extensions;
using ui7;
using UnityEngine;
using vim;
using vim.AppOp;
using static ralveto.Project;
using ralveto;
using aux;
using application.logic;
using ui.screens.gallery.mvc;
using UserDecisionEnum = @async.UserDecisionEnum;

namespace CyteMex
{
    public sealed class VideoGalleryController : IDisposable
    {
        /// <summary>
        /// Default and Recent share the value 0, so ByName is 1; this int is what PlayerPrefs
        /// stores under ORDER_BY_KEY.
        /// </summary>
        public enum SortingTypeEnum
        {
            Default = 0,
            Recent = 0,

            ByName,
        }

        /// <summary>
        /// Default and Common share the value 0 and SelectMode is 1; SelectMode is the state in
        /// which the view shows the selection sub-toolbar with the delete button.
        /// </summary>
        public enum ToolbarStateEnum
        {
            Default = 0,
            Common = 0,

            SelectMode,
        }

        private const string ORDER_BY_KEY = "VideoGallery.OrderBy";

        /// <summary>
        /// Gets the search field's text through searchRequest and raises OnFilterChanged, which
        /// re-checks every presenter in the constructor's handler.
        /// </summary>
        private readonly Filter<string> filterController = new FilterImpl<string>();
        private readonly SearchRequest6<string> searchRequest;
        /// <summary>
        /// Stays ordered by CurrentNodeComparer because AddVideo inserts by binary search and a
        /// sort change re-sorts it; the view is given this list in the constructor.
        /// </summary>
        private readonly List<VideoGridItemPresenter> presenters = new List<VideoGridItemPresenter>();

        /// <summary>
        /// Changing it saves the choice, re-sorts presenters and repositions items through the
        /// handler set in the constructor.
        /// </summary>
        private readonly IEventedProperty<SortingTypeEnum> SortingType = new EventedProperty<SortingTypeEnum>(SortingTypeEnum.Default);
        /// <summary>
        /// Changing it redraws items with select mode on or off and switches the sub-toolbars.
        /// </summary>
        private readonly EventedProperty<ToolbarStateEnum> ToolbarState = new EventedProperty<ToolbarStateEnum>(ToolbarStateEnum.Default);

        private static VideoGalleryView View => Singleton<VideoGalleryView>.Instance;
        private VideoItemGridView ItemPrefab => View.ItemGridViewPrefab;
        private static bool IsViewVisible
        {
            get => View.IsVisible;
            set => View.IsVisible = value;
        }

        /// <summary>
        /// Tracks of presenters not hidden by the filter, in the current sort order, passed to the
        /// full view screen when an item is clicked.
        /// </summary>
        private List<Track> FilteredItemData => presenters
            .FindAll(presenter => !presenter.isFiltered)
            .SelectToList(presenter => presenter.Data);

        /// <summary>
        /// The comparer of the chosen SortingType (by name, or the newest track first), used by both
        /// the sort and the BinarySearch inserts, so the list stays ordered by one rule.
        /// </summary>
        private IComparer<VideoGridItemPresenter> CurrentNodeComparer => SortingType.Value == SortingTypeEnum.ByName
            ? CaptionComparer.Instance
            : RecentComparer;

        /// <summary>
        /// Newest track first (arguments swapped for descending order); equal dates keep caption order.
        /// </summary>
        private static readonly IComparer<VideoGridItemPresenter> RecentComparer = Comparer<VideoGridItemPresenter>.Create((x, y) =>
        {
            // A null Data or created value counts as DateTime.MinValue, so undated items sort
            // after every dated one.
            var compareResult = (y.Data?.created ?? DateTime.MinValue).CompareTo(x.Data?.created ?? DateTime.MinValue);
            return compareResult != 0 ? compareResult : CaptionComparer.Instance.Compare(x, y);
        });

        public VideoGalleryController()
        {
            // The view builds its row holder around this list, which is still empty here; AddVideo
            // fills it later.
            View.SetPresenters(presenters);

            searchRequest = new StringFilterRequest6(View.SearchView, 0);
            filterController.ConnectRequest(searchRequest);

            // Runs before the OnChanged handler below is attached, so restoring the sort neither
            // saves it again nor sorts the still-empty list.
            RestoreDataFromUserDefaults();

            Subscribe();

            filterController.OnFilterChanged += () =>
            {
                // Each presenter is checked against the new filter text; filtered ones stay in the
                // list and only their isFiltered flag changes.
                presenters.ForEach(node => node.isFiltered = IsNodeFiltered(node));
                RefreshElementPositions();
            };

            SortingType.OnChanged += _ =>
            {
                StoreDataInUserDefaults();
                // Re-sorting keeps the list valid for the BinarySearch in AddVideo, which needs it
                // ordered by the current comparer.
                presenters.Sort(CurrentNodeComparer);
                RefreshElementPositions();
            };

            ToolbarState.OnChanged += _ =>
            {
                RefreshListItemsAndActivityIndicator();
                RefreshToolbar();
            };
        }

        /// <summary>
        /// Hides first, which also disposes the view's row holder, then detaches every handler
        /// Subscribe attached, releases the search request, disposes each presenter and saves the
        /// sort choice.
        /// </summary>
        public void Dispose()
        {
            Hide();
            Unsubscribe();
            filterController.DisconnectRequest(searchRequest);
            searchRequest.Dispose();
            ClearPresenters();

            StoreDataInUserDefaults();
        }

        private void Subscribe()
        {
            ProjectManager.Instance.Prj4_AddedDocuments += HandleAddDocuments;
            ProjectManager.Instance.Prj4_RemovedDocuments += HandleRemoveDocuments;
            ProjectManager.Instance.Prj4_ClosedDocuments += HandleCloseDocuments;
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshListItemsAndActivityIndicator;
            amazon.lib.Web.OnConnectionChanged += HandleInternetConnectionChanged;
            Events.Subscribe<ResolutionChange>(HandleResolutionWasChanged);
            SubscribeToView();
        }

        private void Unsubscribe()
        {
            ProjectManager.Instance.Prj4_AddedDocuments -= HandleAddDocuments;
            ProjectManager.Instance.Prj4_RemovedDocuments -= HandleRemoveDocuments;
            ProjectManager.Instance.Prj4_ClosedDocuments -= HandleCloseDocuments;
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshListItemsAndActivityIndicator;
            amazon.lib.Web.OnConnectionChanged -= HandleInternetConnectionChanged;
            Events.Unsubscribe<ResolutionChange>(HandleResolutionWasChanged);
            UnsubscribeFromView();
        }

        private void SubscribeToView()
        {
            View.OnSortByChanged += SetSorting;
            View.OnSelectModeChanged += HandleOnSelectModeChanged;
            View.OnDeleteClicked += HandleDeleteButtonAsync;
            View.OnCloseButtonClicked += HandleCloseButton;
        }

        private void UnsubscribeFromView()
        {
            View.OnSortByChanged -= SetSorting;
            View.OnSelectModeChanged -= HandleOnSelectModeChanged;
            View.OnDeleteClicked -= HandleDeleteButtonAsync;
            View.OnCloseButtonClicked -= HandleCloseButton;
        }

        /// <summary>
        /// RequestAllVideos adds only tracks whose UUID is not already present, so calling Show
        /// again does not duplicate items.
        /// </summary>
        public void Show()
        {
            IsViewVisible = true;
            View.ForceRebuildLayout();
            RequestAllVideos();
            Refresh();
        }

        public void Hide()
        {
            IsViewVisible = false;
        }

        /// <summary>
        /// Does nothing while hidden; Show sets visibility before calling it.
        /// </summary>
        private void Refresh()
        {
            if (!IsViewVisible)
            {
                return;
            }

            RefreshToolbar();
            RefreshListItemsAndActivityIndicator();
        }

        private void RefreshToolbar()
        {
            View.RefreshToolbar(SortingType.Value);
            View.RefreshToolbar(ToolbarState.Value);
            // With zero selected the view makes the delete button passive.
            int selectedItemsCount = presenters.Count(presenter => presenter.IsSelected == true);
            View.RefreshSelectionToolbar(selectedItemsCount);
        }

        private void RefreshActivityIndicator(bool isRequestActive)
        {
            View.RefreshActivityIndicator(isRequestActive);
        }

        private void RefreshElementPositions()
        {
            View.RefreshElementPositions();
        }

        private void RefreshScroll()
        {
        }

        /// <summary>
        /// Positions are rearranged first, then each presenter redraws for the current select mode;
        /// IsDocumentsRequestActive is always false, so the indicator is stopped.
        /// </summary>
        private void RefreshListItemsAndActivityIndicator()
        {
            RefreshElementPositions();
            var isSelectModeActive = ToolbarState.Value == ToolbarStateEnum.SelectMode;

            presenters.ForEach(n => n.RefreshView(isSelectModeActive));
            RefreshActivityIndicator(IsDocumentsRequestActive);
        }

        private void HandleCloseButton()
        {
            // With tracks present the previous screen state is restored; with none the app goes
            // straight to the scene screen.
            if(presenters.Count > 0)
            {
                FeaturesController.Instance.RevertState(true);
            }
            else
            {
                FeaturesController.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
            }
        }

        private void HandleInternetConnectionChanged(bool _)
        {
            Refresh();
        }

        private void HandleResolutionWasChanged(ResolutionChange _)
        {
            RefreshElementPositions();
        }

        private void ProcessClick(Track item)
        {
            var videoId = item.UUID;
            // The full view gets the clicked UUID, the unfiltered tracks in gallery order, and
            // whether a filter is active.
            Singleton<VideoTrackFullViewScreen>.Instance.Show(videoId, FilteredItemData, filterController.IsActive);
        }

        private async void HandleDeleteButtonAsync()
        {
            // The selection is captured before awaiting; afterwards the toolbar returns to
            // Default, which through ToolbarState.OnChanged redraws items and toolbars, and
            // Refresh repeats that when visible.
            var itemsToDelete = presenters.FindAll(presenter => presenter.IsSelected == true);
            await DeleteSelectedItems(itemsToDelete);
            ToolbarState.Value = ToolbarStateEnum.Default;
            Refresh();
        }

        private async System.Threading.Tasks.Task DeleteSelectedItems(IReadOnlyList<VideoGridItemPresenter> items)
        {
            // A null or empty selection returns without asking the user.
            if ((items?.Count ?? 0) <= 0)
            {
                return;
            }

            var messageString = string.Format(UserText.reallyDeleteGroup, items?.Count);
            var result = await SingletonShared<IMessageBoxAsync>.Instance.ShowConfirmation(messageString, UserText.OK, UserText.Cancel);
            // Only an explicit No aborts; any other decision goes on to delete.
            if (result == UserDecisionEnum.No)
            {
                return;
            }

            var fails = new List<VideoGridItemPresenter>();

            // Each track removes itself; on success its presenter is disposed and dropped,
            // otherwise it stays and is collected for the error. Example: three selected and one
            // fails leaves one presenter and reports its caption.
            foreach (var item in items)
            {
                var isRemoved = item.Data.Remove();
                if (isRemoved)
                {
                    RemovePresenter(item);
                    continue;
                }

                fails.Add(item);
            }

            if (fails.Count > 0)
            {
                var itemsString = ListUtil.FormStringWithQuotes(fails.Select(presenter => presenter.Caption));
                var messageError = string.Format("Full.VideoGallery.DeleteOperation.CantDeleteError.Message".LocalizeString(), itemsString);
                await SingletonShared<IMessageBoxAsync>.Instance.ShowError(messageError, UserText.OK);
            }
        }

        private void SetSorting(SortingTypeEnum value)
        {
            SortingType.Value = value;
        }

        private void HandleOnSelectModeChanged(bool isSelectMode)
        {
            ToolbarState.Value = isSelectMode ? ToolbarStateEnum.SelectMode : ToolbarStateEnum.Default;
        }

        private bool IsNodeFiltered(VideoGridItemPresenter node)
        {
            var data = node.Data;
            if (data == null)
            {
                return true;
            }
            // A presenter with no track is always filtered; otherwise it is filtered only while a
            // filter is active and neither its caption nor its UUID passes.
            return filterController.IsActive && !filterController.PassFilter(node.Caption) && !filterController.PassFilter(data.UUID);
        }

        private bool IsDocumentsRequestActive => false;

        private void RequestAllVideos()
        {
            var videos = LoadedProject.Instance?.GetTracks();
            if (videos is null)
            {
                return;
            }

            videos.ForEach(video => AddVideo(video));
        }

        private void HandleAddDocuments(List<IDocument> items)
        {
            // FindAll is used for its side effect: AddDocument inserts each Track, and the result
            // holds only those actually added, so the view refreshes only when something changed.
            var addedDocuments = items?.FindAll(AddDocument);
            if (addedDocuments?.Count > 0)
            {
                RefreshListItemsAndActivityIndicator();
                RefreshScroll();
            }
        }

        private void HandleRemoveDocuments(List<IDocument> items)
        {
            var removedDocuments = items?.FindAll(RemoveDocument);
            if (removedDocuments?.Count > 0)
            {
                RefreshListItemsAndActivityIndicator();
            }
        }

        private void HandleCloseDocuments(List<IDocument> items)
        {
            // Every presenter is disposed and dropped, whichever documents were closed; the view
            // is not refreshed here.
            ClearPresenters();
        }

        private bool AddDocument(IDocument document)
        {
            var asVideo = document as Track;
            return AddVideo(asVideo);
        }

        private bool AddVideo(Track data)
        {
            if(data is null)
            {
                return false;
            }

            // A known UUID is rejected, so each track appears once.
            var node = FindPresenter(data.UUID);
            if (node != null)
            {
                return false;
            }

            node = CreateAndInitializePresenter(data);
            // BinarySearch returns the complement of the insertion point when no equal item
            // exists, so -3 becomes index 2; on an equal item its index is used and the new one
            // goes before it.
            var insertPositionIndex = presenters.BinarySearch(node, CurrentNodeComparer);
            if (insertPositionIndex < 0)
            {
                insertPositionIndex = ~insertPositionIndex;
            }
            presenters.Insert(insertPositionIndex, node);
            return true;
        }

        private bool RemoveDocument(IDocument document)
        {
            var asVideo = document as Track;
            // A non-Track, or a track with a null or empty UUID, finds no presenter and returns
            // false.
            var node = FindPresenter(asVideo?.UUID);

            if (node == null)
            {
                return false;
            }

            RemovePresenter(node);
            return true;
        }

        private VideoGridItemPresenter FindPresenter(string id)
        {
            if(string.IsNullOrEmpty(id))
            {
                return null;
            }
            return presenters.Find(presenter => presenter.Data?.UUID == id);
        }

        private VideoGridItemPresenter CreateAndInitializePresenter(Track item)
        {
            var node = new VideoGridItemPresenter(item, ItemPrefab);
            // The filter state is set at creation so that tracks added during an active search
            // follow it.
            node.isFiltered = IsNodeFiltered(node);
            node.OnClicked += () => ProcessClick(node.Data);
            // Selection changes refresh the toolbar, so the delete button follows the selected
            // count.
            node.IsSelected.OnChanged += _ => RefreshToolbar();

            return node;
        }

        private void RemovePresenter(VideoGridItemPresenter node)
        {
            // Disposed before removal; ClearPresenters does the same for all presenters at once.
            node.Dispose();
            presenters.Remove(node);
        }

        private void ClearPresenters()
        {
            presenters.ForEach(presenter => presenter.Dispose());
            presenters.Clear();
        }

        private void StoreDataInUserDefaults()
        {
            PlayerPrefs.SetInt(ORDER_BY_KEY, (int)SortingType.Value);
            PlayerPrefs.Save();
        }

        private void RestoreDataFromUserDefaults()
        {
            // Reads the int saved by StoreDataInUserDefaults, or -1 if the key is absent, and
            // converts it with Default as the second argument.
            var sortTypeRaw = PlayerPrefs.GetInt(ORDER_BY_KEY, -1);
            SortingType.Value = EnumUtil.FromInt(sortTypeRaw, SortingTypeEnum.Default);
        }
    }
}
