/*
 * Builds the issue info panel out of serialized field views and editor dropdowns. Init pushes a
 * shared width into the width-aware views. It then wraps each view in a controller, collected in
 * presenterControllers, and each editor in an EditDropdownFieldController6, collected in
 * editControllers. Callers get wrapper objects for the editors, and these route every open through
 * SetCurrentEditor, so the panel tracks at most one open editor in currentEditor. OnToggledEditGUI
 * is raised when the panel goes from no open editor to one, or back. Input consumed by the panel
 * goes only to the open editor. The public controller properties stay null until Init has run.
 */
using System;
using System.Collections.Generic;
using DynamicDropdown;
using input2;
using DorviLin;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using com.evvirel.shared.Runtime;

namespace info
{
    /// <summary>
    /// Manages what is displayed in the info panel. It creates controllers that tell
    /// how to show the data.
    /// </summary>
    public class InfoElements6 : MonoBehaviour, IToggleConsumer, IConsumer
    {
        /// <summary>
        /// The scroll view's content is rebuilt by RefreshScrollRectSize, and its normalized
        /// vertical position is set by SetScrollPosition.
        /// </summary>
        [SerializeField] private ScrollRect scrollView;

        /// <summary>
        /// Inspector-assigned field views; Init wraps each one in exactly one view controller and
        /// exposes it through the matching property below.
        /// </summary>
        [Header("Fields")] [SerializeField] private IssueIdInfoView idInfo;
        [SerializeField] private IssueActionsInfoView actionsInfo;
        [SerializeField] private SingleButtonInfoView attachPhoto;
        [SerializeField] private SingleButtonInfoView duplicateTemplate;
        [SerializeField] private ColorEditableInfoView stampColor;
        [SerializeField] private IssueTypeEditableInfoView issueType;
        [SerializeField] private IssueStatusEditableInfoView status;
        [SerializeField] private PriorityEditableInfoView priority;
        [SerializeField] private CommonExpandableEditableInfoView title;
        [SerializeField] private CommonExpandableEditableInfoView stampTemplateAbr;
        [SerializeField] private StampInstanceInfoView stampInstance;
        [SerializeField] private SingleButtonInfoView add3dPositionBtn;
        [SerializeField] private ApplyStampTemplateMultiInfoView selectStampTemplate;
        [SerializeField] private CommonExpandableEditableInfoView created;
        [SerializeField] private CommonExpandableEditableInfoView deadline;
        [SerializeField] private UserEditableInfoView assignee;
        [SerializeField] private UserEditableInfoView reporter;
        [SerializeField] private ClashNumberFieldInfoView clashNumber;
        [SerializeField] private CommonExpandableEditableInfoView defaultSheet;
        [SerializeField] private GridsListReadonlyInfoView grid;
        [SerializeField] private ListReadonlyInfoView level;
        [SerializeField] private ListReadonlyInfoView room;
        [SerializeField] private ListReadonlyInfoView space;
        [SerializeField] private ListReadonlyInfoView area;
        [SerializeField] private ListReadonlyInfoView zone;
        [SerializeField] private RFIResultedInInfoView resultedInInfo;
        [SerializeField] private RFIAttachmentStateInfoView rfiAttachInfo;
        [SerializeField] private RFIStatusInfoView rfiStatus;
        /// <summary>
        /// The chat field is not wrapped by CreateViewController; CreateChatViewController gives it
        /// its own controller type and hooks its height changes to the scroller.
        /// </summary>
        [SerializeField] private ChatMessageController6 chatMessageField;

        [Space]
        [SerializeField] private SingleToggleInfoView publicToggleSingle;
        [SerializeField] private SingleToggleInfoView iAmWatchingThisSingle;
        [Space]
        [SerializeField] private CommonExpandableEditableInfoView iAmWatchingThisInfoText;
        [SerializeField] private CommonExpandableEditableInfoView publicInfoText;

        [Space]
        [SerializeField] private ListEditableInfoView infoWatchersSingle;
        [SerializeField] private ListMultipleAddRemoveInfoView infoWatchersMultiple;

        [Space]
        [SerializeField] private ListEditableInfoView infoTagsSingle;
        [SerializeField] private ListMultipleAddRemoveInfoView infoTagsMultiple;

