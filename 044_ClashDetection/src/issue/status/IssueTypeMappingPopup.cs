/*
 * Shows a modal popup that asks the user to choose a new issue type for each given type, and
 * returns the chosen pairs through a Task. ShowAsync builds one item presenter per mapping entry
 * and fills the scroll list with them. It then waits on a TaskCompletionSource that Hide completes
 * with the mapped list on confirm, or with null on cancel. Hiding the popup releases the list and
 * clears the presenters, so each Show starts from an empty list. While the popup is visible it
 * takes all input, passes it to every presenter and maps Return and Escape to the confirm and
 * cancel buttons.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using application.logic;
using aux;
using info;
using input2;
using iGUI;
using static IglooIntegration.IglooInputHelper;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using vim.AppOp;
using static vim.Marker;
using IglooIntegration;
using issue.type;

namespace issue.status {
    [RequireComponent(typeof(Canvas))]
    public sealed class IssueTypeMappingPopup : UIBehaviour, IToggleConsumer, IConsumer, IGestureHandlerProvider {
        [Header("Common")]
        [SerializeField] private Canvas              canvas;
        [SerializeField] private GUIGesturesHandler5 gestureBlocker;

        [Space]
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button cancelButton;

        [Header("Scrollable mapping group")]
        [SerializeField] private CustomHeightListBuilder5   mappingListBuilder;
        [SerializeField] private IssueTypeMappngItemView    mappingItemViewPrefab;

        [Space]
        [SerializeField] private ListInfoPickerDropdown     sharedDropdown;
        
        /// <summary>
        /// Mirrors canvas.enabled so that the UI5 message registrations made in Start can follow
        /// the popup's visibility.
        /// </summary>
        private readonly EventedProperty<bool> IsVisibleProp            = new EventedProperty<bool>();
        private readonly List<IssueTypeMappingItemPresenter> mappingPresnters = new List<IssueTypeMappingItemPresenter>();

        private IEnumerable<TriggerData> hotkeys;

        public IGestureHandler2 uiBlockers => gestureBlocker;

        /// <summary>
        /// Setting false releases the list after the canvas and list builder are switched off. This
        /// drops every presenter, so results must be read before hiding.
        /// </summary>
        public bool IsVisible {
            get => canvas.enabled;
            private set {
                canvas.enabled   = value;
                IsVisibleProp.Value   = value;
                mappingListBuilder.IsActive = value;

                if (!value) 
                    Release();
            }
        }

        bool IGestureHandlerProvider.IsActive => IsVisible;

        private void RepaintButtons() {
            // Confirm is enabled only when every row has a non-empty selected id. With zero rows
            // TrueForAll returns true, so confirm stays enabled.
            bool allFilled = mappingPresnters.TrueForAll(presenter => !string.IsNullOrEmpty(presenter.SelectedStatusId.Value!));
            confirmButton.interactable = allFilled;
        }

        /// <summary>
        /// A null current type maps to an empty name, as with the null entry in TestPopup.
        /// </summary>
        private IReadOnlyList<IPlatformSpecific.MappedIssueType> GetMappedCollection() => 
            mappingPresnters.ConvertAll(presenter => new IPlatformSpecific.MappedIssueType(presenter.currentType?.Name ?? string.Empty, presenter.SelectedStatusId.Value!));

        private void ConfigureList() { 
            // The list is linked once, in Start. Later, Show and Release change mappingPresnters
            // itself instead of linking the list again.
            var holder = new ElementsHolderCustom<IDrawableCustomHeight>(mappingPresnters);
            mappingListBuilder.LinkList(holder);
        }

        private void Release() { 
            mappingListBuilder.Release();
            mappingListBuilder.ScrollToTop();
            mappingPresnters.Clear();
        }

        private event Action<IReadOnlyList<IPlatformSpecific.MappedIssueType>> FinishHandler;

        protected override void Start() {
            base.Start();

            confirmButton.onClick.AddListener(() => {
                var mapped = GetMappedCollection();
                Hide(mapped);
            });

            cancelButton.onClick.AddListener(CancelClickHandler);

            // Any feature state change acts as a cancel. When the popup is hidden, Hide returns at
            // once.
            FeaturesController.Instance.CurrentStateChanged += (from, to) => CancelClickHandler();

            ConfigureList();

            InitializeHotkeys();

            // Syncs the property with however the canvas was left in the scene before the
            // registrations read it.
            IsVisibleProp.Value = IsVisible;
            iGUIHelper.RegisterUI5Msg(IsVisibleProp);
            iGUIHelper.RegisterUI5MsgForStampToolbars(IsVisibleProp);
        }

        private void Show(IEnumerable<IPlatformSpecific.IssueTypeMapping> mappingCollection, Action<IReadOnlyList<IPlatformSpecific.MappedIssueType>> finishAction) { 
            foreach (var item in mappingCollection) {
                // Every row shares one dropdown, not a dropdown of its own.
                var presenter = new IssueTypeMappingItemPresenter(item.currentType, item.newTypeId, item.possibleTypes, mappingItemViewPrefab, sharedDropdown);
                // The subscription lives as long as the presenter, which Release discards on hide.
                presenter.SelectedStatusId.OnChanged += _ => RepaintButtons();

                mappingPresnters.Add(presenter);
            }

            // Replaces any earlier handler that was never invoked; that earlier caller is not
            // notified.
            FinishHandler = finishAction;

            RepaintButtons();

            IsVisible = true;
        }

        private void Hide(IReadOnlyList<IPlatformSpecific.MappedIssueType> result) {
            if (!IsVisible) return;

            // The handler is taken and cleared before hiding, so a second Hide cannot invoke it
            // again. The result list was already built by ConvertAll, so it survives the
            // presenters being cleared.
            var eventHandler = FinishHandler;
            FinishHandler = null;

            IsVisible = false;
            // Runs after the popup is hidden and emptied, so the handler can call Show again
            // without mixing rows.
            eventHandler?.Invoke(result);
        }

        /// <summary>
        /// A null context goes through Exec.AppForeground, which supplies a context of its own.
        /// </summary>
        public Task<IReadOnlyList<IPlatformSpecific.MappedIssueType>> ShowAsync(IEnumerable<IPlatformSpecific.IssueTypeMapping> mappingCollection, Context? context) 
            => context != null ? ShowAsync(context.Value, mappingCollection) : ShowForegroundAsync(mappingCollection);

        public async Task<IReadOnlyList<IPlatformSpecific.MappedIssueType>> ShowForegroundAsync(IEnumerable<IPlatformSpecific.IssueTypeMapping> mappingCollection) {
            var (success, patches) = await Exec.AppForeground("Type with Custom Status Mapping Popup", ctx => ShowAsync(ctx, mappingCollection), _ => default);

            // When the foreground call reports failure, the caller gets null.
            return success ? patches : default;
        }

        public async Task<IReadOnlyList<IPlatformSpecific.MappedIssueType>> ShowAsync(Context context, IEnumerable<IPlatformSpecific.IssueTypeMapping> mappingCollection) {
            // Switches to the UI synchronization context before any Unity object is touched.
            await AsyncUtil.SynchronizationContextUI;

            try {
                var decisionWaiter = new TaskCompletionSource<IReadOnlyList<IPlatformSpecific.MappedIssueType>>();
                // Cancelling the token makes the await throw, and the catch turns that into null.
                // The registration is disposed when the method returns.
                using var _ = context.CancellationToken.Register(() => decisionWaiter.SetCanceled());

                // Confirm passes the mapped list and cancel passes null, both through SetResult.
                Show(mappingCollection, result => decisionWaiter.SetResult(result));

                return await decisionWaiter.Task;
            } catch {
                // Any failure here, including one thrown by Show, reaches the caller as null.
                return null;
            }
        }

        private void CancelClickHandler() => Hide(null);

        public static IssueTypeMappingPopup Instance => Singleton<IssueTypeMappingPopup>.Instance;

        private void InitializeHotkeys() {
            hotkeys = GetTriggers();

            // Registers as an input blocker whose IsActive tracks IsVisible.
            Input2.Instance.RegisterBlocker(this);
        }

        private IEnumerable<TriggerData> GetTriggers() {
            var result = new List<TriggerData>();
            result.Add(confirmButton.Generate(new HotKeyConfig(KeyCode.Return)));
            result.Add(cancelButton.Generate(new HotKeyConfig(KeyCode.Escape)));
            return result;
        }

        void IConsumer.Consume(IReusableData inputData) {
            // Rows get the input first, then the Return and Escape hotkeys.
            mappingPresnters.ForEach(consumer => consumer.Consume(inputData));
            Strategy.Consume(inputData, hotkeys);

            // Marks all input consumed, so nothing behind the popup reacts while it is shown.
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log) {
            log.Add(this.FullName());
            mappingPresnters.ForEach(consumer => consumer.Fill(log));
            UIHelperShared.Fill(log, hotkeys, true);
        }

        bool IToggleConsumer.IsActive => IsVisible;
        
        /// <summary>
        /// Sample entries cover two standard types, a null type and a name-only custom type. Any
        /// result is logged.
        /// </summary>
        public static async Task TestPopup() { 
            var availableTypes = CustomStatusHelper.GetAllVisibleTypesNames();
            var mapping = new List<IPlatformSpecific.IssueTypeMapping>() { 
                new IPlatformSpecific.IssueTypeMapping(CustomStatusHelper.api.TypeStandardIssue,                          string.Empty, availableTypes),
                new IPlatformSpecific.IssueTypeMapping(CustomStatusHelper.api.TypeNavisworksClash,                        string.Empty, availableTypes),
                new IPlatformSpecific.IssueTypeMapping(null,                                                              string.Empty, availableTypes),
                new IPlatformSpecific.IssueTypeMapping(new CustomType()     {Name = "Custom - Deleted"},                  string.Empty, availableTypes)
            };

            var result = await SingletonShared<IPlatformSpecific>.Instance.ShowIssueTypeMappingPopup(mapping, null);
            if (result != null)
                foreach (var mapped in result)
                    UnityEngine.Debug.Log($"mapped: {mapped.currentTypeId} => {mapped.newTypeId}");
        }
    }
}
