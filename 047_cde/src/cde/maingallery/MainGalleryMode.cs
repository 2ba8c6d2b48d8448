/*
 * Drives the main gallery view by turning view events into actions on item openers, the
 * multi-operation controller, navigation history and the platform gallery. Activate stores the
 * view, subscribes to events, attaches the view to the context controller and loads the current
 * open data into it. Changes of search, selection or refresh are not applied in place. Instead, a
 * cloned open data is handed to CDEGallery_ShowMainGallery to reshow the gallery. Items selected
 * for a multi-operation that alters item flags are tracked so their flags can be marked dirty on
 * commit, and Dispose undoes Activate.
 */
using amazon.lib;
using aux;
using cde.multioperations;
using cde.navhistory;
using cde.treetrace;
using embedded_viewer;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using static ralveto.CDE.Asite;
using ralveto.db;

namespace cde.maingallery
{
    public class MainGalleryMode : ICdeGalleryMode
    {
        /// <summary>
        /// Forwarded from the context controller, which holds this state.
        /// </summary>
        public bool IsWhitelistState => contextController.IsWhitelistState;

        MainGalleryModeView view;
        MainGalleryItemOpener itemsOpener;
        MainGalleryParentOpener parentOpener;
        TreeTraceElementOpener ttElementsOpener;
        MultiOperationItemConverter multiOperationItemConverter;
        MainGalleryContextController contextController;
        MultiOperationsController multiOperations;
        INavHistory navHistory;
        /// <summary>
        /// Describes what this mode shows; it is never replaced here, only cloned when the gallery
        /// must be reshown with a different search, selection or refresh flag.
        /// </summary>
        BaseOpenData openData;

        //NOTE: it would probably be possible to track this info genricially if IMainGalleryItemModel's had some sort of monitoring mechanism
        HashSet<IMainGalleryItemModel> currentItemsWhichCDEFlagsWillBeAffectedByMultiop = new HashSet<IMainGalleryItemModel>();


        /// <summary>
        /// itemsOpener is registered for both path source changes and file opener facade changes,
        /// while the parent and tree trace openers get only path source changes. No view exists
        /// yet, so Activate must run before any view event is handled.
        /// </summary>
        public MainGalleryMode(INavHistory navHistory, MultiOperationsController multiOperations, BaseOpenData openData)
        {
            multiOperationItemConverter = new MultiOperationItemConverter();

            itemsOpener = new MainGalleryItemOpener();
            parentOpener = new MainGalleryParentOpener();
            ttElementsOpener = new TreeTraceElementOpener();

            contextController = new MainGalleryContextController(multiOperations, new List<IPathSourceProviderChangeHandler>() { itemsOpener, parentOpener, ttElementsOpener }, new List<IFileOpenerFacadeChangeHandler>() { itemsOpener });

            this.openData = openData;
            this.navHistory = navHistory;
            this.multiOperations = multiOperations;
        }

        public void ShowIn(ICdeGalleryUI ui)
        {
            ui.ShowMode(this);
        }

        /// <summary>
        /// Subscribing comes before LoadIn, so a refresh request the context controller raises
        /// while loading already reaches ContextController_OnRefreshRequested.
        /// </summary>
        public void Activate (MainGalleryModeView mainGalleryModeView)
        {
            view = mainGalleryModeView;

            Subscribe();

            contextController.SetView(view);

            openData.LoadIn(contextController);
            // Back and forward availability is pushed only here, once per activation.
            view.SetNavHistoryAvailability(navHistory.CanGoBack, navHistory.CanGoForward);
        }