        [Space]
        [SerializeField] private RFIAttachmentStateMultiInfoView procoreMultiAttachInfo;

        [Header("Clash info")]
        [SerializeField] private ClashDetailedInfoView clashInfo;

        [Space]
        [SerializeField] private MultiScrollRect scrollController;

        /// <summary>
        /// Editors that are components are handed to CreateEditorController as they are; the picker
        /// dropdowns are first wrapped in GUIMarker editor objects inside Init.
        /// </summary>
        [Header("Editors")]
        [SerializeField] private GUIMarkerEditTags6 editTags;
        [SerializeField] private PriorityPickerDropdown priorityPicker;
        [SerializeField] private ListInfoPickerDropdown typePicker;
        [SerializeField] private ListInfoPickerDropdown statusPicker;
        [SerializeField] private GUIStampEditColor6 editColor;
        [SerializeField] private GUIMarkerEditTitle6 editTitle;
        [SerializeField] private DatePickerDropdown datePicker;
        [SerializeField] private GUIMarkerEditBool6 editBool;
        [SerializeField] private GUIMarkerEditBool6 editSelectRFIElevate;

        [Space]
        [SerializeField] private GUIStampTemplateEditABR6 editStampTemplateAbr;

        [Space]
        [SerializeField] private ListInfoPickerDropdown assigneePicker;
        [SerializeField] private LocalDynamicDropdown localDynamicDropdown;
        [SerializeField] private ListInfoPickerDropdown stampPicker;
        [SerializeField] private ListInfoPickerDropdown watchersPicker;
        [SerializeField] private ListInfoPickerDropdown defaultSheetPicker;
        [SerializeField] private SimpleDeadlinePickerDropdown dateOffsetPicker;

        [Space]
        [SerializeField] private RectTransform dropdownSafeArea;
        
        [Header("Editor items")]
        [SerializeField] private DropdownItemSimple dropdownItemSimple;
        [SerializeField] private DropdownItemSimple dropdownItemMulti;
        [SerializeField] private StampDropdownItem dropdownItemStamp;
        [SerializeField] private CustomStatusDropdownItem dropdownItemCustomStatus;
        [SerializeField] private CustomTypeDropdownItem dropdownItemCustomType;
        [SerializeField] private DelimeterView5 commonDelimeterPrefab;
        [SerializeField] private CommonDelimeterWithLocalizedTextView delimeterView;
        [SerializeField] private UserInfoWithDetailDropdownItem selectUserDropdownPrefab;
        [SerializeField] private UserInfoWithDetailDropdownItem selectWatcherDropdownPrefab;
        /// <summary>
        /// Defaults to 256. Init pushes it into every width-aware view before that view is wrapped.
        /// </summary>
        [SerializeField] private float availableWidthForFields = 256;

        /// <summary>
        /// Holds every view controller, the chat controller included; ClearPresenters clears each
        /// of them.
        /// </summary>
        private readonly List<IFieldViewController> presenterControllers = new List<IFieldViewController>();
        /// <summary>
        /// Holds the raw dropdown controllers, not the wrappers handed to callers; here it is read
        /// only by Fill for input logging.
        /// </summary>
        private readonly List<IEditDropdownFieldController6> editControllers = new List<IEditDropdownFieldController6>();
        /// <summary>
        /// Null when no edit dropdown is open. SetCurrentEditor hides the previous editor before
        /// replacing it, so only one is open at a time.
        /// </summary>
        private IEditDropdownFieldController6 currentEditor;
        /// <summary>
        /// Raised with true when an editor opens while none was open, and with false when the last
        /// one closes. A direct switch between two editors inside SetCurrentEditor does not raise
        /// it.
        /// </summary>
        public event Action<bool> OnToggledEditGUI;

