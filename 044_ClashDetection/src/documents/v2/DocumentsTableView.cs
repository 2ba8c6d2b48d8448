/*
 * Table view of document nodes (folders and sheets) built on the generic TableView. It builds a
 * fixed set of columns, with the name column pinned left, and redraws rows and the empty-state
 * text whenever the bound TableViewModel raises OnChanged. Saved column layouts are switched by a
 * preset that depends on whether the content has folders, sheets or both. Sorting is delegated to
 * SortByPresetComponent, which Initialize creates, so Initialize must run before
 * RefreshColumnStatePreset or GetComparison. Each column comparison sorts folders before sheets in
 * both directions and negates only the column-specific result when sorting descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui6.tableView;
using ui7;
using ui7.util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace documents.v2
{
    public class DocumentsTableView : TableView<DocumentNode, DocumentNodeView>
    {
        /// <summary>
        /// Minimum width for the revision and sheet title columns. The other columns pass 72
        /// directly.
        /// </summary>
        private const int COLUMN_MIN_WIDTH = 72;
        private const string MAIN_SAVE_KEY = "Documents2_ColumnsState";

        /// <summary>
        /// Cap given by SetMaxWidthForMiddleColumns to middle columns that have no maximum of their
        /// own.
        /// </summary>
        private const int COLUMN_MAX_WIDTH_DEFAULT = 620;
        
        /// <summary>
        /// Selects which saved column layout is active. None has no save key and uses the default
        /// widths; every other value maps to a save key and a default name-column width through
        /// GetPresetConfig.
        /// </summary>
        public enum ColumnStatePreset
        {
            None,
            Folders,
            Sheets,
            FoldersAndSheets,
        }

        public RectTransform DragArea;

        /// <summary>
        /// The PC and tablet folder configs share one save key and differ only in the default
        /// name-column width (400 vs 330). IsStandalone picks between them at lookup.
        /// </summary>
        private static ColumnPresetConfig foldersPresetPCConfig = new ColumnPresetConfig("Documents2_ColumnsState_Folders", 400);
        private static ColumnPresetConfig foldersPresetTabletConfig = new ColumnPresetConfig("Documents2_ColumnsState_Folders", 330);
        private static ColumnPresetConfig sheetsPresetConfig = new ColumnPresetConfig("Documents2_ColumnsState_Sheets", 230);
        private static ColumnPresetConfig foldersAndShetsPresetConfig = new ColumnPresetConfig("Documents2_ColumnsState_FoldersAndSheets", 310);

        [Header("Documents table view")]
        [SerializeField] private RectTransform overrideHeaderGestureArea;
        [SerializeField] private ColumnSwitcherShadowComponent columnSwitcherShadow;
        
        [Space]
        [SerializeField] private ZText noContentText;

        [Space]
        [SerializeField] private ColumnHeaderCheckboxTextView nameColumnHeader;
        [SerializeField] private ColumnTextHeaderView descriptionColumnHeader;
        [SerializeField] private ColumnTextHeaderView dateColumnHeader;
        [SerializeField] private ColumnTextHeaderView revisionColumnHeader;
        [SerializeField] private ColumnTextHeaderView issuesCountColumnHeader;
        [SerializeField] private ColumnTextHeaderView currentUserIssuesCountColumnHeader;
        [SerializeField] private ColumnTextHeaderView hasOverlayColumnHeader;

        [Space]
        [SerializeField] private Text selectedCaption;
        [SerializeField, PropHasHelper("Включить поведение с планшетов: последним столбиком рисуются кнопки \"Открыть\"")] private bool forceEnableButton;
        
        /// <summary>
        /// Starts at None. The first RefreshColumnStatePreset that needs a different preset
        /// therefore triggers a full switch, while a first request for None returns early.
        /// </summary>
        private ColumnStatePreset columnsPreset = ColumnStatePreset.None;

        private ColumnPresenter nameColumnPresenter;
        private SortByPresetComponent sortByPresetComponent;

        private TableViewModel model;

        public event Action<CheckboxStatesEnum> MainCheckboxStateChanged;
        public ColumnPresenter DateColumn { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            // ColumnsWidth comes from the base TableView and is handed to the shadow component
            // once, after base.Awake has run.
            columnSwitcherShadow.Init(ColumnsWidth);
        }

        public void Initialize(TableViewModel model, IGetEventedProperty<bool> needEnableMultipleOverlays)
        {
            // The sort component must exist before the SortInfo subscription below and before any
            // preset change, because both call into it.
            sortByPresetComponent = new SortByPresetComponent(this);
            SortInfo.OnChanged += () => sortByPresetComponent.OnUserChangeSorting();

            // Columns are built before the model is set, because SetModel refreshes the rows
            // immediately and needs the columns in place.
            BuildColumns(needEnableMultipleOverlays);
            SetModel(model);
        }

        /// <summary>
        /// The columns are switched to the needed preset before the sort component is told about
        /// it, so the new layout is active when sorting updates.
        /// </summary>
        public void RefreshColumnStatePreset(bool hasFolders, bool hasSheets)
        {
            ColumnStatePreset neededPreset = SortByPresetComponent.GetNeededPreset(hasFolders, hasSheets);
            SetColumnStatePreset(neededPreset);
            sortByPresetComponent.ChangeCurrentPreset(neededPreset);
        }

        public Comparison<DocumentNode> GetComparison(DocumentFolderNode folder)
        {
            return sortByPresetComponent.GetComparison(folder);
        }
        
        public void RefreshSelection(int count, CheckboxStatesEnum state)
        {
            // The selected count is formatted into the localized caption, and the header checkbox
            // is set to the same selection state.
            selectedCaption.text = StringExtensions.FormatString(UserText.XSelectedFormat, count);
            nameColumnHeader.RefreshCheckbox(state);
        }

        /// <summary>
        /// Builds a left-button pointer event and sends OnEndDrag to the main list and both static
        /// column scroll rects. This ends any scroll drag they are tracking.
        /// </summary>
        public void StopScrollRectDrag()
        {
            PointerEventData eData = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };

            void endScrollDrag(ScrollRect scrollRect) => scrollRect.OnEndDrag(eData);
            endScrollDrag(listBuilder.scrollView);
            endScrollDrag(leftStaticContent.ScrollRect);
            endScrollDrag(rightStaticContent.ScrollRect);
        }

        private void SetColumnStatePreset(ColumnStatePreset preset)
        {
            // Re-applying the same preset would save and reload the same layout, so it returns
            // early.
            if (preset == columnsPreset) return;

            columnsPreset = preset;
            // Saves the current widths under the old preset's key before the holder switches.
            // Without this step, the outgoing preset's layout would be lost.
            SaveColumnsState();

            if (preset == ColumnStatePreset.None)
            { 
                SetupColumnStateHolder(null);
                RestoreDefaultColumnsWidthAndPosition();
                return;
            }

            string key = GetPresetConfig(preset).SaveKey;
            SetupColumnStateHolder(key);

            // A preset with saved data restores it. Otherwise only the name column gets the
            // preset's default width, and the other columns keep their current widths.
            if (HasColumnStateSaveData()) LoadColumnsState();
            else ApplyDefaultColumnSettings();
        }

        private void ApplyDefaultColumnSettings()
        {
            ColumnPresetConfig config = GetPresetConfig(columnsPreset);
            nameColumnPresenter.SetWidth(config.NameColumnDefaultWidth, false);
        }

        /// <summary>
        /// Unknown presets, including None, are logged and yield a default config with a null key
        /// and width 0. SetColumnStatePreset handles None before calling this method.
        /// </summary>
        private static ColumnPresetConfig GetPresetConfig(ColumnStatePreset preset)
        {
            bool isPcApp = RuntimePropertiesShared.IsStandalone.Value;

            if (preset == ColumnStatePreset.Folders)
                return isPcApp ? foldersPresetPCConfig : foldersPresetTabletConfig;

            if (preset == ColumnStatePreset.Sheets)
                return sheetsPresetConfig;

            if (preset == ColumnStatePreset.FoldersAndSheets)
                return foldersAndShetsPresetConfig;

            Debug.LogError($"Can't get preset for {preset}");
            return default;
        }

        private void SetModel(TableViewModel model)
        {
            // Unsubscribes from the previous model so it no longer redraws this table. A null
            // model leaves the table unsubscribed and keeps the rows as they were.
            if (this.model != null) this.model.OnChanged -= ModelChangedHandler;
            this.model = model;
            if (model == null) return;

            model.OnChanged += ModelChangedHandler;
            // Called once at once so the table shows the new model's nodes without waiting for its
            // first change event.
            ModelChangedHandler();
        }

        private void ModelChangedHandler()
        {
            RefreshPresenters(model.Nodes);
            // The empty-state text is cleared whenever there is content to show.
            noContentText.text = TryGetNoContentText(out string text) ? text : string.Empty;
        }

        private bool TryGetNoContentText(out string text)
        {
            // The message appears only when the model has neither folders nor sheets. A filtered
            // view gets the "no matches" text; otherwise the text says there are no sheets or
            // folders.
            if (model.HasFolders || model.HasSheets)
            {
                text = null;
                return false;
            }

            text = model.IsFiltered ? "DocumentsGallery.Filter.NoMatchesFound".LocalizeString() : "DocumentsGallery.Filter.NoSheetsOrFolder".LocalizeString();
            return true;
        }

        [ContextMenu("Refresh columns")]
        private void BuildColumns(IGetEventedProperty<bool> needEnableMultipleOverlays)
        {
            // The order of the adds below sets the column order, with the name column first.
            List<ColumnPresenter> columns = new List<ColumnPresenter>();

            nameColumnPresenter = BuildNameColumn(columns);
            BuildSheetTitleColumn(columns);

            BuildDateColumn(columns);
            BuildRevisionColumn(columns);
            BuildTotalIssuesColumn(columns);
            BuildMyIssuesColumn(columns);
            BuildHasOverlayColumn(columns, needEnableMultipleOverlays);

            // Runs before SetColumns so the default caps are in place when the table receives the
            // columns.
            SetMaxWidthForMiddleColumns(columns);
            SetColumns(columns);
        }

        private void BuildMyIssuesColumn(List<ColumnPresenter> columns)
        {
            // Default width 113, minimum 72, maximum 165.
            CurrentUserIssuesCountColumnPresenter myIssuesColumn = new CurrentUserIssuesCountColumnPresenter("Documnets2.Table.MyIssues", currentUserIssuesCountColumnHeader, 113, 72);
            myIssuesColumn.SetMaxWidth(165);
            columns.Add(myIssuesColumn);
        }

        private void BuildTotalIssuesColumn(List<ColumnPresenter> columns)
        {
            // Default width 113, minimum 72, maximum 200.
            IssuesCountColumnPresenter issuesCountColumn = new IssuesCountColumnPresenter("Documents2.Column.TotalIssues", issuesCountColumnHeader, 113, 72);
            issuesCountColumn.SetMaxWidth(200);
            columns.Add(issuesCountColumn);
        }

        private void BuildHasOverlayColumn(List<ColumnPresenter> columns, IGetEventedProperty<bool> needEnableMultipleOverlays)
        {
            columns.Add(new HasOverlayColumnPresenter("Documents2.Column.Overlay", hasOverlayColumnHeader, 90, 72, needEnableMultipleOverlays));
        }

        private void BuildRevisionColumn(List<ColumnPresenter> columns)
        {
            // The comparer passes right before left, so an ascending sort puts the higher
            // natural-order revision first. Example: revisions "A" and "B" sort as B, A.
            columns.Add(new TextColumnPresenter(
                name: "Documents2.Column.Revision", 
                node => node.Revision,
                view => view.RevisionField, 
                revisionColumnHeader,
                90, 
                COLUMN_MIN_WIDTH,
                (left, right) => NaturalOrderComparer.Instance.Compare(right.Revision, left.Revision)));
        }

        private void BuildDateColumn(List<ColumnPresenter> columns)
        {
            DateColumn = new DateColumnPresenter("Documents2.Column.Date", dateColumnHeader, 119, 72);
            columns.Add(DateColumn);
        }

        private void BuildSheetTitleColumn(List<ColumnPresenter> columns)
        {
            columns.Add(new TextColumnPresenter(
                name: "DocumentsGallery.Column.SheetTitle", 
                node => node.Description,
                view => view.DescriptionField, 
                descriptionColumnHeader,
                211, 
                COLUMN_MIN_WIDTH, 
                (left, right) =>
                {
                    string leftDescription = left.Description;
                    string rightDescription = right.Description;
                    if (leftDescription.IsNullOrEmpty() && rightDescription.IsNullOrEmpty()) return 0;
                    if (leftDescription.IsNullOrEmpty()) return 1;
                    if (rightDescription.IsNullOrEmpty()) return -1;
                    return NaturalOrderComparer.Instance.Compare(left.Description, right.Description);
                }
            ));
        }

        private NameColumnPresenter BuildNameColumn(List<ColumnPresenter> columns)
        {
            // Default width 310, minimum 211. The column is pinned to the left static area and
            // cannot be dragged or hidden.
            NameColumnPresenter nameColumn =
                new NameColumnPresenter("DocumentsGallery.Column.SheetNumberAndFolderName", nameColumnHeader, 310, 211);
            nameColumn.SetCanDrag(false);
            nameColumn.SetCanDisable(false);
            nameColumn.SetColumnPosition(ColumnPresenterBase.ColumnPositions.LeftStatic);

            // The header checkbox changes are re-raised through MainCheckboxStateChanged so
            // listeners outside the table can react.
            nameColumnHeader.CheckboxStateChanged += state => MainCheckboxStateChanged?.Invoke(state);
            columns.Add(nameColumn);
            return nameColumn;
        }

        private static void SetMaxWidthForMiddleColumns(List<ColumnPresenter> columns)
        {
            // Only middle columns whose MaxWidth is still about 0 get the 620 cap. The issue
            // columns keep their explicit 165 and 200, and the left-static name column is skipped.
            foreach (ColumnPresenter column in columns.Where(column => column.ColumnPosition == ColumnPresenterBase.ColumnPositions.Middle && Mathf.Approximately(column.MaxWidth, 0f))) column.SetMaxWidth(COLUMN_MAX_WIDTH_DEFAULT);
        }

        protected override RectTransform GetHeaderGestureHandlerArea()
        {
            // Header gestures use this serialized rect instead of the base class's area.
            return overrideHeaderGestureArea;
        }

        /// <summary>
        /// Holds a preset's save key and its default width for the name column.
        /// </summary>
        private struct ColumnPresetConfig
        {
            public string SaveKey;
            public int NameColumnDefaultWidth;

            public ColumnPresetConfig(string saveKey, int defWidth)
            {
                SaveKey = saveKey;
                NameColumnDefaultWidth = defWidth;
            }
        }

        private class NameColumnPresenter : ColumnPresenter
        {
            public NameColumnPresenter(string name, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth) : base(name, headerView, defaultWidth, minWidth)
            {
            }

            public override void RefreshRowView(DocumentNode data, DocumentNodeView view)
            {
                // The caption is the node name, and the icon comes from the node's own GetSprite.
                view.NameField.Caption = data.Name;

                Sprite sprite = data.GetSprite();
                view.NameField.Icon = sprite;
            }

            public override ITableViewRowField GetField(DocumentNodeView view)
            {
                return view.NameField;
            }

            protected override int SpecificCompare(DocumentNode left, DocumentNode right)
                => NaturalOrderComparer.Instance.Compare(left.Name, right.Name);
        }

        private class DateColumnPresenter : ColumnPresenter
        {
            public DateColumnPresenter(string name, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth) : base(name, headerView, defaultWidth, minWidth)
            {
            }

            public override void RefreshRowView(DocumentNode data, DocumentNodeView view)
            {
                // Only nodes with a sheet show a date. Nodes without a sheet, such as folders, get
                // a hidden date cell.
                if (data.Sheet != null)
                {
                    view.DateField.Refresh(data.DateFieldModel.DateInfoType, data.DateFieldModel.RegularCaption, data.DateFieldModel.ErrorCaption);
                }
                else
                {
                    view.DateField.RefreshAsEmpty();
                }
            }

            public override ITableViewRowField GetField(DocumentNodeView view) => view.DateField;
            protected override int SpecificCompare(DocumentNode left, DocumentNode right) => CompareByDateInfo(left, right);

            /// <summary>
            /// Nodes without a sheet sort after nodes with one in ascending order. Sheets are
            /// compared by their complete UTC date info.
            /// </summary>
            private static int CompareByDateInfo(DocumentNode left, DocumentNode right)
            {
                if (left.Sheet == null && right.Sheet == null) return 0;
                if (left.Sheet == null) return 1;
                if (right.Sheet == null) return -1;
                return SheetsHelper.CompareByDateInfo(SheetsHelper.GetCompleteDateInfo_UTC(left.Sheet), SheetsHelper.GetCompleteDateInfo_UTC(right.Sheet));
            }
        }

        private class TextColumnPresenter : ColumnPresenter
        {
            private readonly Func<DocumentNode, string> valueGetter;
            private readonly Func<DocumentNodeView, FieldCaption> fieldGetter;
            private readonly Func<DocumentNode, DocumentNode, int> comparer;

            public TextColumnPresenter(string name, Func<DocumentNode, string> valueGetter, Func<DocumentNodeView, FieldCaption> fieldGetter, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth, Func<DocumentNode, DocumentNode, int> comparer) : base(name, headerView, defaultWidth, minWidth)
            {
                this.valueGetter = valueGetter;
                this.fieldGetter = fieldGetter;
                this.comparer = comparer;
            }

            public override void RefreshRowView(DocumentNode data, DocumentNodeView view)
            {
                this.fieldGetter(view).Caption = this.valueGetter(data);
            }

            public override ITableViewRowField GetField(DocumentNodeView view) => this.fieldGetter(view);
            /// <summary>
            /// With no comparer, every pair compares equal (0), so only the folder-first rule
            /// orders the rows.
            /// </summary>
            protected override int SpecificCompare(DocumentNode left, DocumentNode right) => this.comparer?.Invoke(left, right) ?? 0;
        }

        private class IssuesCountColumnPresenter : ColumnPresenter
        {
            public IssuesCountColumnPresenter(string name, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth) : base(name, headerView, defaultWidth, minWidth)
            {
            }

            public override void RefreshRowView(DocumentNode data, DocumentNodeView view)
            {
                view.IssuesField.Refresh(data.HasNew, data.IssuesCount);
            }

            public override ITableViewRowField GetField(DocumentNodeView view) => view.IssuesField;
            /// <summary>
            /// The operands are reversed so an ascending sort shows higher counts first. Example:
            /// counts 5 and 2 give 2.CompareTo(5) = −1, so 5 comes first.
            /// </summary>
            protected override int SpecificCompare(DocumentNode left, DocumentNode right) => right.IssuesCount.CompareTo(left.IssuesCount);
        }

        private class HasOverlayColumnPresenter : ColumnPresenter
        {
            private readonly IGetEventedProperty<bool> needEnableMultipleOverlays;

            public HasOverlayColumnPresenter(string name, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth, IGetEventedProperty<bool> needEnableMultipleOverlays) : base(name, headerView, defaultWidth, minWidth)
            {
                this.needEnableMultipleOverlays = needEnableMultipleOverlays;
            }

            public override void RefreshRowView(DocumentNode data, DocumentNodeView view)
            {
                view.HasOverlayField.Refresh(GetOverlaysCount(data));
                // The multiple-overlays setting is passed to the field on every row refresh,
                // together with the overlay count.
                view.HasOverlayField.SetNeedEnableMultipleOverlays(needEnableMultipleOverlays);
            }

            public override ITableViewRowField GetField(DocumentNodeView view) => view.HasOverlayField;
            /// <summary>
            /// Reversed like the issue counts, so nodes with more viewports come first in ascending
            /// order.
            /// </summary>
            protected override int SpecificCompare(DocumentNode left, DocumentNode right) => GetOverlaysCount(right).CompareTo(GetOverlaysCount(left));
            private static int GetOverlaysCount(DocumentNode node) => node.ViewportsCount;

        }
        
        private class CurrentUserIssuesCountColumnPresenter : ColumnPresenter
        {
            public CurrentUserIssuesCountColumnPresenter(string name, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth) : base(name, headerView, defaultWidth, minWidth)
            {
            }

            public override void RefreshRowView(DocumentNode data, DocumentNodeView view)
            {
                view.CurrentUserIssuesField.Refresh(data.DoesCurrentUserHasNewIssues, data.CurrentUserIssuesCount);
            }

            public override ITableViewRowField GetField(DocumentNodeView view) => view.CurrentUserIssuesField;
            /// <summary>
            /// Reversed so the current user's higher issue counts come first in ascending order.
            /// </summary>
            protected override int SpecificCompare(DocumentNode left, DocumentNode right) => right.CurrentUserIssuesCount.CompareTo(left.CurrentUserIssuesCount);
        }

        public abstract class ColumnPresenter : ColumnPresenterBase<DocumentNode, DocumentNodeView>
        {
            protected abstract int SpecificCompare(DocumentNode left, DocumentNode right);

            protected ColumnPresenter(string name, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth) : base(name, headerView, defaultWidth, minWidth)
            {
            }

            public override int Compare(DocumentNode left, DocumentNode right, bool asc)
            {
                // Folders always come first. For a folder on the left and a sheet on the right,
                // true.CompareTo(false) = 1, and × −1 gives −1. This result is returned before the
                // asc negation, so folders stay on top in both sort directions.
                int folderPriority = left.IsFolder.CompareTo(right.IsFolder) * -1;
                if (folderPriority != 0) return folderPriority;

                int result = SpecificCompare(left, right);
                // Only the column-specific result is negated for descending, which leaves the
                // folder grouping unchanged.
                if (!asc) result *= -1;
                return result;
            }
        }
    }
}
