/*
 * Drives the clash test list tab. While it is active, it wires toolbar buttons, the panel
 * controller, filters, the clash tests manager, permission observers and scene loader events to
 * handlers that run, sync, lock, relinquish, archive, duplicate, import or export tests. Activate
 * builds the per-button observers and subscribes, and Close unsubscribes, so the two calls must
 * alternate. Toolbar enablement comes from nested EventedProperty<bool> observers that scan the
 * visible presenters. The right-click and More menus are rebuilt on each opening from AmountHolder
 * tallies over the current selection. Test changes and admin-rights changes are held back while
 * the window is not VisibleActivated and are replayed when it becomes so.
 */
using AppProfiler;
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Localization;
using Properties;
using Styles;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Dropdown = AppProfiler.Dropdown;
using ClashDetection.TestPanel;
using static Evvirel.Clashes.ClashesAPI;
using Evvirel.Clashes;
using ralveto;
using amazon.lib;

namespace ClashDetection
{
    public class ClashTestMode : IMode
    {
        /// <summary>
        /// Localization keys for the high-version dialog. TryToShowHighVersionError picks one title
        /// key and one content key and localizes them with LocalizeString before showing them.
        /// </summary>
        private const string TITLE_ARCHIVE_ONE = "ClashDetection.Archive.HighVersionError.OneTest.Title";
        private const string TITLE_DELETE_ONE = "ClashDetection.Delete.HighVersionError.OneTest.Title";
        private const string TITLE_ARCHIVE_MANY = "ClashDetection.Archive.HighVersionError.Many.Title";
        private const string TITLE_ARCHIVE_OR_DELETE_MANY = "ClashDetection.ArchiveDelete.HighVersionError.Many.Title";
        /// <summary>
        /// The WithName content keys are formatted with one test name or a shortened list of names.
        /// The AllTest and One content keys are used without arguments.
        /// </summary>
        private const string CONTENT_ARCHIVE_ONE_WITH_NAME = "ClashDetection.Archive.HighVersionError.One.WithName.Content";
        private const string CONTENT_ARCHIVE_MANY_WITH_NAME = "ClashDetection.Archive.HighVersionError.Many.WithName.Content";
        private const string CONTENT_ARCHIVE_ALLTESTS = "ClashDetection.Archive.HighVersionError.AllTest.Content";
        private const string CONTENT_ARCHIVE_ONETEST = "ClashDetection.Archive.HighVersionError.One.Content";

        /// <summary>
        /// References to the tab's UI pieces, given to the constructor. Every handler reaches the
        /// panel, filters, toolbar and settings panel through this value.
        /// </summary>
        private Context context;
        /// <summary>
        /// Toolbar observers, created anew on each Activate. They are null before the first
        /// Activate, so RefreshToolbarObservers and the selection handler rely on Subscribe running
        /// only after they exist.
        /// </summary>
        private CanLockSelectedTests canLockSelectedTests;
        private CanRelinquishTests canRelinquishTests;

        private CanRunClashTest canRunClashTest;
        private CanSyncWithIT canSyncWithIT;
        private CanRunTestAndSyncWithIT canRunTestAndSync;
        /// <summary>
        /// GUID of the test to select on the next Activate, where Guid.Empty means none. Activate
        /// resets it after one use, so the preselection happens only once.
        /// </summary>
        private Guid selectedClashTest;

        /// <summary>
        /// Resolved through the singleton on every read. This class holds no instance of its own.
        /// </summary>
        private EditClashTestPopup editClashTestPopup => Singleton<EditClashTestPopup>.Instance;
        private global::Properties.InputWindow.Connector _inputWindowConnector;
        /// <summary>
        /// Created on first read and then reused, so every rename goes through the same connector.
        /// </summary>
        private global::Properties.InputWindow.Connector inputWindowConnector
        {
            get
            {
                if (_inputWindowConnector == null)
                {
                    _inputWindowConnector = new global::Properties.InputWindow.Connector("Clash detection. Clash test mode");
                }

                return _inputWindowConnector;
            }
        }

        /// <summary>
        /// Feeds the Create button's interactable state from the constructor onward, independent of
        /// Activate and Close.
        /// </summary>
        private CanCreateClashTest canCreateTestRight;

        /// <summary>
        /// Starts true, and WindowChangedStateHandler sets it from the window state. While it is
        /// false, test changes go to accumulatedChanges and admin-rights changes set
        /// clashAdminsRightsChanged instead of reaching the panel.
        /// </summary>
        private bool isWindowActive = true;
        /// <summary>
        /// Test changes received while the window is inactive, kept in arrival order.
        /// ApplyAccumulatedChanges replays them and then clears the list.
        /// </summary>
        private List<AccumulatedChanges> accumulatedChanges = new ();
        /// <summary>
        /// Observer for a project-level right that ProjectClashAdminRightsChanged treats as clash
        /// admin rights. It is woken in the constructor, but its OnChanged is handled only between
        /// Subscribe and Unsubscribe.
        /// </summary>
        private ProjectRightsObserver clashAdminsRightsObs = new ((Marker.OP)74);
        /// <summary>
        /// Set when the admin-rights change arrives while the window is inactive. Several such
        /// changes collapse into one deferred panel refresh.
        /// </summary>
        private bool clashAdminsRightsChanged;

        /// <summary>
        /// Raised with the presenter the panel asks to open, so the owner of this mode can show
        /// that test's results.
        /// </summary>
        public event Action<ClashDetection.TestPanel.ClashTestDataWrapper> OnOpenClashTestResultsRequested;
        /// <summary>
        /// Raised before most user actions and on every menu build. The mode has no handler of its
        /// own for it.
        /// </summary>
        public event Action OnEndWaitingForClashTestRequested;

        /// <summary>
        /// Stores the context and the test to preselect. The create-test observer is hooked here,
        /// so the Create button follows that right even before Activate runs.
        /// </summary>
        public ClashTestMode(Context context, Guid selectClashTest)
        {
            this.context = context;
            selectedClashTest = selectClashTest;
            canCreateTestRight = new CanCreateClashTest();
            canCreateTestRight.SetHandlerAndCall((val) => CreateClashTestsRightsChanged(val));
            clashAdminsRightsObs.Awake();
        }
        