        /// <summary>
        /// These view controllers are all assigned in Init; before that call each one is null.
        /// </summary>
        public IFieldViewController<IssueInfoData.CommonInfo> titleFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.IssueId> idFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.IssueId> actionsFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.SingleButton> photoFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.SingleButton> duplicateTemplateFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.SingleButton> Set3dPositionFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ColorInfo> stampColorFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CommonInfo> stampAbrFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.StampInfo> stampInstanceFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.RFIResultedIn> rfiResultedInFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.RFIStatus> rfiStatusFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.Status> statusFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CustomType> typeFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.Priority> priorityFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CommonInfo> deadlineFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CommonInfo> createdFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CommonInfo> assigneeFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CommonInfo> reporterFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.SingleToggle> isPublicSingleFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CommonInfo> isPublicMultiFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.SingleToggle> iAmWatchingSingleFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CommonInfo> iAmWatchingMultiFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ListInfo> watchersSingleFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.MultiAddRemoveList> watchersMultiFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ListInfo> tagsSingleFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.MultiAddRemoveList> tagsMultiFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.RFIAttachment> rfiAttachmentSingleFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.MultiRFIAttachment> rfiAttachmentMultiFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ClashInfo> clashFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ClashNum> clashNumberFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.CommonInfo> defaultSheetFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.SelectStampTemplate> selectStampTemplateFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ReadonlyList<IssueInfoData.GridData>> gridFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ReadonlyList<string>> levelFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ReadonlyList<string>> roomFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ReadonlyList<string>> spaceFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ReadonlyList<string>> areaFieldView { get; private set; }
        public IFieldViewController<IssueInfoData.ReadonlyList<string>> zoneFieldView { get; private set; }
        public ChatMessageInfoView chatMessageView { get; private set; }

        /// <summary>
        /// Each editor property holds an EditorControllerWrapper, so opening through it closes any
        /// other editor and records this one as current.
        /// </summary>
        public IFieldEditorController<IssueInfoData.TitleEdit> titleFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.ColorEdit> stampColorFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.SelectStampEdit> stampAbrFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.TypeEdit> typeFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.StatusEdit> statusFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.PriorityEdit> priorityFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.DateEdit> dateFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.SelectUserEdit> selectUserFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.SelectUserEdit> selectWithRecentUserFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.BoolEdit> boolFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.WatchersEdit> watchersFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.TagsEdit> tagsFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.BoolEdit> procoreElevateRFIOptionsFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.DefaultSheetEdit> selectSheetFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.StampTemplateAbrEdit> stampTemplateAbrFieldEditor { get; private set; }
        public IFieldEditorController<IssueInfoData.DateOffsetEdit> stampTemplateDateFieldEditor { get; private set; }