        private void Subscribe()
        {

            //NOTE: all of these request handling are very similar in nature - practically all of them handle changes requested locally in the Gallery Mode view and at the end tell the Gallery UI to redraw
            //Most of the time this involves proxying the request to some lower system and then issuing a local refresh.

            view.OnOpenTreeTraceItemRequested += View_OnOpenTreeTraceItemRequested;

            view.OnBeginSearchRequested += View_OnBeginSearchRequested;
            view.OnMultiSelectItemsRequested += View_OnMultiSelectItemsRequested;

            view.OnApplyCurrentMultiOpRequested += View_OnApplyCurrentMultiOpRequested;
            view.OnCancelCurrentMultiOpRequested += View_OnCancelCurrentMultiOpRequested;
            view.OnExportMultiOpRequested += View_OnExportMultiOpRequested;
            view.OnMAOMultiOpRequested += View_OnMAOMultiOpRequested;
            view.OnToSheetMultiOpRequested += View_OnToSheetMultiOpRequested;

            view.OnErrorActionRequested += View_OnErrorActionRequested;

            view.OnOpenItemRequested += View_OnOpenItemRequested;
            view.OnOpenAsDoc += View_OnOpenAsDoc;
            // Opening a file's folder uses the same handler as opening an item.
            view.OnOpenFileFolder += View_OnOpenItemRequested;
            view.OnOpenItemWithSpecificRevisionRequested += View_OnOpenItemWithSpecificRevisionRequested;
            view.OnRefreshRequested += View_OnRefreshRequested;
            view.OnHistoryGoBackRequested += View_OnHistoryGoBackRequested;
            view.OnHistoryGoForwardRequested += View_OnHistoryGoForwardRequested;
            view.OnChangeSingleItemAvailableOfflineRequested += View_OnChangeSingleItemAvailableOfflineRequested;
            view.OnClearSearchResultsRequested += View_OnClearSearchResultsRequested;

            contextController.OnRefreshRequested += ContextController_OnRefreshRequested;
            multiOperations.OnCurrentOperationChanged += MultiOperations_OnChanged;
        }

        /// <summary>
        /// Removes every handler Subscribe adds, including the OnOpenFileFolder one that shares
        /// View_OnOpenItemRequested; the view must still be set when this runs.
        /// </summary>
        private void Unsubscribe()
        {
            contextController.OnRefreshRequested -= ContextController_OnRefreshRequested;
            multiOperations.OnCurrentOperationChanged -= MultiOperations_OnChanged;

            view.OnClearSearchResultsRequested -= View_OnClearSearchResultsRequested;

            view.OnOpenTreeTraceItemRequested -= View_OnOpenTreeTraceItemRequested;

            view.OnBeginSearchRequested -= View_OnBeginSearchRequested;
            view.OnMultiSelectItemsRequested -= View_OnMultiSelectItemsRequested;

            view.OnApplyCurrentMultiOpRequested -= View_OnApplyCurrentMultiOpRequested;
            view.OnCancelCurrentMultiOpRequested -= View_OnCancelCurrentMultiOpRequested;
            view.OnExportMultiOpRequested -= View_OnExportMultiOpRequested;
            view.OnMAOMultiOpRequested -= View_OnMAOMultiOpRequested;
            view.OnToSheetMultiOpRequested -= View_OnToSheetMultiOpRequested;

            view.OnErrorActionRequested -= View_OnErrorActionRequested;

            view.OnOpenItemRequested -= View_OnOpenItemRequested;
            view.OnOpenAsDoc -= View_OnOpenAsDoc;
            view.OnOpenFileFolder -= View_OnOpenItemRequested;
            view.OnOpenItemWithSpecificRevisionRequested -= View_OnOpenItemWithSpecificRevisionRequested;
            view.OnRefreshRequested -= View_OnRefreshRequested;
            view.OnHistoryGoBackRequested -= View_OnHistoryGoBackRequested;
            view.OnHistoryGoForwardRequested -= View_OnHistoryGoForwardRequested;
            view.OnChangeSingleItemAvailableOfflineRequested -= View_OnChangeSingleItemAvailableOfflineRequested;
        }


