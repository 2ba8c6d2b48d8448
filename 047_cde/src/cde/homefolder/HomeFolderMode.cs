/*
 * Runs the home folder screen of the CDE gallery. It fills the view with the shortcuts gathered
 * from every CDE and turns view requests into actions on the navigation history, the
 * multi-operations controller and the platform layer. Activate stores the view, subscribes to
 * view, multi-operation and global rights events, refreshes, and then selects the entry named by
 * the open data. Dispose clears and hides the view, unsubscribes and drops the view, after which
 * the null checks make refresh paths do nothing.
 */
using System.Collections.Generic;
using cde.multioperations;
using cde.navhistory;
using Unity.Burst;
using UnityEngine;
using aux;
using cde.maingallery;


namespace cde.homefolder
{
    public class HomeFolderMode : ICdeGalleryMode
    {
        /// <summary>
        /// Back and forward availability is read from here on each refresh, and the history buttons
        /// call GoBack and GoForward on it.
        /// </summary>
        private readonly INavHistory navHistory;

        private HomeFolderModeView? view;
        /// <summary>
        /// The opener and detacher have no fields, so one instance of each serves every entry.
        /// </summary>
        private HomeFolderItemOpener itemOpener = new();
        private HomeFolderItemDetacher itemDetacher = new();
        private MultiOperationsController multiOperations;
        private HomeOpenData openData;


        public bool IsWhitelistState => true;
        

        // ##  life cycle public  ######################################################################################

        public HomeFolderMode(INavHistory navHistory, MultiOperationsController multiOperations, HomeOpenData openData)
        {
            this.navHistory = navHistory;
            this.multiOperations = multiOperations;
            this.openData = openData;
        }


        // ##  interface methods  ######################################################################################

        public void ShowIn(ICdeGalleryUI ui)
        {
            ui.ShowMode(this);
        }


        // ##  public  #################################################################################################

        public void Activate(HomeFolderModeView view)
        {
            // The view must be stored before Subscribe and Refresh run, because both of them read
            // it.
            this.view = view;

            Subscribe();

            Refresh();
            // Selection runs after Refresh so the entries it searches for are already in the view.
            view.TrySelectItemById(openData.ItemToSelect);
        }


        // ##  private  ################################################################################################

        private void Refresh()
        {
            if (view != null)
            {
                view.SetVisible(true);
                view.SetNavHistoryAvailability(navHistory.CanGoBack, navHistory.CanGoForward);
                view.RefreshMultiOperations(multiOperations);

                // The list is rebuilt from scratch on each refresh, including refreshes the view
                // itself requests.
                view.Refresh(GetData());

                TryRefreshNewIntegrationAvailability();
            }
        }

        private void Subscribe()
        {
            RuntimePropertiesShared.Instance.CanAddAnyIntegration.OnChanged += GlobalObservers_OnCanAddIntegrationChanged;
            multiOperations.OnCurrentOperationChanged += MultiOperations_OnChanged;

            view.OnApplyCurrentMultiOpRequested += View_OnApplyCurrentMultiOpRequested;
            view.OnCancelCurrentMultiOpRequested += View_OnCancelCurrentMultiOpRequested;

            view.OnNewIntegrationRequested += HandleNewIntegrationRequested;
            view.OnDetachIntegrationRequested += HandleDetachIntegrationRequested;
            view.OnEnterFolderRequested += HandleEnterFolderRequested;

            view.OnRefreshRequested += View_OnRefreshRequested;
            view.OnHistoryGoBackRequested += View_OnHistoryGoBackRequested;
            view.OnHistoryGoForwardRequested += View_OnHistoryGoForwardRequested;
        }

        private void Unsubscribe()
        {
            RuntimePropertiesShared.Instance.CanAddAnyIntegration.OnChanged -= GlobalObservers_OnCanAddIntegrationChanged;
            multiOperations.OnCurrentOperationChanged -= MultiOperations_OnChanged;

            view.OnApplyCurrentMultiOpRequested -= View_OnApplyCurrentMultiOpRequested;
            view.OnCancelCurrentMultiOpRequested -= View_OnCancelCurrentMultiOpRequested;

            view.OnNewIntegrationRequested -= HandleNewIntegrationRequested;
            view.OnDetachIntegrationRequested -= HandleDetachIntegrationRequested;
            view.OnEnterFolderRequested -= HandleEnterFolderRequested;

            view.OnRefreshRequested -= View_OnRefreshRequested;
            view.OnHistoryGoBackRequested -= View_OnHistoryGoBackRequested;
            view.OnHistoryGoForwardRequested -= View_OnHistoryGoForwardRequested;
        }

        /// <summary>
        /// The same list is passed to each CDE in turn to be filled, so one list gathers the
        /// shortcuts of all of them; with no CDEs it stays empty.
        /// </summary>
        private List<IHomeFolderItemModel> GetData()
        {
            var result = new List<IHomeFolderItemModel>();

            foreach (NN<ICde> cde in CdeHelper.CDEs)
            {
                cde.nn.GetGalleryHomeFolderShortcuts(result);
            }

            return result;
        }


        // ##  handlers  ###############################################################################################

        private void GlobalObservers_OnCanAddIntegrationChanged(bool hasRights)
        {
            // The event's argument is ignored and the current value is read again, so both this
            // path and Refresh set availability the same way.
            TryRefreshNewIntegrationAvailability();
        }

        private void TryRefreshNewIntegrationAvailability()
        {
            if (view != null)
            {
                var hasRights = RuntimePropertiesShared.Instance.CanAddAnyIntegration.Value;
                view.SetNewIntegrationAvailability(hasRights);
            }
        }

        private void HandleNewIntegrationRequested()
        {
            SingletonShared<IPlatformSpecific>.Instance.CDE_ShowIntegrationsList();
        }

        private void HandleDetachIntegrationRequested(IHomeFolderItemModel model)
        {
            // The detacher is passed to the model because its Detach overloads each take one
            // concrete model type.
            model.Detach(itemDetacher);
        }

        private void HandleEnterFolderRequested(IHomeFolderItemModel model)
        {
            model.Open(itemOpener);
        }

        private void MultiOperations_OnChanged()
        {
            if (view != null)
            {
                view.RefreshMultiOperations(multiOperations);
            }
        }

        private void View_OnApplyCurrentMultiOpRequested()
        {
            multiOperations.TryCommitCurrentOperation();
        }

        private void View_OnCancelCurrentMultiOpRequested()
        {
            multiOperations.TryAbortCurrentOperation();
        }
        
        private void View_OnRefreshRequested()
        {
            Refresh();
        }

        private void View_OnHistoryGoForwardRequested()
        {
            navHistory.GoForward();
        }

        private void View_OnHistoryGoBackRequested()
        {
            navHistory.GoBack();
        }

        public void Dispose()
        {
            // The view is cleared and hidden while it is still held, events are removed next, and
            // only then is the reference dropped.
            view.Clear();
            view.SetVisible(false);

            Unsubscribe();

            view = null;
        }
    }
}