        /// <summary>
        /// Call this once before using any property. A second call would add a second set of
        /// controllers to both lists.
        /// </summary>
        public void Init()
        {
            // Widths are set before the views are wrapped, so the views are sized before any
            // controller shows data.
            grid.SetTotalAvailableWidth(availableWidthForFields);
            level.SetTotalAvailableWidth(availableWidthForFields);
            room.SetTotalAvailableWidth(availableWidthForFields);
            space.SetTotalAvailableWidth(availableWidthForFields);
            area.SetTotalAvailableWidth(availableWidthForFields);
            zone.SetTotalAvailableWidth(availableWidthForFields);

            infoWatchersSingle.SetTotalAvailableWidth(availableWidthForFields);
            infoWatchersMultiple.SetTotalAvailableWidth(availableWidthForFields);

            infoTagsSingle.SetTotalAvailableWidth(availableWidthForFields);
            infoTagsMultiple.SetTotalAvailableWidth(availableWidthForFields);

            title.SetTotalAvailableWidth(availableWidthForFields);
            stampTemplateAbr.SetTotalAvailableWidth(availableWidthForFields);
            created.SetTotalAvailableWidth(availableWidthForFields);
            deadline.SetTotalAvailableWidth(availableWidthForFields);

            iAmWatchingThisInfoText.SetTotalAvailableWidth(availableWidthForFields);
            publicInfoText.SetTotalAvailableWidth(availableWidthForFields);
            defaultSheet.SetTotalAvailableWidth(availableWidthForFields);

            titleFieldView = CreateViewController(title);
            idFieldView = CreateViewController(idInfo);
            actionsFieldView = CreateViewController(actionsInfo);
            photoFieldView = CreateViewController(attachPhoto);
            duplicateTemplateFieldView = CreateViewController(duplicateTemplate);
            Set3dPositionFieldView = CreateViewController(add3dPositionBtn);
            stampColorFieldView = CreateViewController(stampColor);
            stampAbrFieldView = CreateViewController(stampTemplateAbr);
            stampInstanceFieldView = CreateViewController(stampInstance);
            rfiResultedInFieldView = CreateViewController(resultedInInfo);
            rfiStatusFieldView = CreateViewController(rfiStatus);
            statusFieldView = CreateViewController(status);
            typeFieldView = CreateViewController(issueType);
            priorityFieldView = CreateViewController(priority);
            deadlineFieldView = CreateViewController(deadline);
            createdFieldView = CreateViewController(created);
            assigneeFieldView = CreateViewController(assignee);
            reporterFieldView = CreateViewController(reporter);
            isPublicSingleFieldView = CreateViewController(publicToggleSingle);
            isPublicMultiFieldView = CreateViewController(publicInfoText);
            iAmWatchingSingleFieldView = CreateViewController(iAmWatchingThisSingle);
            iAmWatchingMultiFieldView = CreateViewController(iAmWatchingThisInfoText);
            watchersSingleFieldView = CreateViewController(infoWatchersSingle);
            watchersMultiFieldView = CreateViewController(infoWatchersMultiple);
            tagsSingleFieldView = CreateViewController(infoTagsSingle);
            tagsMultiFieldView = CreateViewController(infoTagsMultiple);
            rfiAttachmentSingleFieldView = CreateViewController(rfiAttachInfo);
            rfiAttachmentMultiFieldView = CreateViewController(procoreMultiAttachInfo);
            clashFieldView = CreateViewController(clashInfo);
            clashNumberFieldView = CreateViewController(clashNumber);
            defaultSheetFieldView = CreateViewController(defaultSheet);
            selectStampTemplateFieldView = CreateViewController(selectStampTemplate);
            
            gridFieldView = CreateViewController(grid);
            levelFieldView = CreateViewController(level);
            roomFieldView = CreateViewController(room);
            spaceFieldView = CreateViewController(space);
            areaFieldView = CreateViewController(area);
            zoneFieldView = CreateViewController(zone);

            // Most editors go through CreateEditorController, which uses the generic dropdown
            // controller. The tags editor and the recent-user editor use subclasses that override
            // dropdown layout, so they are registered through AddCustomEditorController.
            titleFieldEditor = CreateEditorController(editTitle);
            stampColorFieldEditor = CreateEditorController(editColor);
            stampAbrFieldEditor = CreateEditorController(new GUIMarkerSelectABR6(stampPicker, dropdownItemStamp));
            typeFieldEditor = CreateEditorController(new GUIMarkerEditType6(typePicker, dropdownItemCustomType));
            statusFieldEditor = CreateEditorController(new GUIMarkerEditStatus6(statusPicker, dropdownItemCustomStatus));
            priorityFieldEditor = CreateEditorController(new GUIMarkerEditPriority6(priorityPicker));
            dateFieldEditor = CreateEditorController(new GUIMarkerEditDate6(datePicker));
            selectUserFieldEditor = CreateEditorController(new GUIMarkerSelectUser6(assigneePicker, selectUserDropdownPrefab));
            // Unlike selectUserFieldEditor, this one wraps the local dynamic dropdown in
            // GUIMarkerSelectUser, and its subclass sizes the list to the vertical space
            // available.
            selectWithRecentUserFieldEditor = AddCustomEditorController(new AssigneeEditFieldController6(new GUIMarkerSelectUser(localDynamicDropdown)));
            boolFieldEditor = CreateEditorController(editBool);
            watchersFieldEditor = CreateEditorController(new GUIMarkerEditWatchers6(watchersPicker, selectWatcherDropdownPrefab));
            tagsFieldEditor = AddCustomEditorController(new TagsEditFieldController6(editTags));
            procoreElevateRFIOptionsFieldEditor = CreateEditorController(editSelectRFIElevate);
            selectSheetFieldEditor = CreateEditorController(new GUIMarkerEditDefaultSheet(defaultSheetPicker, dropdownItemSimple, commonDelimeterPrefab));
            stampTemplateAbrFieldEditor = CreateEditorController(editStampTemplateAbr);
            stampTemplateDateFieldEditor = CreateEditorController(new GUIMarkerEditDateOffset6(dateOffsetPicker));

            // The chat view is created last; it also joins presenterControllers, so
            // ClearPresenters clears it too.
            chatMessageView = CreateChatViewController();
        }

