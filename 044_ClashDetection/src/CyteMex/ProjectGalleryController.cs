/*
 * Drives the project gallery screen around a ProjectGalleryView. It pushes the starting sort order
 * and project-type filter into the controller's state and turns the view's sort, filter,
 * authentication and close events into controller actions. The base class calls the Refresh
 * overrides to repaint the view, PassTypeFilter to decide which items stay listed, and
 * CreatePresenter to build one grid tile presenter per project item. A change to ProjectType makes
 * the inherited filter controller re-run filtering. Dispose removes the view subscriptions that
 * the constructor added.
 */
using System.Threading.Tasks;
using Evvirel;
using ui.screens.gallery.mvc;

namespace CyteMex
{
    public sealed class ProjectGalleryController : ProjectGalleryControllerBase
    {
        private readonly ProjectGalleryView view;

        protected override bool IsViewVisible
        {
            // The getter treats a missing view as hidden, but the setter dereferences the view
            // directly, so it needs a non-null view.
            get { return view?.IsVisible ?? false; }
            set { view.IsVisible = value; }
        }

        /// <summary>
        /// Starts as All and the constructor overwrites it at once. It is public so that
        /// ProjectGalleryScreenLogic can read it before disposal and pass it back in on the next
        /// visit.
        /// </summary>
        public readonly IEventedProperty<amazon.lib.ProjectsFilterType> ProjectType =
            new EventedProperty<amazon.lib.ProjectsFilterType>(amazon.lib.ProjectsFilterType.All);

        public ProjectGalleryController(
            ProjectGalleryView view,
            SortingTypeEnum sortingType,
            amazon.lib.ProjectsFilterType projectFilter)
                : base(view.SearchView)
        {
            this.view = view;
            // The inherited node collection goes to the view before any sort or filter is applied.
            this.view.SetPresenters(nodes);

            SetSorting(sortingType);
            // The initial filter is assigned before the OnChanged handler below is attached, so
            // building the controller does not raise a filter-changed event.
            SetProjectType(projectFilter);

            SubscribeToView();

            // From here on, every ProjectType change re-runs filtering, whether it comes from the
            // view's dropdown or from SetProjectType.
            ProjectType.OnChanged += (_) => filterController.FireOnFilterChanged();
        }

        public override void Dispose()
        {
            base.Dispose();
            // Detaches the four view handlers attached in SubscribeToView. Without this, the view
            // would keep calling into a disposed controller.
            UnsubscribeFromView();
        }

        private void SubscribeToView()
        {
            // Each subscription here must have a matching removal in UnsubscribeFromView.
            view.OnSortByChanged += SetSorting;
            view.OnProjectTypeChanged += SetProjectType;
            view.OnAuthButtonClicked += HandleAdditionalAuthentication;
            view.OnCloseButtonClicked += HandleCloseButton;
        }

        private void UnsubscribeFromView()
        {
            view.OnSortByChanged -= SetSorting;
            view.OnProjectTypeChanged -= SetProjectType;
            view.OnAuthButtonClicked -= HandleAdditionalAuthentication;
            view.OnCloseButtonClicked -= HandleCloseButton;
        }

        private void HandleCloseButton()
        {
            aux.SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
        }

        protected override void RefreshAuthWarning()
        {
            // The warning is visible exactly when the licenses helper reports that authentication
            // is needed.
            var isAuthWarningVisible = licenses.LicensesHelper.DoesAuthenticationNeed;
            view.RefreshAuth(isAuthWarningVisible);
        }

        private void HandleAdditionalAuthentication()
        {
            aux.Singleton<ui.screens.LoginScreen>.Instance.Show();
        }

        protected override void RefreshToolbar()
        {
            view.RefreshSortingType(SortingType.Value);
            view.RefreshProjectType(ProjectType.Value);
            view.RefreshCloseButton();
        }

        protected override void RefreshActivityIndicator(bool isRequestActive)
        {
            view.RefreshActivityIndicatorAsync(isRequestActive);
        }

        protected override void RefreshElementPositions()
        {
            view.RefreshElementPositions();
        }

        protected override void RefreshScroll()
        {
            view.RefreshScrollPosition();
        }

        protected override void ProcessClick(amazon.lib.RevisionControl.ProjectItem item)
        {
            aux.ProjectHelper.TryToOpenProjectItem(item);
        }

        /// <summary>
        /// Asks the user to confirm a sync before it runs. The message is "Both" only when the
        /// viewer branch changed and an update is also available. For example, a changed branch
        /// with no update available shows PublishOnly. The result is true only for a YES decision,
        /// and any other answer yields false.
        /// </summary>
        protected override async Task<bool> RequestProjectSyncDecision(amazon.lib.RevisionControl.ProjectItem item)
        {
            vim.AppOp.InterruptionViewParams options = new vim.AppOp.InterruptionViewParams();
            options.iconType = vim.AppOp.IconTypeEnum.INFO;
            options.WindowTitle = StringExtensions.LocalizeString("Full.SyncConfirmation.Title");
            options.DecisionTitle1 = aux.UserText.Sync;
            options.DecisionTitle2 = aux.UserText.Cancel;

            var messageKey = item.IsCachesViewerBranchChanged && aux.ProjectItemHelperShared.IsUpdateAvailable(item)
                ? "Full.SyncConfirmation.Message.Both"
                : "Full.SyncConfirmation.Message.PublishOnly";
            var message = StringExtensions.LocalizeString(messageKey);
            var userDecision = await MessageBoxPopup.Instance.ShowMessage(message, options);
            return userDecision == @async.UserDecisionEnum.YES;
        }

        private void SetProjectType(amazon.lib.ProjectsFilterType value)
        {
            ProjectType.Value = value;
        }

        protected override bool PassTypeFilter(amazon.lib.RevisionControl.ProjectItem item)
        {
            // Items that are not V5 projects are rejected before any type check.
            if (!amazon.lib.ProjectItemExtensions.IsV5Project(item))
            {
                return false;
            }

            bool passDesiredType;

            // Under the All filter, a local item passes if it was never detached. If it was
            // detached, it passes only while a node with its IdBeforeDetaching is still in the
            // gallery. For example, a detached local item whose old id X has no node is hidden.
            // Cloud items and specific filters defer to MatchesFilter.
            if (ProjectType.Value == amazon.lib.ProjectsFilterType.All && !item.IsCloud)
            {
                passDesiredType = !item.HadBeenDetached || FindNode(item.IdBeforeDetaching) != null;
            }
            else
            {
                passDesiredType = item.MatchesFilter(ProjectType.Value);
            }

            return passDesiredType;
        }

        protected override IProjectGalleryItemPresenter CreatePresenter(amazon.lib.RevisionControl.ProjectItem data)
        {
            return new ProjectGalleryGridItemPresenter(data, view.GridItemPrefab);
        }

        /// <summary>
        /// Both user-defaults hooks are empty. Sorting and filter are not persisted here and
        /// survive only in ProjectGalleryScreenLogic's fields between visits.
        /// </summary>
        protected override void StoreDataInUserDefaults()
        {
        }

        protected override void RestoreDataFromUserDefaults()
        {
        }
    }
}
