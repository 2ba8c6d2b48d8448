/*
 * Keeps a sorted, filtered list of project presenters in step with ProjectManager and redraws the
 * gallery through abstract hooks that subclasses implement. Added projects are inserted into nodes
 * by binary search under the current comparer. Removed projects are disposed and dropped, and
 * changed projects are moved and refiltered. The search filter and the stored sort order recompute
 * the visibility flags and the order. Show starts a cancellable background request for the project
 * list and refreshes, Hide cancels that request, and Refresh does nothing while the view is
 * hidden. Dispose hides the view, detaches every handler that Subscribe attached, disposes the
 * presenters and saves the sort order.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using ralveto.Utility;
using ralveto;
using JetBrains.Annotations;
using static amazon.lib.RevisionControl;
using System.Threading;
using licenses;
using amazon.lib;
using System.Threading.Tasks;
using Localization;
using Web = amazon.lib.Web;

namespace Evvirel
{
    public abstract class ProjectGalleryControllerBase : IDisposable
    {
        /// <summary>
        /// Default and Recent are the same value 0, so any value other than ByName sorts by date.
        /// </summary>
        public enum SortingTypeEnum : int {
            Default = 0,
            Recent = 0,
            ByName = 1
        }

        /// <summary>
        /// PlayerPrefs key under which the sort order is stored as an int.
        /// </summary>
        private const string ORDER_BY_KEY = "ProjectGallery.OrderBy";

        protected readonly Filter<string> filterController = new FilterImpl<string>();

        // The list of projects as viewed to the user
        protected readonly List<IProjectGalleryItemPresenter> nodes = new List<IProjectGalleryItemPresenter>();

        private readonly SearchRequest6<string> searchRequest;

        public readonly IEventedProperty<SortingTypeEnum> SortingType = new EventedProperty<SortingTypeEnum>(SortingTypeEnum.Default);

        /// <summary>
        /// Token for the background project-list request; Hide cancels it and Show replaces it once
        /// it has been cancelled.
        /// </summary>
        private CancellationTokenSource rebuildCanceletionSource = new CancellationTokenSource();

        protected ProjectGalleryControllerBase([NotNull] SimpleFilterViewImpl6 searchView)
        {
            searchRequest = new StringFilterRequest6(searchView);
            filterController.ConnectRequest(searchRequest);

            // The sort order is restored before HandleSortingTypeChanged is attached, so restoring
            // it neither resorts the list nor saves the value.
            RestoreDataFromUserDefaults();

            Subscribe();
            filterController.OnFilterChanged += HandleFilterChanged;
            SortingType.OnChanged += HandleSortingTypeChanged;

            // Runs once with the current loaded project, and it refreshes only if the view is
            // already visible.
            HandleLoadedProjectChanged(from: null, to: LoadedProject.Instance);
        }

        public virtual void Dispose()
        {
            // Hide runs first, so the background request's token is cancelled before its source is
            // disposed; the sort order is saved last.
            Hide();
            Unsubscribe();
            filterController.DisconnectRequest(searchRequest);
            searchRequest.Dispose();
            rebuildCanceletionSource.Dispose();
            ClearNodes();
            StoreDataInUserDefaults();
        }

        protected virtual void Subscribe()
        {
            ProjectManager.Instance.AddedProjects += AddHandler;
            ProjectManager.Instance.RemovedProjects += RemoveHandler;
            ProjectManager.Instance.ChangedProjects += ChangeHandler;
            ProjectManager.Instance.IsProjectRequestActive.OnChanged += RefreshActivityIndicator;
            LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshListItemsAndActivityIndicator;
            Web.OnConnectionChanged += HandleInternetConnectionChanged;
            RevisionControl.OnCurrentUserLogin += Refresh;
            RevisionControl.OnCurrentUserLogout += ResetSearchRequest;
            LicensesHelper.Instance.OnLicenseStateWasChanged += LicenseDidChange;
            Events.Subscribe<ResolutionChange>(HandleResolutionWasChanged);
        }

        protected virtual void Unsubscribe()
        {
            ProjectManager.Instance.AddedProjects -= AddHandler;
            ProjectManager.Instance.RemovedProjects -= RemoveHandler;
            ProjectManager.Instance.ChangedProjects -= ChangeHandler;
            ProjectManager.Instance.IsProjectRequestActive.OnChanged -= RefreshActivityIndicator;
            LoadedProject.OnProjectWasChanged -= HandleLoadedProjectChanged;
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshListItemsAndActivityIndicator;
            Web.OnConnectionChanged -= HandleInternetConnectionChanged;
            RevisionControl.OnCurrentUserLogin -= Refresh;
            RevisionControl.OnCurrentUserLogout -= ResetSearchRequest;
            LicensesHelper.Instance.OnLicenseStateWasChanged -= LicenseDidChange;
            Events.Unsubscribe<ResolutionChange>(HandleResolutionWasChanged);
        }

        public void Show()
        {
            // A source cancelled by Hide can't be reused, so a new one is created; the first Show
            // uses the source created with the field.
            if (rebuildCanceletionSource.IsCancellationRequested)
                rebuildCanceletionSource = new CancellationTokenSource();
            RunProjectsBuilderWorker();

            IsViewVisible = true;
            // IsViewVisible is set before this call, so the visibility check inside Refresh
            // passes.
            Refresh();
        }

        public void Hide()
        {
            IsViewVisible = false;
            // Show replaces the cancelled token source, so the background request started by a
            // later Show gets a fresh token.
            rebuildCanceletionSource?.Cancel();
        }

        protected void Refresh()
        {
            if (!IsViewVisible)
                return;

            RefreshToolbar();
            RefreshAuthWarning();
            RefreshListItemsAndActivityIndicator();
        }

        private void RefreshListItemsAndActivityIndicator()
        {
            // Positions are recomputed before each presenter redraws, and the activity indicator
            // receives the current request state.
            RefreshElementPositions();
            nodes.ForEach(node => node.RefreshView());
            RefreshActivityIndicator(ProjectManager.Instance.IsProjectRequestActive.Value);
        }

        protected abstract bool IsViewVisible { get; set; }
        private void HandleInternetConnectionChanged(bool isConnected)
        {
            // Reconnecting rebuilds the list, while losing the connection only refreshes.
            if (isConnected) ForceRebuildProjectList();
            Refresh();
        }

        private async void HandleResolutionWasChanged(ResolutionChange resolutionChange)
        {
            // Repositioning is deferred past two Task.Yield continuations instead of running
            // inside the event callback.
            await Task.Yield();
            await Task.Yield();
            RefreshElementPositions();
        }

        protected virtual void HandleLoadedProjectChanged([CanBeNull] Project from, [CanBeNull] Project to)
        {
            if (!IsViewVisible) return;
            Refresh();
        }

        private void LicenseDidChange(LicensesHelper.LicenseStateEnum from, LicensesHelper.LicenseStateEnum to)
        {
            Refresh();
        }

        protected abstract void RefreshAuthWarning();
        protected abstract void RefreshToolbar();
        protected abstract void RefreshActivityIndicator(bool isRequestActive);

        private async void ProcessSync(ProjectItem item)
        {
            // Nothing happens unless the subclass's decision returns true.
            var isGoingToBeSynced = await RequestProjectSyncDecision(item);
            if (!isGoingToBeSynced)
                return;

            var title = item.Title;
            // The reopen uses the application token, so Hide does not cancel it.
            var result = await ProjectOpener.Instance.ReopenSceneAndMarkersAsync(title, item.Reference, externalToken: ProjectHelperShared.ApplicationCancellationToken);
            // Any result other than success or cancel is logged as FAILED.
            var syncResultText = result switch
            {
                Result.SUCCEESS => "SUCCESSFUL",
                Result.CANCELED => "CANCELED",
                _ => "FAILED"
            };

            Debug.Log($"Sync project: {title} was {syncResultText}");
        }
        protected abstract Task<bool> RequestProjectSyncDecision(ProjectItem item);


        protected abstract void RefreshElementPositions();

        private void ResetSearchRequest(bool isLoggedOut)
        {
            // The login-state argument is ignored, and every logout clears the search.
            searchRequest.ResetRequest();
        }

        protected void SetSorting(SortingTypeEnum value)
        {
            SortingType.Value = value;
        }

        /// <summary>
        /// True means the node is hidden. Null data or a failed type filter hides it; with an
        /// active search, it is hidden only when neither its title nor its id passes. For example,
        /// if the title passes but the id doesn't, the node stays visible.
        /// </summary>
        private bool IsNodeFiltered(IProjectGalleryItemPresenter node)
        {
            var projectItem = node.Data;
            if (projectItem is null) {
                return true;
            }

            if (!PassTypeFilter(projectItem)) {
                return true;
            }

            return filterController.IsActive
                   && !filterController.PassFilter(projectItem.Title)
                   && !filterController.PassFilter(projectItem.Id);
        }

        protected abstract bool PassTypeFilter(ProjectItem item);

        protected void ClearNodes()
        {
            // Each presenter is disposed before the list is emptied.
            nodes.ForEach(n => n.Dispose());
            nodes.Clear();
        }

        protected IProjectGalleryItemPresenter FindNode(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            // Matches on Data.Id, and nodes whose Data is null never match.
            return nodes.Find(node => node.Data?.Id == id);
        }

        protected IProjectGalleryItemPresenter CreateAndInitializePresenter(ProjectItem project)
        {
            var node = CreatePresenter(project);
            // The filter flag is set before the node is inserted. The handlers below read
            // node.Data at click time, so they see data that ChangeHandler replaces later.
            node.isFiltered = IsNodeFiltered(node);
            node.OnClicked += () => ProcessClick(node.Data);
            node.OnInfoClicked += () => SingletonShared<IPlatformSpecific>.Instance.ShowProjectInfo(node.Data);
            node.OnCloudUploadClicked += () => ProcessSync(node.Data);
            return node;
        }
        private bool AddHandler(ProjectItem project)
        {
            // Null projects and ids already in the list are skipped; the return value says whether
            // a node was inserted.
            if (project is null)
                return false;

            var existingPresenter = FindNode(project.Id);
            if (existingPresenter != null)
                return false;


            var node = CreateAndInitializePresenter(project);
            // Keeps nodes sorted by the current comparer. A miss returns the complement of the
            // insertion point, so -3 becomes ~(-3) = 2; a hit inserts at the index of the equal
            // node.
            var addingPosition = nodes.BinarySearch(node, CurrentNodeComparer);

            if (addingPosition < 0) {
                addingPosition = ~addingPosition;
            }

            nodes.Insert(addingPosition, node);
            return true;
        }

        private void AddHandler(IReadOnlyList<ProjectItem> projects)
        {
            // Each project goes through the single-item overload, which drops nulls and
            // duplicates; the list refresh and the scroll refresh run once after the whole batch.
            projects.ForEach(project =>
            {
                AddHandler(project);
            });

            RefreshListItemsAndActivityIndicator();
            RefreshScroll();
        }

        protected abstract void RefreshScroll();

        private void RemoveHandler(List<ProjectItem> projects)
        {
            foreach (var project in projects) {
                // Projects with no matching node are logged and skipped.
                var node = FindNode(project.Id);
                if (node == null) {
                    Debug.LogWarning("Can't find and remove project from gallery: " + project.Id + ", Title: " + project.Title);
                    continue;
                }

                RemoveFromCollection(node);
            }

            RefreshListItemsAndActivityIndicator();
        }

        /// <returns>validate needRebuild</returns>
        private bool ChangeHandler(ProjectItem project)
        {
            var node = FindNode(project.Id);
            if (node is null) {
                // A cloud project with a cache and no node under its id may be listed under its
                // local file path instead; that node is replaced with a new one for the cloud
                // project, and true is returned.
                if (project.IsCloud && project.HasCache) {
                    var localProjectPath = project.Reference.FilePath;
                    node = FindNode(localProjectPath);

                    if (node is null)
                        return false;

                    RemoveFromCollection(node);
                    AddHandler(project);
                    return true;
                }

                return false;
            }

            // Assigning Data restarts the presenter's extra-data load if it has a view.
            node.Data = project;
            // The node is taken out and reinserted so the list stays sorted after its date or
            // title changes.
            var oldIndex = nodes.IndexOf(node);
            nodes.RemoveAt(oldIndex);
            var newIndex = nodes.BinarySearch(node, CurrentNodeComparer);
            if (newIndex < 0) {
                newIndex = ~newIndex;
            }
            nodes.Insert(newIndex, node);
            var currentFilterStatus = IsNodeFiltered(node);
            // A rebuild is needed when the filter flag flips or the node moves. For example,
            // oldIndex 4 and newIndex 1 give true, while the same index with the same flag gives
            // false.
            var needRebuild = !(currentFilterStatus == node.isFiltered) || oldIndex != newIndex;
            node.isFiltered = currentFilterStatus;
            return needRebuild;

        }

        private void RemoveFromCollection(IProjectGalleryItemPresenter node)
        {
            node.Dispose();
            nodes.Remove(node);
        }

        private void ChangeHandler(List<ProjectItem> projects)
        {
            // The results are ORed, so one node that needs it is enough to reposition the whole
            // list once.
            var needStackRebake = false;
            foreach (var project in projects) {
                needStackRebake |= ChangeHandler(project);
            }

            if (needStackRebake)
                RefreshElementPositions();
        }

        private void HandleFilterChanged()
        {
            foreach (var node in nodes)
                node.isFiltered = IsNodeFiltered(node);

            RefreshElementPositions();
        }

        private void HandleSortingTypeChanged(SortingTypeEnum _)
        {
            // The new order is saved at once, then the whole list is resorted with the comparer
            // for the new value.
            StoreDataInUserDefaults();
            nodes.Sort(CurrentNodeComparer);
            RefreshToolbar();
            RefreshElementPositions();
        }

        protected virtual void StoreDataInUserDefaults()
        {
            PlayerPrefs.SetInt(ORDER_BY_KEY, (int)SortingType.Value);
            PlayerPrefs.Save();
        }

        protected virtual void RestoreDataFromUserDefaults()
        {
            // -1 is returned when the key is missing, and it is passed to FromInt together with
            // Default.
            var orderBy = PlayerPrefs.GetInt(ORDER_BY_KEY, -1);
            SortingType.Value = orderBy.FromInt(SortingTypeEnum.Default);
        }

        protected abstract void ProcessClick(ProjectItem item);

        private void RunProjectsBuilderWorker()
        {
            // Presenters are first created for the projects ProjectManager already holds; the
            // background request, cancelled by Hide, then supplies more over time.
            UpdateDataWithAlreadyRunningWorker();
            ProjectManager.Instance.RequestProjectListOverTimeAsync(rebuildCanceletionSource.Token).HandleExceptions();
        }

        /// <summary>
        /// Rebuild all list of items in gallery
        /// </summary>
        public void ForceRebuildProjectList()
        {
            UpdateDataWithAlreadyRunningWorker();
            // Unlike the request started by Show, this request takes no cancellation token.
            ProjectManager.Instance.RequestProjectList();
        }

        private void UpdateDataWithAlreadyRunningWorker()
        {
            AddHandler(ProjectManager.Instance.ProjectList);
        }

        protected abstract IProjectGalleryItemPresenter CreatePresenter(ProjectItem data);

        /// <summary>
        /// ByName sorts by caption, and every other value sorts by date.
        /// </summary>
        private IComparer<IProjectGalleryItemPresenter> CurrentNodeComparer => SortingType.Value switch
        {
            SortingTypeEnum.ByName => CaptionComparer.Instance,
            _ => ProjectGalleryItemDateComparer.Instance
        };
    }
}