        /// <summary>
        /// The layout is rebuilt at once so the content's size is current before scrollController
        /// reads it in RefreshSize.
        /// </summary>
        public void RefreshScrollRectSize()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)scrollView.content);
            scrollController.RefreshSize();
        }
        /// <summary>
        /// Uses Unity's ScrollRect convention, where 0 is the bottom of the content and 1 is the
        /// top.
        /// </summary>
        public void SetScrollPosition(float position)
        {
            scrollView.verticalNormalizedPosition = position;
        }

        /// <summary>
        /// The controller is built before the field's own Init runs. Only growth moves the
        /// scroller: a diff of 40 moves it by 40, while a shrink (diff below zero) or no change
        /// does nothing.
        /// </summary>
        private ChatMessageInfoView CreateChatViewController()
        {
            var viewController = new ChatMessageInfoView(chatMessageField);
            chatMessageField.Init();
            chatMessageField.OnContentHeightChanged += diff =>
            {
                if (diff > 0) scrollController.Move(diff);
            };
            presenterControllers.Add(viewController);
            return viewController;
        }

        /// <summary>
        /// Every view controller made here is recorded so that ClearPresenters reaches it.
        /// </summary>
        private IFieldViewController<TData> CreateViewController<TData>(IInfoFieldView<TData> preview)
        {
            var viewController = new ViewFieldController<TData>(preview);
            presenterControllers.Add(viewController);
            return viewController;
        }

        /// <summary>
        /// Wraps a plain editor in the generic dropdown controller, then registers it the same way
        /// as the custom subclasses.
        /// </summary>
        private IFieldEditorController<TEditData> CreateEditorController<TEditData>(IFieldEditorConsumer<TEditData> preview)
        {
            var dropdownController = new EditDropdownFieldController6<IFieldEditorConsumer<TEditData>, TEditData>(preview);
            return AddCustomEditorController(dropdownController);
        }

        /// <summary>
        /// The raw controller goes into editControllers for input logging, while the caller only
        /// gets a wrapper bound to this panel.
        /// </summary>
        private IFieldEditorController<TEditData> AddCustomEditorController<TPreview, TEditData>(
            EditDropdownFieldController6<TPreview, TEditData> controller)
            where TPreview : class, IFieldEditorConsumer<TEditData>
        {
            editControllers.Add(controller);
            return new EditorControllerWrapper<TPreview, TEditData>(controller, this);
        }

        /// <summary>
        /// Example: with none open, opening A gives wasOpened false and isOpen true, so the event
        /// fires with true. Switching from A to B hides A, and both flags are true, so no event
        /// fires. Passing null hides the current editor and fires false. Layout correction runs
        /// only for a non-null editor.
        /// </summary>
        private void SetCurrentEditor<T>(T editController, RectTransform editBtnTransform) where T : IEditDropdownFieldController6
        {
            var wasOpened = currentEditor != null;
            if (wasOpened)
                currentEditor.Hide();

            currentEditor = editController;
            if (currentEditor != null)
                editController.CorrectLayout(editBtnTransform, dropdownSafeArea);

            var isOpen = currentEditor != null;
            if (isOpen != wasOpened)
                OnToggledEditGUI?.Invoke(isOpen);
        }

        public void CloseEditInfo()
        {
            // Closing is SetCurrentEditor with a null editor, which hides the open editor and
            // raises the close event if one was open.
            SetCurrentEditor<IEditDropdownFieldController6>(null, null);
        }

        /// <summary>
        /// Only the view controllers are cleared; any open editor is left as it is, which is why
        /// Clear in the base mode closes the editor first.
        /// </summary>
        public void ClearPresenters()
        {
            foreach (var guiFieldController in presenterControllers)
                guiFieldController.Clear();
        }

        /// <summary>
        /// The panel reports itself as always active as a toggle consumer; whether input reaches an
        /// editor depends only on currentEditor.
        /// </summary>
        bool IToggleConsumer.IsActive => true;

        /// <summary>
        /// When no editor is open the null-conditional skips the call. The explicit cast expects
        /// the open editor to implement IConsumer, and would throw otherwise.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            ((IConsumer)currentEditor)?.Consume(inputData);
        }

        /// <summary>
        /// Logs the panel name, then each registered edit controller indented one tab deeper, and
        /// restores the indent afterwards.
        /// </summary>
        void IConsumer.Fill(Input2Log log)
        {
            log.Add("InfoElements6");
            log.AddTab();
            foreach (var editController in editControllers)
                ((IConsumer)editController).Fill(log);
            log.RemoveTab();
        }

        /// <summary>
        /// Bridges one dropdown controller to the panel so that opening and hiding always go
        /// through the panel's single-editor bookkeeping.
        /// </summary>
        private class EditorControllerWrapper<TPreview, TEditData> : IFieldEditorController<TEditData>
            where TPreview : class, IFieldEditorConsumer<TEditData>
        {
            private readonly EditDropdownFieldController6<TPreview, TEditData> controller;
            private readonly InfoElements6 ge;

            public bool IsOpen => controller.IsOpen;

            public EditorControllerWrapper(EditDropdownFieldController6<TPreview, TEditData> controller, InfoElements6 ge)
            {
                this.controller = controller;
                this.ge = ge;
            }

            /// <summary>
            /// The order matters. Closing first hides any other editor and raises false if one was
            /// open. The controller is then opened, and registering it as current raises true and
            /// lays it out against the source button. Switching through a wrapper therefore fires
            /// false followed by true.
            /// </summary>
            public void OpenEdit(string title, TEditData data, RectTransform sourceTransform)
            {
                ge.CloseEditInfo();
                controller.OpenEdit(title, data, sourceTransform);
                ge.SetCurrentEditor(controller, sourceTransform);
            }

            /// <summary>
            /// Hide closes whichever editor is current in the panel, not only this wrapper's
            /// controller.
            /// </summary>
            public void Hide()
            {
                ge.CloseEditInfo();
            }
        }

        /// <summary>
        /// When the base layout places the tags dropdown below the button, its auto height is
        /// capped at the free space below that button. Otherwise auto height is turned off and -1
        /// is passed.
        /// </summary>
        private sealed class TagsEditFieldController6 : EditDropdownFieldController6<GUIMarkerEditTags6, IssueInfoData.TagsEdit>
        {
            public TagsEditFieldController6(GUIMarkerEditTags6 preview) : base(preview)
            {
            }

            protected override DropdownHelper.PositioningSide LayoutDropdown(RectTransform editBtnTransform, RectTransform safeArea)
            {
                var side = base.LayoutDropdown(editBtnTransform, safeArea);
                if (DropdownHelper.IsBottom(side))
                {
                    DropdownOpener.EvalFreeVerticalSpaceAtButton(editBtnTransform, safeArea, out var _, out var freeSpaceBottom);
                    Preview.ToggleAutoUpdateHeight(true, freeSpaceBottom);
                }
                else
                    Preview.ToggleAutoUpdateHeight(false, -1);

                return side;
            }
        }

        /// <summary>
        /// The available vertical space is given to the user list before the base layout runs, so
        /// the list is sized before it is positioned. Auto height is then enabled only when the
        /// dropdown opens below the button.
        /// </summary>
        private sealed class AssigneeEditFieldController6 : EditDropdownFieldController6<GUIMarkerSelectUser, IssueInfoData.SelectUserEdit>
        {
            public AssigneeEditFieldController6(GUIMarkerSelectUser preview) : base(preview)
            {
            }

            protected override DropdownHelper.PositioningSide LayoutDropdown(RectTransform editBtnTransform, RectTransform safeArea)
            {
                var availableSpace = DropdownOpener.GetMaxAvailableVerticalDropdownSpace(editBtnTransform, safeArea);
                Preview.RefreshAvailableSize(availableSpace);

                var side = base.LayoutDropdown(editBtnTransform, safeArea);
                var isBottom = DropdownHelper.IsBottom(side);
                Preview.ToggleAutoUpdateHeight(isBottom);
                return side;
            }
        }
    }
}
