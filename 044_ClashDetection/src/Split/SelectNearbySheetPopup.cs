/*
 * Runs a popup for picking a nearby sheet from a searchable list, with a button that hands the
 * choice over to the sheet gallery instead. Open stores the candidate list, the sheet-to-PortSort
 * lookup and the preselected sheet, then UpdateView filters by the search text and feeds the list.
 * Toggling a sheet records it and enables OK. OK or a submit from the list packs the sheet and any
 * PortSort into a SelectedNearbySheetInfo, raises Submitted and closes. Visibility is the canvas
 * enabled flag, mirrored into an evented property, and hotkeys are handled only while the popup is
 * active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Split
{
    public class SelectNearbySheetPopup : ui7.HotkeyBlockerBase
    {
        [SerializeField] private ui7.SingleSelectableGroupController selectableGroupController;
        [SerializeField] private NearbySheetsPopup.NearbySheetsList nearbySheetsList;
        [SerializeField] private GameObject searchResultsDisplay;
        [SerializeField] private GameObject noResultsDisplay;
        [SerializeField] private ui7.InputField7 searchField;
        [SerializeField] private Button selectSheetFormGalleryButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button okButton;
        [SerializeField] private Canvas canvas;
        [SerializeField] private GameObject clearSearchButton;

        public event Action<NearbySheetsPopup.SelectedNearbySheetInfo> Submitted;
        /// <summary>
        /// Needs both the GameObject active in the hierarchy and the canvas enabled, so a hidden
        /// canvas on an active object makes Consume ignore input.
        /// </summary>
        public override bool IsActive => gameObject.activeInHierarchy && IsVisible;

        public bool IsVisible
        {
            get => canvas.enabled;
            private set
            {
                // The canvas and isVisibleProp are written together, so listeners on the property
                // always match what is on screen.
                canvas.enabled = value;
                isVisibleProp.Value = value;
            }
        }

        private readonly EventedProperty<bool> isVisibleProp = new EventedProperty<bool>();
        private readonly SelectSheetFromGalleryStrategy selectSheetFromGalleryStrategy = new SelectSheetFromGalleryStrategy();
        /// <summary>
        /// Seeded by Open and replaced on every toggle. It may be null, and OnOkButtonClicked reads
        /// it.
        /// </summary>
        private ralveto.Project.Sheet currentlyToggledSheet;
        
        
        private List<input2.IConsumer> hotkeyConsumers;
        /// <summary>
        /// The unfiltered source list. UpdateView builds a new filtered list and never edits this
        /// one.
        /// </summary>
        private List<SheetFilterWrapper> lisOfNearbySheets;
        /// <summary>
        /// Lookup used by OnOkButtonClicked. A sheet missing from it is still submitted, only
        /// without a PortSort.
        /// </summary>
        private Dictionary<ralveto.Project.Sheet, SheetsHelper.PortSort> sheet2projection;
        /// <summary>
        /// Built in Start and null before it. It holds the single Escape trigger.
        /// </summary>
        private List<input2.TriggerData> triggers;
        private string filter = string.Empty;
        /// <summary>
        /// Set while a gallery selection is pending so repeated clicks do nothing until the await
        /// ends.
        /// </summary>
        private bool isAwaitSelectSheetFromGallery;

        public override void Consume(input2.IReusableData inputData)
        {
            if (!IsActive)
            {
                return;
            }

            // The popup's own triggers see the input before the base class's handling.
            input2.Strategy.Consume(inputData, triggers);
            base.Consume(inputData);
        }

        public override void Fill(input2.Input2Log log)
        {
            log.Add("SelectNearbySheetPopup");
            UIHelperShared.Fill(log, triggers, true);
            base.Fill(log);
        }

        protected override IEnumerable<input2.IConsumer> GetConsumers()
        {
            // Created on first call and reused afterwards, so the same list instance is always
            // returned.
            hotkeyConsumers ??= new List<input2.IConsumer>() { selectableGroupController, };
            return hotkeyConsumers;
        }

        private void Start()
        {
            okButton.onClick.AddListener(OnOkButtonClicked);
            cancelButton.onClick.AddListener(Close);
            selectSheetFormGalleryButton.onClick.AddListener(SelectSheetFromGallery);

            nearbySheetsList.Toggled += SheetToggled;
            nearbySheetsList.Submitted += OnSheetsListSubmitted;
            searchField.ValueChanged += OnValueChanged;

            // Escape runs Close, the same action as the cancel button.
            triggers = new List<input2.TriggerData>()
            {
                new input2.TriggerData(
                    "Escape",
                    Close,
                    new input2.HotKeyConfig(
                        KeyCode.Escape, 
                        input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
            };

            // Registers isVisibleProp with the UI message helper, which is why the IsVisible
            // setter writes to it.
            iGUIHelper.RegisterUI5Msg(isVisibleProp);
            UIHelper.InitializeGestureSystemOnPanel3d(canvas); 
        }

        private async void SelectSheetFromGallery()
        {
            if (isAwaitSelectSheetFromGallery)
            {
                return;
            }
            isAwaitSelectSheetFromGallery = true;
            
            
            // The popup is hidden before the gallery opens. Submitted is not raised on this path.
            Close();

            // The flag is cleared only after the gallery selection finishes or is cancelled.
            await selectSheetFromGalleryStrategy.SelectSheet();

            isAwaitSelectSheetFromGallery = false;
        }

        private void OnValueChanged(string value)
        {
            // Every change re-filters the full list from scratch.
            filter = value;
            UpdateView();
        }

        private void SheetToggled(ralveto.Project.Sheet sheet)
        {
            currentlyToggledSheet = sheet;
            // OK is usable only while a non-null sheet is toggled.
            okButton.interactable = sheet != null;
        }

        public void Open(List<SheetFilterWrapper> list, Dictionary<ralveto.Project.Sheet, SheetsHelper.PortSort> projection, ralveto.Project.Sheet sheetDocument)
        {
            lisOfNearbySheets = list;
            sheet2projection = projection;
            currentlyToggledSheet = sheetDocument;

            // The search field is emptied on every open.
            searchField.SetValue(string.Empty, false);

            UpdateView();

            // Made visible only after the list has been rebuilt.
            IsVisible = true;
            
            HelperV5.HackRefreshCanvasPixelPerfect(canvas);
        }

        private void Close()
        {
            IsVisible = false;
            // OK is disabled on every close, and only SheetToggled turns it back on.
            okButton.interactable = false;
        }

        private void OnSheetsListSubmitted()
        {
            OnOkButtonClicked();
        }

        private void OnOkButtonClicked()
        {
            var result = new NearbySheetsPopup.SelectedNearbySheetInfo();

            // PortSort is filled only when a sheet is toggled and present in the lookup. Otherwise
            // HasPortSort keeps its default and Sheet may even be null.
            if (currentlyToggledSheet is not null && sheet2projection.TryGetValue(currentlyToggledSheet, out var portSort))
            {
                result.PortSort = portSort;
                result.HasPortSort = true;
            }
            
            result.Sheet = currentlyToggledSheet;

            // Handlers run before Close, while the popup is still visible.
            Submitted?.Invoke(result);
            Close();
        }

        private void UpdateView()
        {
            // With no filter, the stored list instance itself is shown.
            var filteredList = lisOfNearbySheets;
            var hasFilter = string.IsNullOrEmpty(filter) == false;
            
            if (hasFilter)
            {
                // Matching is a case-insensitive substring test on lowered strings: the filter
                // "Lev" matches "level 2" and "Second Level".
                var loweredFilter = filter.ToLower();

                filteredList = lisOfNearbySheets
                    .Where(sheetWrapper => sheetWrapper.nameStr.ToLower().Contains(loweredFilter))
                    .ToList();
            }

            // The clear button is shown only when there is search text.
            clearSearchButton.SetActive(hasFilter);

            UpdateSearchResult(filteredList.Count);
            
            nearbySheetsList.Show(filteredList);
            // The current sheet is re-toggled after each rebuild, even if the filter hid it.
            nearbySheetsList.Toggle(currentlyToggledSheet);
        }

        /// <summary>
        /// Exactly one of the two displays is active: a count of 0 shows the no-results view.
        /// </summary>
        private void UpdateSearchResult(int itemCount)
        {
            if (itemCount > 0)
            {
                noResultsDisplay.SetActive(false);
                searchResultsDisplay.SetActive(true);
                return;
            }

            noResultsDisplay.SetActive(true);
            searchResultsDisplay.SetActive(false);
        }

    }

    /// <summary>
    /// Switches the app to the sheet gallery, waits for the user to pick an item, and opens the
    /// chosen sheet on the scene screen. A screen change or project/app cancellation during the
    /// wait aborts it.
    /// </summary>
    public class SelectSheetFromGalleryStrategy
    {
        /// <summary>
        /// Exists only while SelectSheet runs and is null otherwise, so OnStateChange does nothing
        /// outside a selection.
        /// </summary>
        private System.Threading.CancellationTokenSource cancelationSource;

        public async Task SelectSheet()
        {
            var uiManager = aux.Singleton<application.logic.FeaturesController>.Instance;
            // The screen is switched before Subscribe, so this switch itself does not cancel the
            // selection.
            uiManager.CurrentState = application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN;
            var gallery = aux.Singleton<documents.v2.DocumentsGallery2>.Instance;

            cancelationSource = new System.Threading.CancellationTokenSource();

            // Project/app cancellation is forwarded to the local source. The using statement drops
            // that link when the method exits.
            using var cancelationRegistration = aux.ProjectHelperShared.ProjectOrAppCancellationToken.Register(cancelationSource.Cancel);

            gallery.ActiveNotificationBar(StringExtensions.LocalizeString("Gallery2d.notificationBar.selectToSplit"));
            gallery.OpenRoot();
            Subscribe();

            // Completes when the user picks an item or the token is cancelled.
            var result = await gallery.SelectItemFromGallery(cancelationSource.Token);

            // Unsubscribes before OpenSplit changes the screen, so that change cannot cancel the
            // source.
            UnSubscribe();
            gallery.DisActiveNotificationBar();

            // Only a successful pick opens a sheet. A cancelled selection leaves the screen as it
            // is.
            if (result.IsSuccessful)
            {
                OpenSplit(result.Result);
            }

            cancelationSource.Dispose();
            cancelationSource = null;
        }

        private void Subscribe()
        {
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += OnStateChange;
        }

        private void UnSubscribe()
        {
            var uiManager = aux.Singleton<application.logic.FeaturesController>.Instance;

            if (uiManager != null)
            {
                uiManager.CurrentStateChanged -= OnStateChange;
            }
        }

        /// <summary>
        /// Any screen change while the gallery is waiting cancels the selection.
        /// </summary>
        private void OnStateChange(application.logic.ScreensEnum arg1, application.logic.ScreensEnum arg2)
        {
            cancelationSource?.Cancel();
        }

        private static void OpenSplit(documents.v2.DocumentNode obj)
        {
            // The sheet is opened by its UUID, and then the app moves to the scene screen.
            var documentUUID = obj.Sheet.UUID;
            CurrentSheetGlobalContext.Instance.HandleSheetOpenRequestedFromGallery(documentUUID);
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;
        }
    }
}