        /// <summary>
        /// Reshows the gallery with refresh forced on rather than reloading the current view. If
        /// something is selected, its id replaces ItemToSelect so the selection survives; with no
        /// view or no selection the original ItemToSelect is kept.
        /// </summary>
        void Refresh()
        {
            var refreshedData = openData;

            //Preserve what we had selected in case whatever we were viewing did not change (for example search terms do not change when going offline / online)
            IMainGalleryItemModel currentSelected = view?.SelectedItem;
            if (currentSelected != null)
            {
                IMainGalleryItemId selectedId = currentSelected.GetId().nn;
                refreshedData = openData.CloneWithSelection(selectedId);
            }

            var platformSpecific = aux.SingletonShared<IPlatformSpecific>.Instance;
            // CloneWithRefresh(true) is applied last, so the result carries both the preserved
            // selection and the refresh flag.
            platformSpecific.CDEGallery_ShowMainGallery(refreshedData.CloneWithRefresh(true));
        }

        void ContextController_OnRefreshRequested()
        {
            Refresh();
        }


        void View_OnClearSearchResultsRequested()
        {
            if (view.SelectedItem == null)
            {
                //user has coonstrain the file list by serach from the galley root. Since we exited search mode we can just reshow gallery (i.e. the root galley)
                var platformSpecific = SingletonShared<IPlatformSpecific>.Instance;
                // Passing a null search keeps the folder, selection and refresh flag of the
                // current open data.
                platformSpecific.CDEGallery_ShowMainGallery(openData.CloneWithSearch(null));
            }
            else
            {
                //User has searched when viewing the current item. Reload the current item as it is now displayed without search terms.
                view.SelectedItem.OpenIn(parentOpener);
            }
        }

        void View_OnOpenTreeTraceItemRequested(ITreeTraceElement element)
        {
            // The opener needs the current selection before the element is opened in it.
            ttElementsOpener.SetSelectedItem(view.SelectedItem);
            element.OpenIn(ttElementsOpener);
        }

        void View_OnBeginSearchRequested(SearchParams searchParams)
        {
            // Example: includeSubfolders true records GALLERY_START_SEARCH_THIS_AND_SUBS, and
            // false records GALLERY_START_SEARCH.
            Statistics.AddStat(searchParams.includeSubfolders ? StatActionType.GALLERY_START_SEARCH_THIS_AND_SUBS : StatActionType.GALLERY_START_SEARCH, null);

            // The search starts by reshowing the gallery with the new parameters, keeping the
            // folder, selection and refresh flag.
            var refreshedData = openData.CloneWithSearch(searchParams);
            var ss = aux.SingletonShared<IPlatformSpecific>.Instance;
            ss.CDEGallery_ShowMainGallery(refreshedData);
        }

        void View_OnRefreshRequested()
        {
            Refresh();
        }

        void View_OnHistoryGoForwardRequested()
        {
            navHistory.GoForward();
        }

        void View_OnHistoryGoBackRequested()
        {
            navHistory.GoBack();
        }

        void View_OnOpenItemRequested(NN<IMainGalleryItemModel> item)
        {
            // The last argument is false here and true in View_OnOpenAsDoc; otherwise both open
            // the item with a default RevisionItemStruct.
            item.nn.OpenIn(itemsOpener, default(RevisionItemStruct), false);
        }

        void View_OnOpenAsDoc(NN<IMainGalleryItemModel> item)
        {
            item.nn.OpenIn(itemsOpener, default(RevisionItemStruct), true);
        }

        void View_OnOpenItemWithSpecificRevisionRequested(NN<IMainGalleryItemModel> item, NN<IRevisionItem> rev)
        {
            // Both the file and the matching project revision go into the struct passed to the
            // opener in place of the default one.
            ICdeFile file = rev.nn.TryCreateCdeFile();
            ProjectRev prtu = rev.nn.TryGetCorrespondingEvvirelRevision();
            RevisionItemStruct rs = new RevisionItemStruct(prtu, file);
            item.nn.OpenIn(itemsOpener, rs, false);
        }