        public void Activate()
        {
            // Shows the tab and reactivates the panel. The list builder is marked dirty so the
            // panel rebuilds on its next update, and the settings toggle is synced to the panel's
            // current visibility.
            context.ClashTestTab.SetActive(true);
            context.PanelController.SetIsActive(true);
            context.PanelController.SetListBuilderDirty();
            context.Toolbar.ToggleClashTestSettings.SetState(context.SettingsPanel.Visible);

            // Every observer scans the panel's visible presenters through the same getter. Its
            // value therefore reflects the current filter and selection at each refresh.
            canLockSelectedTests = new CanLockSelectedTests(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canLockSelectedTests.SetHandlerAndCall((value) => context.Toolbar.ButtonCheckout.interactable = value);

            canRelinquishTests = new CanRelinquishTests(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canRelinquishTests.SetHandlerAndCall((value) => context.Toolbar.ButtonRelinquish.interactable = value);

            canRunClashTest = new CanRunClashTest(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canRunClashTest.SetHandlerAndCall((value) => context.Toolbar.ButtonRunTest.interactable = value);

            canSyncWithIT = new CanSyncWithIT(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canSyncWithIT.SetHandlerAndCall((value) => context.Toolbar.ButtonSyncWithIT.interactable = value);

            canRunTestAndSync = new CanRunTestAndSyncWithIT(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canRunTestAndSync.SetHandlerAndCall((value) => context.Toolbar.ButtonRunTestAndSyncWithIT.interactable = value);

            // Drops whatever selection the settings panel held from an earlier activation.
            context.SettingsPanel.ClearSelection();

            // Subscribing comes after the observers are created because the selection, permission
            // and change handlers call RefreshValue on them.
            Subscribe();

            // Applies the requested preselection once. A GUID with no matching presenter selects
            // nothing but is still cleared.
            if (selectedClashTest != Guid.Empty)
            {
                SelectClashTest(selectedClashTest);
                selectedClashTest = Guid.Empty;
            }

            // The More dropdown is disabled for local projects.
            context.Toolbar.DropdownButtonMore.interactable = !LoadedProject.Instance.IsLocal;
        }

        /// <summary>
        /// Linear search over every presenter by GUID, stopping at the first match. Nothing is
        /// selected when no presenter matches.
        /// </summary>
        private void SelectClashTest(Guid guid)
        {
            foreach (ClashTestDataWrapper presenter in context.PanelController.TestsPresenters)
            {
                if (presenter.Data.GUID == guid)
                {
                    context.PanelController.SelectClashTest(presenter);
                    return;
                }
            }
        }

        /// <summary>
        /// Mirror of Activate: it hides the tab, clears the settings selection and removes every
        /// listener Subscribe added. The observers stay assigned, but nothing refreshes them until
        /// the next Activate.
        /// </summary>
        public void Close()
        {
            context.ClashTestTab.SetActive(false);
            context.PanelController.SetIsActive(false);
            context.SettingsPanel.ClearSelection();
            Unsubscribe();
        }

        /// <summary>
        /// Each AddListener or += here has a matching removal in Unsubscribe. A subscription added
        /// on only one side would stay attached after Close, or would be added again on every
        /// Activate.
        /// </summary>
        private void Subscribe()
        {
            context.Toolbar.ButtonCreateClashTest.onClick.AddListener(CreateClashTestButtonClickHandler);
            context.Toolbar.ButtonCheckout.onClick.AddListener(ButtonCheckOutClickedHandler);
            context.Toolbar.ButtonRelinquish.onClick.AddListener(ButtonRelinquishClashTestsClickedHandler);

            context.Toolbar.ButtonSyncWithIT.onClick.AddListener(ButtonSyncWithITClickedHandler);
            context.Toolbar.ButtonRunTestAndSyncWithIT.onClick.AddListener(ButtonRunCDAndSyncWithITClickedHandler);
            context.Toolbar.ButtonRunTest.onClick.AddListener(ButtonRunCDClickedHandler);
            context.Toolbar.ToggleClashTestSettings.OnClick.AddListener(Toolbar_ToggleClashTestSettingsHandler);

            context.Toolbar.DropdownButtonMore.BeforeOpening += Toolbar_ButtonMoreClickHandler;
            context.PanelController.OnOpenClashTestRequested += PanelController_OpenClashTestRequestedHandler;
            context.PanelController.OnSelectionChanged += Panel_SelectionChangedHandler;
            context.PanelController.OnOpenContextMenuRequested += OpenContextMenuRequestHandler;
            context.PanelController.OnTick += PanelController_OnTick;

            context.Filters.OnEndFiltering += Filters_EndFilteringHandler;
            ClashTestsManager.Instance.OnClashTestsLoaded += ClashTestManager_ClashTestsLoaded;
            ClashTestsManager.Instance.OnClashTestAdded += ClashTestsManager_ClashTestAdded;
            // Change notifications are registered with AddListenerToAllClashTests and removed with
            // RemoveListener rather than through an event field.
            ClashTestsManager.Instance.AddListenerToAllClashTests(ClashTestsManager_ClastTestChangedHandler);
            ClashTestsManager.Instance.OnClashTestsRemoved += ClashTestsManager_ClashTestsRemovedHandler;

            Singleton<Markers2>.Instance.OnPermissionsChanged += Markers2PermissionsChangedHandler;
            clashAdminsRightsObs.OnChanged += ProjectClashAdminRightsChanged;
            
            // SceneLoader may have no instance, so its events are hooked only when one exists.
            // Unsubscribe applies the same check before unhooking.
            if (SceneLoader.Instance != null)
            {
                SceneLoader.Instance.SceneLinksMoved += SceneLoader_SceneLinksMovedHandler;
                SceneLoader.Instance.SceneLoaded += SceneLoader_SceneLoaded;
            }

            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
        }

        private void Unsubscribe()
        {
            context.Toolbar.ButtonCreateClashTest.onClick.RemoveListener(CreateClashTestButtonClickHandler);
            context.Toolbar.ButtonCheckout.onClick.RemoveListener(ButtonCheckOutClickedHandler);
            context.Toolbar.ButtonRelinquish.onClick.RemoveListener(ButtonRelinquishClashTestsClickedHandler);
            context.Toolbar.ButtonSyncWithIT.onClick.RemoveListener(ButtonSyncWithITClickedHandler);
            context.Toolbar.ButtonRunTestAndSyncWithIT.onClick.RemoveListener(ButtonRunCDAndSyncWithITClickedHandler);
            context.Toolbar.ButtonRunTest.onClick.RemoveListener(ButtonRunCDClickedHandler);
            context.Toolbar.ToggleClashTestSettings.OnClick.RemoveListener(Toolbar_ToggleClashTestSettingsHandler);

            context.Toolbar.DropdownButtonMore.BeforeOpening -= Toolbar_ButtonMoreClickHandler;
            context.PanelController.OnOpenClashTestRequested -= PanelController_OpenClashTestRequestedHandler;
            context.PanelController.OnSelectionChanged -= Panel_SelectionChangedHandler;
            context.PanelController.OnOpenContextMenuRequested -= OpenContextMenuRequestHandler;
            context.PanelController.OnTick -= PanelController_OnTick;

            context.Filters.OnEndFiltering -= Filters_EndFilteringHandler;
            ClashTestsManager.Instance.OnClashTestsLoaded -= ClashTestManager_ClashTestsLoaded;
            ClashTestsManager.Instance.OnClashTestAdded -= ClashTestsManager_ClashTestAdded;
            ClashTestsManager.Instance.RemoveListener(ClashTestsManager_ClastTestChangedHandler);
            ClashTestsManager.Instance.OnClashTestsRemoved -= ClashTestsManager_ClashTestsRemovedHandler;

            Singleton<Markers2>.Instance.OnPermissionsChanged -= Markers2PermissionsChangedHandler;   
            clashAdminsRightsObs.OnChanged -= ProjectClashAdminRightsChanged;
            
            if (SceneLoader.Instance != null)
            {
                SceneLoader.Instance.SceneLinksMoved -= SceneLoader_SceneLinksMovedHandler;
                SceneLoader.Instance.SceneLoaded -= SceneLoader_SceneLoaded;
            }

            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
        }

        /// <summary>
        /// Only the settings panel is told about a language change.
        /// </summary>
        private void RefreshLocale()
        {
            context.SettingsPanel.RefreshLocale();
        }

        /// <summary>
        /// Toolbar actions work on the tests that are both selected and visible. They are taken as
        /// a list snapshot, so selection changes made later do not alter the action in progress.
        /// </summary>
        private void ButtonRunCDClickedHandler()
        {
            RunClashDetection(context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList());
        }
        
        private void ButtonSyncWithITClickedHandler()
        {
            SyncWithIT(context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList());
        }
        
        private void ButtonRunCDAndSyncWithITClickedHandler()
        {
            RunClashDetectionAndSyncWithIT(context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList());
        }

        private void ButtonCheckOutClickedHandler()
        {
            CheckOutClashTests(context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList());
        }

        /// <summary>
        /// With a selection, relinquishes the selected visible tests. With none, it relinquishes
        /// every visible test that is local or locked by the current user on this device, matching
        /// the Relinquish All menu entry. Example: no selection, with visible test A locked here
        /// and test B unlocked, gives [A].
        /// </summary>
        private void ButtonRelinquishClashTestsClickedHandler()
        {
            var selectedPresenters = context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters();
            List<ClashTestDataWrapper> clashTestPresenters;

            if (selectedPresenters.Any())
            {
                clashTestPresenters = selectedPresenters.ToList();
            }
            else
            {
                clashTestPresenters = context.PanelController.GetEnumerationOfAllVisiblePresenters().Where(c => ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(c)).ToList();
            }

            RelinquishClashTests(clashTestPresenters);
        }

        /// <summary>
        /// Loading and adding tests are forwarded to the filters, which decide visibility; the
        /// panel is not touched here.
        /// </summary>
        private void ClashTestManager_ClashTestsLoaded()
        {
            context.Filters.ProcessClashTestsLoaded();
        }

        private void ClashTestsManager_ClashTestAdded(ClashDetection.TestPanel.ClashTestDataWrapper clashTest)
        {
            context.Filters.ProcessClashTestAdded(clashTest);
        }

        /// <summary>
        /// After filtering, the visible set may differ, so the toolbar observers and settings panel
        /// are refreshed as if the selection had changed.
        /// </summary>
        private void Filters_EndFilteringHandler()
        {
            context.PanelController.HandleEndFiltering();
            Panel_SelectionChangedHandler();
        }

        /// <summary>
        /// While the window is inactive, only a flag is kept and ApplyAccumulatedChanges performs
        /// the refresh later. The hasAdminRights argument is not read.
        /// </summary>
        private void ProjectClashAdminRightsChanged(bool hasAdminRights)
        {
            if (isWindowActive)
            {
                context.PanelController.ClashTestAdminRightsChangedHandler();
            }
            else
            {
                clashAdminsRightsChanged = true;
            }
        }

        /// <summary>
        /// Permission changes can alter every rights check the toolbar observers use, so all five
        /// are recomputed.
        /// </summary>
        private void Markers2PermissionsChangedHandler()
        {
            RefreshToolbarObservers();
        }

        /// <summary>
        /// Recomputes all five toolbar observers. It is called on permission changes and when a
        /// selected test's editors change.
        /// </summary>
        private void RefreshToolbarObservers()
        {
            canLockSelectedTests.RefreshValue();
            canRelinquishTests.RefreshValue();

            canRunClashTest.RefreshValue();
            canSyncWithIT.RefreshValue();
            canRunTestAndSync.RefreshValue();
        }

        /// <summary>
        /// Only marks the list and the selection dirty, and the panel rebuilds later. The removed
        /// tests themselves are not inspected.
        /// </summary>
        private void ClashTestsManager_ClashTestsRemovedHandler(List<ClashDetection.TestPanel.ClashTestDataWrapper> tests)
        {
            context.PanelController.SetListBuilderDirty();
            context.PanelController.SetIsSelectionDirty();
        }

        /// <summary>
        /// The right-click path builds the menu and then opens it at the mouse. The More button
        /// path only builds the menu, because its dropdown opens itself after BeforeOpening.
        /// </summary>
        private void OpenContextMenuRequestHandler()
        {
            BuildContextMenu();
            context.ContextMenu.OpenByMouse(null);
        }

        /// <summary>
        /// The panel's tick drives the filters' periodic processing.
        /// </summary>
        private void PanelController_OnTick()
        {
            context.Filters.ProcessTick();
        }

        private void Toolbar_ButtonMoreClickHandler()
        {
            BuildContextMenu();
        }

        /// <summary>
        /// Builds the option list for both the context menu and the More dropdown. It tallies each
        /// condition over the selected visible tests with an AmountHolder, which gives None, All or
        /// Any (mixed), and then adds the entries whose visibility getter passes. Visibility and
        /// interactability are both evaluated once inside builder.Add, so the menu is a snapshot.
        /// The action lambdas run later on the captured affectedClashTests list.
        /// </summary>
        private void BuildContextMenu()
        {
            // Ends any pending wait for a clash test before the selection snapshot is taken.
            OnEndWaitingForClashTestRequested?.Invoke();

            List<ClashDetection.TestPanel.ClashTestDataWrapper> affectedClashTests =
                context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList();
            // Read once and captured, so interactability reflects the state at the moment the menu
            // was built.
            bool allChangeOperationsDisabled = LoadedProject.AllChangeOperationsDisabled();

            var hasRightsForTestsState = new AmountHolder(ClashTestsRightsHelper.HasRightsToEditClashTest);
            var hasSyncWithITRightsForTestsState = new AmountHolder(ClashTestsRightsHelper.CanSyncClashTestWithIT);
            var hasRunAndSyncRightsState = new AmountHolder(ClashTestsRightsHelper.CanRunAndSyncWithITTest);
            var canCheckoutTestsState = new AmountHolder(ClashTestsRightsHelper.CanCurrentUserLockTest);
            var hasRunTestRightsForTestsState = new AmountHolder(ClashTestsRightsHelper.CanRunClashTest);
            var amountOfTestsLockedByMeFromThisDeviceOrLocalState = new AmountHolder(ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice);
            var amountOfTestsLockedByMeFromThisDevice = new AmountHolder(test => ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(test, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice));
            var amountOfTestsAvailableForArchive = new AmountHolder(test => test.Data.IsLocal || !test.Data.IsLocked || ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(test, ClashTestsRightsHelper.eLockType.LockedByMe));
            var amountOfLockedTest = new AmountHolder(clashTest => clashTest.Data.IsLocked); 

            var hasAdminRightsForTestsState = new AmountHolder(ClashTestsRightsHelper.HasAdminRightsForTest);
            var lockedByMeFromAnotherDeviceState = new AmountHolder(test => ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(test, ClashTestsRightsHelper.eLockType.LockedByMe));
            // Computed over all visible tests rather than the selection. Only the local relinquish
            // helpers use it, and only when nothing is selected.
            var amountOfTestsInPanelAvailableForRelinquish = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(context.PanelController.GetEnumerationOfAllVisiblePresenters().ToList(), 
                c => ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(c));

            var amountOfTestsWithCorrectVersion = new AmountHolder(ClashTestsManager.IsClashTestVersionCorrect);

            // One pass over the selection feeds every tally. With an empty selection, every holder
            // stays None.
            foreach (var clashTest in affectedClashTests)
            {
                amountOfTestsWithCorrectVersion.Check(clashTest);
                lockedByMeFromAnotherDeviceState.Check(clashTest);
                hasAdminRightsForTestsState.Check(clashTest);
                amountOfLockedTest.Check(clashTest);
                amountOfTestsAvailableForArchive.Check(clashTest);
                hasRightsForTestsState.Check(clashTest);
                hasSyncWithITRightsForTestsState.Check(clashTest);
                hasRunAndSyncRightsState.Check(clashTest);
                canCheckoutTestsState.Check(clashTest);
                hasRunTestRightsForTestsState.Check(clashTest);
                amountOfTestsLockedByMeFromThisDeviceOrLocalState.Check(clashTest);
                amountOfTestsLockedByMeFromThisDevice.Check(clashTest);
            }

            ContextMenuBuilder builder = new ContextMenuBuilder();
            // Checkout interactability comes from the toolbar observer, which rescans the visible
            // presenters instead of using the selection snapshot.
            builder.Add(UserText.ClashDetection_ResultsPanel_Checkout, 
                isVisibleGetter: () => canCheckoutTestsState.IsNotNone, 
                isInteractableGetter: () => canLockSelectedTests.RefreshValue(),
                action: () => CheckOutClashTests(affectedClashTests));

            // With a selection, the entry relinquishes exactly those tests. Without one, it
            // becomes Relinquish All and collects the qualifying visible tests only when clicked.
            if (affectedClashTests.Count != 0)
            {
                builder.Add(UserText.ClashTestPanel_ContextMenu_Relinquish,
                    isVisibleGetter: HasOnlyRelinquishVisibleClashTests,
                    isInteractableGetter: IsOnlyRelinquishInteractableClashTests,
                    action: () => RelinquishClashTests(affectedClashTests));
            }
            else
            {
                builder.Add(UserText.ClashTestPanel_ContextMenu_RelinquishAll,
                    isVisibleGetter: HasOnlyRelinquishVisibleClashTests,
                    isInteractableGetter: IsOnlyRelinquishInteractableClashTests,
                    action: () =>
                    {
                        var list = context.PanelController.GetEnumerationOfAllVisiblePresenters().Where(c => ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(c)).ToList();
                        RelinquishClashTests(list);
                    });
            }

            // IncGroupIndex starts a new group, and every option added after it carries the higher
            // index.
            builder.IncGroupIndex();
            // New test is listed for users with the create right and disabled when change
            // operations are off; it does not depend on the selection.
            builder.Add(UserText.ClashTestPanel_ContextMenu_NewClashTest, 
                isVisibleGetter: ClashTestsRightsHelper.HasRightsToCreateClashTest, 
                isInteractableGetter: () => !allChangeOperationsDisabled,
                action: () => CreateClashTestButtonClickHandler());
            // Duplicate is shown when at least one selected test has a correct version, but it is
            // enabled only when all of them do. Example: two selected tests where one fails the
            // version check give Any, so the entry is visible but disabled.
            builder.Add(UserText.Duplicate, 
                isVisibleGetter: () => ClashTestsRightsHelper.HasRightsToCreateClashTest() && affectedClashTests.Count > 0 && amountOfTestsWithCorrectVersion.IsNotNone,
                isInteractableGetter: () => !allChangeOperationsDisabled && amountOfTestsWithCorrectVersion.IsAll,
                action: () => DuplicateClashTests(affectedClashTests));
            // Rename needs exactly one selected test, with admin rights on it.
            builder.Add(UserText.Rename, 
                isVisibleGetter: () => affectedClashTests.Count == 1 && ClashTestsRightsHelper.HasAdminRightsForTest(affectedClashTests[0]),
                isInteractableGetter: () => !allChangeOperationsDisabled, 
                action: () => RenameClashTest(affectedClashTests[0]));
            // Importing settings needs every selected test to be both local or locked here and
            // under admin rights. With mixed rights, the entry is shown but disabled.
            builder.Add(UserText.ClashTestPanel_ContextMenu_ImportSettingsFromAnotherClashTest, 
                isVisibleGetter: () => affectedClashTests.Count > 0 && hasAdminRightsForTestsState.IsNotNone && ImportClashTestSettings.CanOpenWithTests(affectedClashTests),
                isInteractableGetter: () => amountOfTestsLockedByMeFromThisDeviceOrLocalState.IsAll && hasAdminRightsForTestsState.IsAll && !allChangeOperationsDisabled,
                action: ImportSettingsFromAnotherClashTestButtonClickedHandler);

            // Export and Import appear only when IsPcStandalone is true. Export is always enabled
            // whenever it is shown.
            builder.Add(UserText.Export,
                isVisibleGetter: () => affectedClashTests.Count > 0 && RuntimePropertiesShared.IsPcStandalone.Value,
                isInteractableGetter: () => true, 
                action: () => ExportClashTests(affectedClashTests));
            builder.Add(UserText.Import, 
                isVisibleGetter: () => ClashTestsRightsHelper.HasRightsToCreateClashTest() && RuntimePropertiesShared.IsPcStandalone.Value,
                isInteractableGetter: () => !allChangeOperationsDisabled,
                action: ImportButtonClickHandler);
            builder.IncGroupIndex();
            
            // Captions are chosen from the selection at build time and captured for the
            // confirmation dialog that ArchiveClashTests shows.
            var archiveCaptionsHolder = ClashDetectionDataHelper.GetCaptionsForArchiveTests(affectedClashTests);
            // Archive is enabled only with admin rights on every selected test and when every test
            // is local, unlocked or locked by the current user.
            builder.Add(archiveCaptionsHolder.ButtonCaption,
                isVisibleGetter: () => affectedClashTests.Count > 0 && hasAdminRightsForTestsState.IsNotNone,
                isInteractableGetter: () => hasAdminRightsForTestsState.IsAll && amountOfTestsAvailableForArchive.IsAll && !allChangeOperationsDisabled,
                action: () => ArchiveClashTests(affectedClashTests, archiveCaptionsHolder.WarningCaption, archiveCaptionsHolder.WarningOkButtonCaption));
            // Always listed, and enabled while any test is not filtered out. With no selection,
            // the history covers every visible test.
            builder.Add(UserText.ClashTestPanel_ContextMenu_VersionHistory,
                isVisibleGetter: () => true,
                isInteractableGetter: () => context.PanelController.TestsPresenters.Any(test => !test.isFiltered),
                action: () =>
                {
                    var testsForHistory = affectedClashTests; 
                        
                    if (testsForHistory.Count == 0)
                    {
                        testsForHistory = context.PanelController.GetEnumerationOfAllVisiblePresenters().ToList();
                    }
                        
                    ShowVersionsHistory(testsForHistory);
                });
            // Listed only for clash admins, and disabled in local projects.
            builder.Add(UserText.ClashTestPanel_ContextMenu_ShowArchivedTests,
                isVisibleGetter: ClashTestsRightsHelper.HasClashAdminRights,
                isInteractableGetter: () => !LoadedProject.Instance.IsLocal,
                action: ShowArchivedTests);
            // Discarding local changes requires every selected test to be locked by the current
            // user on this device.
            builder.Add(UserText.ClashTestPanel_ContextMenu_DiscardLocalChanges, 
                isVisibleGetter: () => affectedClashTests.Count > 0 && amountOfTestsLockedByMeFromThisDevice.IsNotNone,
                isInteractableGetter: () => amountOfTestsLockedByMeFromThisDevice.IsAll && !allChangeOperationsDisabled,
                action: () => DiscardLocalChangesButtonHandler(affectedClashTests));
            builder.IncGroupIndex();
            // The three run and sync entries follow one pattern. Each is shown when some selected
            // test passes its rights check, and enabled only when all pass and change operations
            // are allowed.
            builder.Add(UserText.ClashTestPanel_ContextMenu_RunClashDetection, 
                isVisibleGetter: () => affectedClashTests.Count > 0 && hasRunTestRightsForTestsState.IsNotNone,
                isInteractableGetter: () => hasRunTestRightsForTestsState.IsAll && !allChangeOperationsDisabled,
                action: () => RunClashDetection(affectedClashTests));
            builder.Add(UserText.ClashTestPanel_ContextMenu_SyncWithIT, 
                isVisibleGetter: () => affectedClashTests.Count > 0 && hasSyncWithITRightsForTestsState.IsNotNone,
                isInteractableGetter: () => hasSyncWithITRightsForTestsState.IsAll && !allChangeOperationsDisabled,
                action: () => SyncWithIT(affectedClashTests));
            builder.Add(UserText.ClashTestPanel_ContextMenu_RunClashTestAndSyncWithIT, 
                isVisibleGetter: () => affectedClashTests.Count > 0 && hasRunAndSyncRightsState.IsNotNone,
                isInteractableGetter: () => hasRunAndSyncRightsState.IsAll && !allChangeOperationsDisabled,
                action: () => RunClashDetectionAndSyncWithIT(affectedClashTests));
            // Regrouping also needs every selected test to be local or locked here, in addition to
            // edit rights on all of them.
            builder.Add(UserText.ClashTestPanel_ContextMenu_RegroupClashes, 
                isVisibleGetter: () => affectedClashTests.Count > 0 && hasRightsForTestsState.IsNotNone,
                isInteractableGetter: () => amountOfTestsLockedByMeFromThisDeviceOrLocalState.IsAll && hasRightsForTestsState.IsAll && !allChangeOperationsDisabled,
                action: () => RegroupClashTests(affectedClashTests));

            builder.IncGroupIndex();

            // Force relinquish targets locks held elsewhere. It is shown when some selected test
            // is locked, not every test is locked by the current user here, and the user has admin
            // rights on some test or holds some lock from another device. Example: two tests, both
            // locked by other users, with admin rights on both, give a visible and enabled entry.
            builder.Add(UserText.ClashTestPanel_ContextMenu_ForceRelinquish,
                isVisibleGetter: () =>
                {
                    bool allTestsLockedByMeFromThisDevice = amountOfTestsLockedByMeFromThisDevice.IsAll;
                    bool hasAdminRightsOrAdminUnused = hasAdminRightsForTestsState.IsNotNone;
                    bool lockedByMeFromAnotherDevice = lockedByMeFromAnotherDeviceState.IsNotNone;  
                    return affectedClashTests.Count > 0 && !allTestsLockedByMeFromThisDevice &&
                           amountOfLockedTest.IsNotNone && (hasAdminRightsOrAdminUnused || lockedByMeFromAnotherDevice) ;
                },
                isInteractableGetter: () =>
                    ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, 
                            test => ClashTestsRightsHelper.HasAdminRightsForTest(test) || ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(test, ClashTestsRightsHelper.eLockType.LockedByMe)) == ClashTestsRightsHelper.eAmount.All
                        && !allChangeOperationsDisabled && amountOfTestsLockedByMeFromThisDevice.IsNotAll,
                action: () => ForceRelinquishClashTests(affectedClashTests)
            );
            // Replaces the dropdown's options with this build's snapshot.
            context.ContextMenu.SetOptions(builder.Options);

            // Local helpers shared by both Relinquish variants. With a selection they use the
            // selection tally; without one they use the panel-wide count.
            bool HasOnlyRelinquishVisibleClashTests()
            {
                if (affectedClashTests.Count > 0)
                {
                    return amountOfTestsLockedByMeFromThisDeviceOrLocalState.IsNotNone;
                }

                return amountOfTestsInPanelAvailableForRelinquish != ClashTestsRightsHelper.eAmount.None;
            }

            // Disabled outright when change operations are off. Otherwise, a selection must
            // consist only of tests that are local or locked here, while without a selection any
            // one qualifying visible test is enough.
            bool IsOnlyRelinquishInteractableClashTests()
            {
                if (allChangeOperationsDisabled)
                {
                    return false;
                }

                if (affectedClashTests.Count > 0)
                {
                    return amountOfTestsLockedByMeFromThisDeviceOrLocalState.IsAll;
                }

                return amountOfTestsInPanelAvailableForRelinquish != ClashTestsRightsHelper.eAmount.None;
            }
        }

        /// <summary>
        /// Only tests locked by someone other than the current user are sent. Example: three
        /// selected tests, two locked by others, give the multi caption formatted with 2. Nothing
        /// is sent until the user confirms, and a failed result shows a single error built from the
        /// manager's UserInfo.
        /// </summary>
        private void ForceRelinquishClashTests(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            var clashTestToRelinquish = clashTests
                .Where(c => c.Data.IsLocked && !c.Data.IsLockedByMe)
                .Select(c => (IClashesTest)c.Data).ToList();
            
            string notificationCaption = null;
            if (clashTestToRelinquish.Count == 1)
            {
                notificationCaption = UserText.ClashDetection_ResultPanel_ForceRelinquish_Single;
            }
            else
            {
                notificationCaption = string.Format(UserText.ClashDetection_ResultPanel_ForceRelinquish_Multi, clashTestToRelinquish.Count);
            }

            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(notificationCaption,
                UserText.Proceed,
                UserText.Cancel,
                value =>
                {
                    if (value)
                    {
                        // The statistic is recorded on confirmation, before the result is known.
                        global::Statistics.AddStat(StatActionType.ClashForceRelinquish);
                        ClashTestsManager.Instance.ForceRelinquishClashTests(clashTestToRelinquish, (result) => {
                            if (!result.IsOk)
                            {
                                string message = null;
                                if (clashTests.Count == 1)
                                {
                                    message = string.Format(UserText.ClashDetection_CantForceRelinquishTest, clashTests[0].Name, result.UserInfo);
                                }
                                else
                                {
                                    message = string.Format(UserText.ClashDetection_CantForceRelinquishTests, clashTests.Count, result.UserInfo);
                                }
                                SingletonShared<IMessageBoxPopup>.Instance.ShowError(message);
                            }
                        });
                    }
                });
        }

        /// <summary>
        /// Asks for confirmation with the test count in the caption, then discards the local
        /// changes. The result callback is empty, so outcomes are not reported here.
        /// </summary>
        private void DiscardLocalChangesButtonHandler(List<ClashDetection.TestPanel.ClashTestDataWrapper> tests)
        {
            var message = string.Format(UserText.ClashDetection_DiscardUnsyncedChanges_WarningCaption, tests.Count);
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, (value) =>
            {
                if (value)
                {
                    ClashTestsManager.Instance.DiscardLocalChanges(tests, true, (result) => {});
                }
            });
        }

        /// <summary>
        /// Records the statistic and opens the archived-tests screen. Nothing from the current
        /// selection is passed to it.
        /// </summary>
        private void ShowArchivedTests()
        {
            Statistics.AddStat(StatActionType.ClashShowArchived);
            LSingleton<ShowArchivedClashTestsScreen>.Instance.Open();
        }

        /// <summary>
        /// Opens the single-test view for one test and the multi-test view for more than one. An
        /// empty list opens nothing, but the statistic is still recorded.
        /// </summary>
        private void ShowVersionsHistory(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            Statistics.AddStat(StatActionType.ClashHistory);
            if (clashTests.Count == 1)
            {
                LSingleton<ShowSingleClashTestRevision>.Instance.Open(clashTests[0]);
            }
            else if (clashTests.Count > 1)
            {
                LSingleton<ShowMultiClashTestRevision>.Instance.Open(clashTests);
            }
        }

        /// <summary>
        /// Reads the selection from the panel at click time instead of from the menu snapshot. The
        /// chosen settings are applied only when the dialog reports success. The lambda's context
        /// parameter is the dialog result and hides the field of the same name.
        /// </summary>
        private void ImportSettingsFromAnotherClashTestButtonClickedHandler()
        {
            var selectedTests = context.PanelController.GetSelectedClashTests();

            ImportClashTestSettings.Instance.Open(selectedTests,
                context =>
                {
                    if (context.SuccessResult)
                    {
                        ClashTestsManager.Instance.ImportSettingsFromClashTestToClashTests(selectedTests, context);
                    }
                });
        }
        
        /// <summary>
        /// After a non-empty import, scrolls to the last imported test and then selects all of
        /// them. A null or empty result leaves the panel unchanged.
        /// </summary>
        private void ImportButtonClickHandler()
        {
            ClashTestsManager.Instance.ImportClashTests(
                imported =>
                {
                    if (imported != null && imported.Count > 0)
                    {
                        context.PanelController.ScrollTo(imported[imported.Count - 1]);
                        context.PanelController.SelectClashTests(imported);
                    }
                });
        }

        private void ExportClashTests(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            ClashTestsManager.Instance.ExportClashTests(clashTests);         
        }
        
        /// <summary>
        /// Reports failures only. The first non-empty UserInfo among the failed results goes into
        /// the message. One failure uses the first test's name, and more failures use their count.
        /// Example: three tests with two failures give the plural message formatted with 2.
        /// </summary>
        private void RelinquishClashTests(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            OnEndWaitingForClashTestRequested?.Invoke();

            ClashTestsManager.Instance.RelinquishClashTests(clashTests, (results) => {
                var userInfo = "";
                int failsAmount = 0;
                foreach(var result in results)
                {
                    if(!result.IsOk)
                    {
                        failsAmount++;
                        if(string.IsNullOrEmpty(userInfo))userInfo = result.UserInfo;
                    }
                }

                if (failsAmount == 0) return;

                string message = null;
                if (failsAmount == 1)
                {
                    message = string.Format(UserText.ClashDetection_CantRelinquishTest, clashTests[0].Name, userInfo);
                }
                else
                {
                    message = string.Format(UserText.ClashDetection_CantRelinquishTests, failsAmount, userInfo);
                }
                SingletonShared<IMessageBoxPopup>.Instance.ShowError(message);
            });
        }
        
        /// <summary>
        /// If any test fails the version check, the method stops with an explanatory dialog.
        /// Otherwise the user confirms with the pre-chosen captions, the tests are archived and the
        /// panel's selection is marked dirty.
        /// </summary>
        private void ArchiveClashTests(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests, string waningCaption, string buttonOkCaption)
        {
            if (TryToShowHighVersionError(clashTests))
            {
                return;
            }
            
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(waningCaption, buttonOkCaption, UserText.Cancel, value =>
            {
                if (value)
                {
                    ClashTestsManager.Instance.ArchiveTests(clashTests);
                    context.PanelController.SetIsSelectionDirty();
                }
            });
        }

        /// <summary>
        /// Returns true when it showed a dialog. The title depends on whether one or several tests
        /// were passed and on whether any passed test is local. The content depends on how many
        /// tests fail the version check. Example: four tests with one failing give the Many title
        /// and the single-name content, and four tests all failing give the all-tests content.
        /// </summary>
        private bool TryToShowHighVersionError(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            // The query is lazy, so Count and First each run it again over clashTests.
            var clashTestsWithLowVersion = clashTests.Where(t => !ClashTestsManager.IsClashTestVersionCorrect(t));

            int lowVersionCount = clashTestsWithLowVersion.Count();
            if (lowVersionCount == 0)
            {
                return false;
            }
                
            // Checks every passed test for IsLocal, not only the ones that failed the version
            // check.
            bool hasLocalClashTestWithLowVersion = clashTests.Any(t => t.Data.IsLocal);
            string pageTitle;
            if (clashTests.Count == 1)
            {
                pageTitle = hasLocalClashTestWithLowVersion ? TITLE_DELETE_ONE : TITLE_ARCHIVE_ONE;
            }
            else
            {
                pageTitle = hasLocalClashTestWithLowVersion ? TITLE_ARCHIVE_OR_DELETE_MANY : TITLE_ARCHIVE_MANY;
            }
            
            pageTitle = pageTitle.LocalizeString();
            string contextWindowContent = "";
            if (lowVersionCount == clashTests.Count)
            {
                contextWindowContent = lowVersionCount == 1 ? CONTENT_ARCHIVE_ONETEST : CONTENT_ARCHIVE_ALLTESTS;
                contextWindowContent = contextWindowContent.LocalizeString();
            }
            else if (lowVersionCount == 1)
            {
                contextWindowContent = CONTENT_ARCHIVE_ONE_WITH_NAME.LocalizeString().FormatString(clashTestsWithLowVersion.First().Name);
            }
            else
            {
                //save odd space in localization for the loc file and generate shorter string
                string shortString = ListUtil.GetGenericShortCaptionForEnumerable(clashTestsWithLowVersion.Select(t => t.Name), 2);
                contextWindowContent = CONTENT_ARCHIVE_MANY_WITH_NAME.LocalizeString().FormatString(shortString);
            }

            // The dialog has a single OK button, bound to Return, that does nothing beyond
            // closing.
            MessageBoxContext context = new MessageBoxContext()
            {
                HeaderContext = new MessageBoxHeader(eMessageBoxHeaderType.None, pageTitle),
                Button1 = new MessageBoxButton(UserText.OK, () => { }, eButtonStyle.Primary, KeyCode.Return)
            };
            MessageBoxPopup.Instance.ShowMessage(contextWindowContent, context);
            return true;
        }
        /// <summary>
        /// Shows the input window prefilled with the current name and passes the confirmed value
        /// straight to the manager.
        /// </summary>
        private void RenameClashTest(ClashDetection.TestPanel.ClashTestDataWrapper clashTest)
        {
            InputWindow.Instance.Show(inputWindowConnector, UserText.ClashTestInfo_Name, null, null, null, (value) =>
            {
                ClashTestsManager.Instance.SetClashTestName(clashTest.Data, value);
            }, null, clashTest.Name);
        }

        /// <summary>
        /// Once the manager reports the new tests, they are selected, and the statistic describes
        /// the source tests.
        /// </summary>
        private void DuplicateClashTests(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            ClashTestsManager.Instance.DuplicateClashTests(clashTests, (newTests) => {
                context.PanelController.SelectClashTests(newTests);
                SendStatsDuplication(clashTests);
            });
        }

        /// <summary>
        /// Sends the number of duplicated tests together with the distinct set of their test types.
        /// Tests whose type cannot be read are left out of the set but still counted.
        /// </summary>
        private static void SendStatsDuplication(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTestsToDuplicate)
        {
            var clashTestTypes = new HashSet<TestTypeEnum>();
            foreach (var clashTest in clashTestsToDuplicate)
            {
                if (TryGetTestType(clashTest, out var clashTestType))
                {
                    clashTestTypes.Add(clashTestType);
                }
            }

            var typesStrings = clashTestTypes.Select(t => t.ToString()).ToArray();
            Statistics.AddStat(StatActionType.ClashDuplicateGroups, new Dictionary<string, string>()
            {
                { "Count", clashTestsToDuplicate.Count.ToString() }  
            }, ("actionType", typesStrings));
        }

        private static bool TryGetTestType(ClashDetection.TestPanel.ClashTestDataWrapper ct, out TestTypeEnum clashTestType)
        {
            return ct.Data.Revision.Customization.Rule.TestType.TryFromInt(TestTypeEnum.Hard, out clashTestType);
        }

        /// <summary>
        /// Locks the tests by passing their data as IClashesTest. No completion callback is given.
        /// </summary>
        private void CheckOutClashTests(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            OnEndWaitingForClashTestRequested?.Invoke();
            
            ClashTestsManager.Instance.LockClashTestsOrShowError(clashTests.ConvertAll(c => (IClashesTest)c.Data), null);
        }

        /// <summary>
        /// Flips the settings panel and keeps the toggle state in step with it. When opening, the
        /// panel is given the current selection, because it was not tracking the selection while
        /// hidden.
        /// </summary>
        private void Toolbar_ToggleClashTestSettingsHandler()
        {
            bool show = !context.SettingsPanel.Visible;
            context.SettingsPanel.Visible = show;
            context.Toolbar.ToggleClashTestSettings.SetState(show);

            if (show)
            {
                List<ClashDetection.TestPanel.ClashTestDataWrapper> affectedClashTests =
                    context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList();
                context.SettingsPanel.RefreshSelection(affectedClashTests);
            }
        }

        /// <summary>
        /// Proceeds only when the panel reports at least one selected test. The task is handed to
        /// HandleExceptions rather than awaited, so the caller returns at once and the settings
        /// panel refreshes after the run completes.
        /// </summary>
        private void RunClashDetection(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            OnEndWaitingForClashTestRequested?.Invoke();
            
            if (context.PanelController.CountSelected > 0)
            {
                Statistics.AddStat(StatActionType.ClashDetectGroups);
                RunClashTestAsync().HandleExceptions();
            }
            
            async Task RunClashTestAsync()
            {
                await ClashTestsManager.Instance
                    .RunClashTests(clashTests
                        .ConvertAll(c => (IClashesTest)c.Data));
                                
                RefreshSettingsCanvas();
            }
        }

        /// <summary>
        /// Sync has no emptiness check and records its statistic first. After the sync completes,
        /// each test's Issues column is redrawn and the settings panel is refreshed.
        /// </summary>
        private void SyncWithIT(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            Statistics.AddStat(StatActionType.ClashSyncGroups);
            OnEndWaitingForClashTestRequested?.Invoke();
            
            SyncWithITAsync().HandleExceptions();

            async Task SyncWithITAsync()
            {
                await ClashTestsManager.Instance
                    .SyncTestsWithIT(clashTests
                        .ConvertAll(c => (IClashesTest) c.Data));

                foreach (var clashTest in clashTests)
                {
                    clashTest.RefreshColumnVisual(eHeaderType.Issues);
                }
                
                RefreshSettingsCanvas();
            }
        }

        /// <summary>
        /// Skips both the statistic and the run for an empty list. Otherwise it runs and syncs in
        /// one manager call, then refreshes the settings panel.
        /// </summary>
        private void RunClashDetectionAndSyncWithIT(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            OnEndWaitingForClashTestRequested?.Invoke();

            if (clashTests.Count > 0)
            {
                Statistics.AddStat(StatActionType.ClashDetectAndSyncGroups);
                RunAndSyncWithITAsync().HandleExceptions();
            }
            
            async Task RunAndSyncWithITAsync()
            {
                await ClashTestsManager.Instance
                    .RunClashTestsAndSyncWithIT(clashTests
                        .ConvertAll(c => (IClashesTest) c.Data));
                
                RefreshSettingsCanvas();
            }
        }

        /// <summary>
        /// Does nothing for an empty list; otherwise it regroups the tests through the manager and
        /// awaits the result.
        /// </summary>
        private async void RegroupClashTests(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
        {
            if (clashTests.Count > 0)
            {
                Statistics.AddStat(StatActionType.ClashRegroup);
                await ClashTestsManager.Instance.RegroupClashTests(clashTests.ConvertAll(c => (IClashesTest) c.Data));
            }
        }
 
        /// <summary>
        /// When the wizard reports a created, non-null test, that test is selected and scrolled
        /// into view. Cancelling leaves the panel as it is.
        /// </summary>
        private void CreateClashTestButtonClickHandler()
        {
            OnEndWaitingForClashTestRequested?.Invoke();

            ClashTestCreationWizard.StartCreatingClashTest((created, clashTest) =>
            {
                if (created)
                {
                    if (clashTest != null)
                    {
                        context.PanelController.SelectClashTest(clashTest);
                        context.PanelController.ScrollTo(clashTest);
                    }
                }
            });
        }
        
        /// <summary>
        /// Applies a change at once when the window is active, and otherwise queues it for
        /// ApplyAccumulatedChanges.
        /// </summary>
        private void ClashTestsManager_ClastTestChangedHandler(ClashDetection.TestPanel.ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField field, ClashTestsManager.eChangeFieldSource source)
        {
            if (isWindowActive)
            {
                ApplyChange(clashTest, field, source);
            }
            else
            {
                accumulatedChanges.Add(new AccumulatedChanges(clashTest, field, source));
            }
        }

        /// <summary>
        /// Forwards one change to the panel, the filters and the settings panel, in that order.
        /// Toolbar observers are recomputed only when the changed test is selected and the field
        /// flags include Editors.
        /// </summary>
        private void ApplyChange(ClashDetection.TestPanel.ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField field,
            ClashTestsManager.eChangeFieldSource source)
        {
            context.PanelController.ClashTestChangedHandler(clashTest, field, source);
            context.Filters.ProcessClashTestChanged(clashTest, field);
            context.SettingsPanel.ProcessTestChanged(clashTest);
            
            if(clashTest.IsSelected && field.HasFlag(ClashTestsManager.eClashTestChangedField.Editors))
                RefreshToolbarObservers();
        }

        /// <summary>
        /// Refreshes every toolbar observer and, if the settings panel is shown, gives it the new
        /// selection snapshot. A hidden settings panel is updated when it is next toggled on.
        /// </summary>
        private void Panel_SelectionChangedHandler()
        {
            canRelinquishTests.RefreshValue();
            canLockSelectedTests.OnSelectionChangedHandler();
            canRunClashTest.RefreshValue();
            canSyncWithIT.RefreshValue();
            canRunTestAndSync.RefreshValue();

            if (context.SettingsPanel.Visible)
            {
                List<ClashDetection.TestPanel.ClashTestDataWrapper> affectedClashTests =
                    context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList();
                context.SettingsPanel.RefreshSelection(affectedClashTests);
            }
        }
        
        /// <summary>
        /// Only relays the request outward; this mode does not open results itself.
        /// </summary>
        private void PanelController_OpenClashTestRequestedHandler(ClashDetection.TestPanel.ClashTestDataWrapper test)
        {
            OnOpenClashTestResultsRequested?.Invoke(test);
        }

        /// <summary>
        /// Both scene events recompute the clash detection status of every test the manager holds,
        /// not just the visible ones.
        /// </summary>
        private void SceneLoader_SceneLinksMovedHandler()
        {
            RefreshCDStatusInAllClashTests();    
        }

        private void SceneLoader_SceneLoaded()
        {
            RefreshCDStatusInAllClashTests();    
        }
        
        private void RefreshCDStatusInAllClashTests()
        {
            foreach (var ct in ClashTestsManager.Instance.ClashTests)
            {
                ct.RefreshCDStatus();    
            }
        }

        public void WindowChangedStateHandler(ClashDetectionWindowController.eWindowState from,
            ClashDetectionWindowController.eWindowState to)
        {
            // Only the VisibleActivated state counts as active. Every other target state,
            // including unchanged states, defers updates.
            if (to == ClashDetectionWindowController.eWindowState.VisibleActivated)
            {
                isWindowActive = true;
                // Replays whatever was deferred while the window was inactive.
                ApplyAccumulatedChanges();
            }
            else
            {
                isWindowActive = false;
            }
        }

        /// <summary>
        /// The admin-rights refresh comes first, then each queued change in arrival order,
        /// including repeats for the same test. The queue is cleared afterwards.
        /// </summary>
        private void ApplyAccumulatedChanges()
        {
            if (clashAdminsRightsChanged)
            {
                clashAdminsRightsChanged = false;
                context.PanelController.ClashTestAdminRightsChangedHandler();
            }

            foreach (var change in accumulatedChanges)
            {
                ApplyChange(change.ClashTest, change.Field, change.Source);
            }
            accumulatedChanges.Clear();
        }
        
        /// <summary>
        /// Handler for the create-test observer, set in the constructor, so it runs whether or not
        /// the mode is active.
        /// </summary>
        private void CreateClashTestsRightsChanged(bool hasRights)
        {
            context.Toolbar.ButtonCreateClashTest.interactable = hasRights;
        }

        /// <summary>
        /// Hides and reshows the settings panel only when it is visible, so a hidden panel stays
        /// hidden.
        /// </summary>
        private void RefreshSettingsCanvas()
        {
            if (context.SettingsPanel.Visible)
            {
                context.SettingsPanel.Visible = false;
                context.SettingsPanel.Visible = true;
            }
        }

        /// <summary>
        /// Create-test permission is true only when the rights observer grants it and the loaded
        /// project is not local. With no loaded project, IsLocal reads as false, so the right alone
        /// decides. The value is recomputed on rights changes and whenever a non-null project is
        /// loaded.
        /// </summary>
        private class CanCreateClashTest : EventedProperty<bool>
        {
            private ProjectRightsObserver createClashTestRightsObs =
                new((Marker.OP)75);

            public CanCreateClashTest()
            {
                createClashTestRightsObs.Awake();
                createClashTestRightsObs.SetHandlerAndCall(RightsChangedHandler);
                LoadedProject.OnProjectWasChanged += LoadedProjectChangedHandler;
            }

            private void RightsChangedHandler(bool hasRight)
            {
                Refresh();
            }

            private void LoadedProjectChangedHandler(ralveto.Project from, ralveto.Project to)
            {
                if (to != null)
                {
                    Refresh();
                }
            }

            private void Refresh()
            {
                var isProjectLocal = LoadedProject.Instance?.IsLocal ?? default;
                Value = createClashTestRightsObs.Value && !isProjectLocal;
            }
        }

        /// <summary>
        /// True when at least one visible test is selected and every selected test may be run and
        /// synced. The first failing test ends the scan. When change operations are disabled,
        /// RefreshValue returns before calling Refresh.
        /// </summary>
        public class CanRunTestAndSyncWithIT : EventedProperty<bool>
        {
            private Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter;

            private bool canRunAndSync;

            public CanRunTestAndSyncWithIT(Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            public void RefreshValue()
            {
                canRunAndSync = false;

                if (LoadedProject.AllChangeOperationsDisabled()) return;
                
                foreach (var clashTest in visibleClashTestsGetter.Invoke())
                {
                    if (clashTest.IsSelected)
                    {
                        canRunAndSync = true;   
                        
                        if (!ClashTestsRightsHelper.CanRunAndSyncWithITTest(clashTest))
                        {
                            canRunAndSync = false;
                            break;
                        }
                    }
                }

                Refresh();
            }

            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canRunAndSync;
            }
        }

        /// <summary>
        /// Same scan as the run-and-sync observer, with the check CanSyncClashTestWithIT applied to
        /// each selected visible test.
        /// </summary>
        public class CanSyncWithIT : EventedProperty<bool>
        {
            private Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter;

            private bool canRunSync;

            public CanSyncWithIT(Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            public void RefreshValue()
            {
                canRunSync = false;

                if (LoadedProject.AllChangeOperationsDisabled()) return;
                
                foreach (var clashTest in visibleClashTestsGetter.Invoke())
                {
                    if (clashTest.IsSelected)
                    {
                        canRunSync = true;
                        
                        if (!ClashTestsRightsHelper.CanSyncClashTestWithIT(clashTest))
                        {
                            canRunSync = false;
                            break;
                        }
                    }
                }

                Refresh();
            }

            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canRunSync;
            }
        }

        /// <summary>
        /// Same scan again, with the check CanRunClashTest applied to each selected visible test.
        /// </summary>
        public class CanRunClashTest : EventedProperty<bool>
        {
            private Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter;

            private bool canRunTests;

            public CanRunClashTest(Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            public void RefreshValue()
            {
                canRunTests = false;

                if (LoadedProject.AllChangeOperationsDisabled()) return;
                
                foreach (var clashTest in visibleClashTestsGetter.Invoke())
                {
                    if (clashTest.IsSelected)
                    {
                        canRunTests = true;
                        
                        if (!ClashTestsRightsHelper.CanRunClashTest(clashTest))
                        {
                            canRunTests = false;
                            break;
                        }
                    }
                }

                Refresh();
            }

            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canRunTests;
            }
        }

        /// <summary>
        /// With a selection, every selected visible test must be local or locked here. With none,
        /// one qualifying visible test is enough. Example: nothing selected and one visible test
        /// locked here gives true. This observer has no early exit and always calls Refresh.
        /// </summary>
        public class CanRelinquishTests : EventedProperty<bool>
        {
            private Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter;

            private bool canRelinquingTests;

            public CanRelinquishTests(Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            public void RefreshValue()
            {
                var hasSelectedBefore = false;
                var canRun = false;

                // The same enumeration is walked a second time when nothing is selected.
                var visibleTest = visibleClashTestsGetter.Invoke();

                foreach (var clashTest in visibleTest)
                {
                    if (clashTest.IsSelected)
                    {
                        hasSelectedBefore = true;
                        canRun = true;
                        
                        if (!ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(clashTest))
                        {
                            canRun = false;
                            break;
                        }
                    }
                }

                if (hasSelectedBefore)
                {
                    canRelinquingTests = canRun;
                }
                else
                {
                    canRelinquingTests = false;

                    //Проверка по всем ClashTest-ам.
                    foreach (var clashTest in visibleTest)
                    {
                        if (ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(clashTest))
                        {
                            canRelinquingTests = true;

                            break;
                        }
                    }
                }

                Refresh();
            }

            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canRelinquingTests;
            }
        }

        /// <summary>
        /// True only if every selected visible test is editable, every locked one is locked by the
        /// current user on this device, and at least one selected test is neither locked nor local,
        /// so there is something to check out. Example: an unlocked remote test A plus a test B
        /// locked here gives true, while B alone gives false.
        /// </summary>
        public class CanLockSelectedTests : EventedProperty<bool>
        {
            private Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter;

            private bool canLockSelectedTests;

            public CanLockSelectedTests(Func<IEnumerable<ClashDetection.TestPanel.ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            public void OnSelectionChangedHandler()
            {
                RefreshValue();
            }

            /// <summary>
            /// Returns Value so the context menu can use the call as its interactability check.
            /// When change operations are disabled, it returns false without calling Refresh.
            /// </summary>
            public bool RefreshValue()
            {
                canLockSelectedTests = false;
                if (LoadedProject.AllChangeOperationsDisabled()) return canLockSelectedTests;

                bool hasSelectedBefore = false;
                bool hasNotLockedTests = false;

                foreach (var clashTest in visibleClashTestsGetter.Invoke())
                {
                    if (clashTest.IsSelected)
                    {
                        hasSelectedBefore = true;
                        if (!ClashTestsRightsHelper.HasRightsToEditClashTest(clashTest))
                        {
                            hasSelectedBefore = false;
                            break;
                        }
                        else
                        {
                            if (clashTest.Data.IsLocked)
                            {
                                if (!ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(clashTest,
                                        ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice))
                                {
                                    hasSelectedBefore = false;
                                    break;
                                }
                            }
                            else
                            {
                                if (!clashTest.Data.IsLocal)
                                {
                                    hasNotLockedTests = true;
                                }
                            }
                        }
                    }
                }

                canLockSelectedTests = hasSelectedBefore && hasNotLockedTests;
                
                Refresh();

                return Value;
            }

            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canLockSelectedTests; 
            }
        }
        
        /// <summary>
        /// Tallies one predicate over a sequence of tests. The first result sets All or None, and
        /// the first result that differs locks the value at Any. Example: true, true, false gives
        /// All and then Any, while no calls leave None. A null condition counts as false.
        /// </summary>
        private struct AmountHolder
        {
            private ClashTestsRightsHelper.eAmount amount;
            
            private Func<ClashDetection.TestPanel.ClashTestDataWrapper, bool> condition;
            
            private bool inited;
            private bool lastValue;
            private bool locked;

            public bool IsNotNone => !IsNone;

            public bool IsNone => Value == ClashTestsRightsHelper.eAmount.None;

            public bool IsAny => Value == ClashTestsRightsHelper.eAmount.Any;

            public bool IsNotAll => !IsAll;

            public bool IsAll => Value == ClashTestsRightsHelper.eAmount.All;

            public ClashTestsRightsHelper.eAmount Value
            {
                readonly get
                {
                    return amount;
                }
                
                private set
                {
                    amount = value;
                }
            }

            public AmountHolder(Func<ClashDetection.TestPanel.ClashTestDataWrapper, bool> condition)
            {
                this.condition = condition;
                inited = false;
                lastValue = false;
                locked = false;
                amount = ClashTestsRightsHelper.eAmount.None;
                Value = ClashTestsRightsHelper.eAmount.None;
            }

            public void Check(ClashDetection.TestPanel.ClashTestDataWrapper test)
            {
                // A null condition is treated as a false result.
                AddValue(condition?.Invoke(test) ?? false);
            }

            private void AddValue(bool value)
            {
                // Once the value is Any, further checks are ignored.
                if (locked) return;
                
                if (!inited)
                {
                    inited = true;
                    lastValue = value;
                    Value = value ? ClashTestsRightsHelper.eAmount.All : ClashTestsRightsHelper.eAmount.None;
                    return;
                }

                if (lastValue != value)
                {
                    LockWithAny();
                }
            }

            private void LockWithAny()
            {
                if (locked) return;
                Value = ClashTestsRightsHelper.eAmount.Any;
                locked = true;
            }
        }
        
        /// <summary>
        /// One deferred change, stored exactly as received from the manager.
        /// </summary>
        private struct AccumulatedChanges
        {
            public ClashDetection.TestPanel.ClashTestDataWrapper ClashTest;
            public ClashTestsManager.eClashTestChangedField Field;
            public ClashTestsManager.eChangeFieldSource Source;

            public AccumulatedChanges(ClashDetection.TestPanel.ClashTestDataWrapper clashTest,
                ClashTestsManager.eClashTestChangedField field,
                ClashTestsManager.eChangeFieldSource source)
            {
                ClashTest = clashTest;
                Field = field;
                Source = source;
            }
        }

        /// <summary>
        /// Collects dropdown options in the order they are added. Add evaluates both getters
        /// immediately: entries that are not visible are dropped, and interactability is fixed at
        /// build time.
        /// </summary>
        private class ContextMenuBuilder
        {
            private int groupIndex = 0;

            /// <summary>
            /// Starts with room for 16 options.
            /// </summary>
            public List<AppProfiler.DropdownOptions> Options = new (16);

            public void IncGroupIndex() => groupIndex++;
            
            public void Add(string name, Func<bool> isVisibleGetter, Func<bool> isInteractableGetter, Action action)
            {
                if (isVisibleGetter.Invoke())
                {
                    Options.Add(new AppProfiler.DropdownOptions(name, null, null, action, groupIndex, 
                        isInteractableGetter.Invoke()));
                }
            }
        }
        
        /// <summary>
        /// The set of UI references the mode works through. It is a struct, so the mode holds its
        /// own copy of these references.
        /// </summary>
        public struct Context
        {
            public ClashTestPanelController PanelController;
            public FiltersController Filters;
            public GameObject ClashTestTab;
            public ClashTestToolbar Toolbar;
            public ClashTestSettingsPanel SettingsPanel;
            public Dropdown ContextMenu;
        }
    }
}