        void View_OnErrorActionRequested()
        {
            contextController.TryHandleErrorActionRequest();
        }

        /// <summary>
        /// Applies the change at once with its own MAOStateChanger rather than through
        /// multiOperations. The one-item set goes in the first argument slot when making the item
        /// available and in the second when removing it. After that, the item's flags are marked
        /// dirty and only that item is redrawn.
        /// </summary>
        void View_OnChangeSingleItemAvailableOfflineRequested(IMainGalleryItemModel model, bool available)
        {
            var multiOpItem = model.Convert(multiOperationItemConverter);
            var itemSet = new HashSet<BaseMultiOperationItem>() { multiOpItem };
            MAOStateChanger stateChanger;
            if (available)
            {
                stateChanger = new MAOStateChanger(itemSet, null, true);
            }
            else
            {
                stateChanger = new MAOStateChanger(null, itemSet, true);
            }

            stateChanger.Apply();
            model.SetItemFlagsDirty();
            view.RefreshSingleItemByData(model);
        }

        /// <summary>
        /// The tracked set is cleared even when no view is attached, since it only describes items
        /// for the operation that just changed.
        /// </summary>
        void MultiOperations_OnChanged()
        {
            if (view != null)
            {
                contextController.TryHandleMultiOperationChanges();
            }
            currentItemsWhichCDEFlagsWillBeAffectedByMultiop.Clear();
        }


        /// <summary>
        /// Flags are marked dirty before committing, while the tracked set still holds the items; a
        /// change of the current operation clears the set in MultiOperations_OnChanged.
        /// </summary>
        void View_OnApplyCurrentMultiOpRequested()
        {
            foreach(var item in currentItemsWhichCDEFlagsWillBeAffectedByMultiop)
            {
                item.SetItemFlagsDirty();
            }
            multiOperations.TryCommitCurrentOperation();
        }

        void View_OnCancelCurrentMultiOpRequested()
        {
            multiOperations.TryAbortCurrentOperation();
        }

        /// <summary>
        /// Every item is converted and passed to TrySetItemSelection. The item joins the tracked
        /// set whenever that call returns true while the current operation affects CDE item flags,
        /// whether selecting or deselecting.
        /// </summary>
        void View_OnMultiSelectItemsRequested(List<IMainGalleryItemModel> items, bool needsToBeSelected)
        {
            bool didModifyMultiOpList = false;

            foreach (IMainGalleryItemModel item in items)
            {
                BaseMultiOperationItem opItem = item.Convert(multiOperationItemConverter);

                bool didAdd = multiOperations.TrySetItemSelection(opItem, needsToBeSelected);
                didModifyMultiOpList |= didAdd;

                if(didAdd && multiOperations.CurrentOperationAffectsCDEItemFlags)
                {
                    currentItemsWhichCDEFlagsWillBeAffectedByMultiop.Add(item);
                }
            }

            // The context controller is told once per batch, and only if any item changed.
            // Example: three items of which only one changes give one call, and none changing give
            // no call.
            if (didModifyMultiOpList)
            {
                contextController.TryHandleMultiOperationChanges();
            }
        }

        void View_OnToSheetMultiOpRequested()
        {
            multiOperations.StartToSheet2DOperation(vim.StatActionType.GALLERY_CHANGE_OPERATION_T2S_2D, null, null);
        }

        void View_OnMAOMultiOpRequested()
        {
            multiOperations.StartMAOOperation();
        }

        void View_OnExportMultiOpRequested()
        {
            multiOperations.StartExportOperation();
        }

        /// <summary>
        /// Expects Activate to have run, since view is dereferenced. The context controller drops
        /// the view before it is hidden, and view is cleared only after Unsubscribe, which still
        /// needs it.
        /// </summary>
        public void Dispose()
        {
            currentItemsWhichCDEFlagsWillBeAffectedByMultiop.Clear();
            contextController.SetView(null);
            view.Hide();
            Unsubscribe();
            view = null;
        }
    }
}
