/*
 * Drives the sheets detail panel. Each refresh either fills every field presenter from one sheet
 * node, together with the preview and the revision history, or aggregates the fields over a
 * multi-sheet selection and shows a "multiple" state where values differ. The constructor builds
 * the field list once and wires the tab and revision-table events. Start and End attach and detach
 * only the Copy All and preview double-click handlers. currentNode and isStoryTableDataValid are
 * shared by the refresh paths and the history table, so the revision list is rebuilt only while
 * the Versions tab is shown. Tag edits collect in a working list and are written to the sheets
 * when the tags editor loses focus.
 */
using aux;
using RevisionStory;
using SheetCDEDate;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Pool;
using ralveto.db;
using static ralveto.Project;
using static MarkersHelperShared;
using ralveto;

namespace documents.v2.infoPanel
{
    /// <summary>
    /// Состояние интерфейса в котором отображается детальная информация о листах
    /// </summary>
    public class SheetsState : StateBase
    {
        /// <summary>
        /// Sheets sub-view of the shared panel. Every field view, the preview and the revision
        /// table used here come from it.
        /// </summary>
        SheetsView myView;
        /// <summary>
        /// The order of this list is the order in which fields are refreshed and the order of the
        /// lines that Copy All produces.
        /// </summary>
        List<IInfoField> fields;
        /// <summary>
        /// Node shown in single-sheet mode. It is null while a multi-selection is shown, which
        /// makes preview double-click and make-current do nothing.
        /// </summary>
        DocumentNode currentNode;
        /// <summary>
        /// Set once the revision table has been filled for currentNode. It is cleared when the node
        /// or its current revision changes, so the next pass over the Versions tab rebuilds the
        /// table.
        /// </summary>
        bool isStoryTableDataValid;
        /// <summary>
        /// Supplied by the owner and invoked with currentNode when the preview is double-clicked.
        /// </summary>
        System.Action<DocumentNode> openNodeAction;

        public override DocumentsInfoPanelView.ViewState State => DocumentsInfoPanelView.ViewState.Sheets;
       
        #region Method

        /// <summary>
        /// Builds the field presenters and subscribes the tab and revision-table handlers. These
        /// stay attached for the object's lifetime, while Start and End handle only the copy and
        /// preview handlers.
        /// </summary>
        public SheetsState(DocumentsInfoPanelView view, System.Action<DocumentNode> openNodeAction, IGetEventedProperty<bool> canEditTags, documents.v2.infoPanel.multiEditTags.MultiEditTagsPopup multiEditTagsPopup) : base(view)
        {
            this.openNodeAction = openNodeAction;
            myView = view.SheetsView;
            // Opening the Versions tab is the lazy trigger for building the revision table. Other
            // tabs do not touch it.
            myView.OnTabChanged += (tab) =>
            {
                if (tab == SheetsView.Tabs.Versions)
                {
                    TryToRefreshRevisionsContent();
                }
            };

            // Zero or negative counts give an empty string, so the issues field shows its "none"
            // state instead of "0". For example, 3 issues give "3", and 0 issues give "".
            string getSheetIssueCount(DocumentNode node)
            {
                if (node.IssuesCount <= 0)
                {
                    return string.Empty;
                }
                return node.IssuesCount.ToString();
            }

            // A third argument of true makes a text field hide itself when its single-sheet value
            // is empty. Fields without it stay visible and show the "none" placeholder instead.
            fields = new List<IInfoField>()
            {
               new CommonTextField(
                   myView.NumberField, 
                   (DocumentNode node) => node.Name),
               new CommonTextField(
                   myView.TitleField, 
                   (DocumentNode node) => node.Description),
               new SheetDateField(myView.SheetDateFieldView),
               new CommonTextField(
                   myView.RevisionField, 
                   (DocumentNode node) => node.GetDescription("Revision Number"),
                   true
                   ),
               new CommonTextField(
                   myView.IssuesCountField,
                   getSheetIssueCount),
               new HasLocalChangesFieldPresenter(
                   myView.HasLocalChangesContainer),
               new TagsFieldPresenter(
                   myView.TagsField,
                   canEditTags,
                   multiEditTagsPopup),
               new CommonTextField(
                   myView.AuthorField, 
                   (DocumentNode node) => node.FirstAuthor),
               new CommonTextField(
                   myView.LastSyncedByField, 
                   (DocumentNode node) => node.LastUpdateAuthor),
               new EvvirelLastSyncedField(myView.EvvirelLastSyncedDateField),
               new ModifiedDateField(myView.ModifiedDateField),
               new PathFieldPresenter(myView.PathField),
               new CommonTextField(
                   myView.SourceFileNameField,
                   (DocumentNode node) => aux.DocumentHelperShared.GetSourceFileName(node.Sheet),
                   true),
               new CommonTextField(
                   myView.InternalField, 
                   (DocumentNode node) => aux.DocumentHelperShared.GetInternalId(node.Sheet),
                   true)
            };

            // Both history-table actions work on currentNode's sheet. They are wired once here,
            // not in Start.
            myView.StoryTable.OnRevisionMakeCurrent += StoryTable_MakeCurrent;
            myView.StoryTable.OnRevisionDoubleClicked += StoryTable_OnRevisionDoubleClicked;
        }

        /// <inheritdoc/>
        public override void Start()
        {
            // Switches the shared panel to the sheets layout before the handlers go live.
            view.SetState(State);
            // Attached here and detached in End, so copy and preview actions respond only while
            // this state is active.
            myView.CopyAllButton.OnClicked += CopyAll;
            myView.OnPreviewDocubleClicked += PreviewDoubleClickedHandler;
        }

        public override void End()
        {
            // The preview is emptied on exit; RefreshBySheet refills it on the next single-sheet
            // refresh.
            myView.SheetsPreview.Clear();
            myView.CopyAllButton.OnClicked -= CopyAll;
            myView.OnPreviewDocubleClicked -= PreviewDoubleClickedHandler;
        }

        /// <summary>
        /// Exactly one node takes the single path. Any other count, including zero, goes through
        /// the multiple path.
        /// </summary>
        public override void Refresh(IReadOnlyList<DocumentNode> nodes)
        {
            if (nodes.Count == 1)
            {
                RefreshAsSingle(nodes[0]);
            }
            else
            {
                RefreshAsMultiple(nodes);
            }
        }

        void RefreshAsSingle(DocumentNode node)
        {
            // The flag is cleared first so that the TryToRefreshRevisionsContent call inside
            // RefreshBySheet rebuilds the table for the new node when the Versions tab is open.
            isStoryTableDataValid = false;
            currentNode = node;
            RefreshBySheet(node);
            // If the Versions tab is open, RefreshBySheet has already rebuilt the table and set
            // the flag, so this call takes the else branch and clears it again. On other tabs it
            // simply keeps the flag cleared.
            TryToRefreshRevisionsContent();
            // The Versions tab is offered only when one sheet is selected.
            myView.VersionTabButton.SetActive(true);
        }

        void RefreshAsMultiple(IReadOnlyList<DocumentNode> nodes)
        {
            // Clearing the node blocks preview double-click and make-current while several sheets
            // are selected.
            currentNode = null;
            myView.SheetsPreview.Container.gameObject.SetActive(false);
            myView.VersionTabButton.SetActive(false);
            myView.SheetsPreview.Clear();
            // Forces the Details tab, because the Versions tab button is hidden in this mode.
            myView.SetTab(SheetsView.Tabs.Details);
            // Each field aggregates over the whole selection and falls back to its "multiple"
            // state where values differ.
            foreach (IInfoField f in fields)
            {
                f.Refresh(nodes);
            }
        }

        void StoryTable_MakeCurrent(NN<IEvvirelSheetRevizion> rev)
        {
            // With a multi-selection, or a node without a sheet, there is nothing to switch and
            // the event is ignored.
            if (currentNode != null && currentNode.Sheet != null)
            {
                // The history row's revision is mapped to its project revision, which the sheet
                // helper needs to change the sheet's current revision.
                var projectRev = rev.nn.GetProjectRev();
                SheetsHelper.MakeCurrent(currentNode.Sheet, projectRev.nn);
                // The sheet's data changed, so the table is marked stale and the fields are
                // redrawn. RefreshBySheet then rebuilds the table while Versions is the open tab.
                isStoryTableDataValid = false;
                RefreshBySheet(currentNode);
            }
        }

        void StoryTable_OnRevisionDoubleClicked(NN<IRevision> rev)
        {
            // Resolves the clicked history row into a revision item, builds a viewer caller for
            // that exact revision of the sheet, and shows it as a single item in the embedded
            // viewer.
            var revItem = rev.nn.GetRevisionItem();
            var s = GeneralHelper.CreateNN(currentNode.Sheet);
            // When no wrapper is produced for the sheet, the viewer is not opened and only an
            // error is logged.
            if (s != null)
            {

                // The matching revision and the CDE file are both taken from the same revision
                // item and passed together in one RevisionItemStruct.
                var r = revItem.nn.TryGetCorrespondingEvvirelRevision();
                var f = revItem.nn.TryCreateCdeFile();
                var o = CdeHelper.GetSheetViewerCaller(s.Value, new embedded_viewer.RevisionItemStruct(r, f), SheetViewType.Exact);
                // The single-item container wraps the caller, so the viewer shows just this one
                // revision.
                var c = new embedded_viewer.SingleItemContainer(o.nn, false);                
                aux.LSingleton<embedded_viewer.Controller>.Instance.Show(c, null);
            }
            else
            {
                Debug.LogError("Exception: document is null");
            }
        }

        void TryToRefreshRevisionsContent()
        {
            // The table is rebuilt only while the user is on the Versions tab and the data is
            // stale. Setting the flag first marks the table as current for this node.
            if (myView.CurrentTab == SheetsView.Tabs.Versions && isStoryTableDataValid == false)
            {
                isStoryTableDataValid = true;

                // A node without a sheet passes null to the table instead of a holder.
                var holder = currentNode?.Sheet == null ? null : new SheetRevisionsHolder(currentNode.Sheet);
                myView.StoryTable.Refresh(holder);
            }
            else
            {
                // Any call that does not rebuild clears the flag, so the next call made while
                // Versions is open rebuilds the table.
                isStoryTableDataValid = false;
            }
        }

        void RefreshBySheet(DocumentNode node)
        {
            // The preview container is shown again here because RefreshAsMultiple hides it.
            myView.SheetsPreview.Container.gameObject.SetActive(true);
            myView.SheetsPreview.Refresh(node.Sheet);

            // Each field reads its value from this single node, applying its own hide-or-none rule
            // for empty values.
            foreach (IInfoField f in fields)
            {
                f.Refresh(node);
            }
            // Runs after the fields so the history table reflects the same node state as the
            // fields.
            TryToRefreshRevisionsContent();
        }

        void CopyAll()
        {
            // The pooled builder is released when the method ends, through the using declaration.
            using var _ = new aux.SharedStringBuilder(out var sb);

            // Fields append lines in list order. Every presenter except the tags one skips itself
            // when its view object is inactive.
            foreach (IInfoField field in fields)
            {
                field.BuildCopyToClipboardString(sb);
            }
            OperationNotification.Instance.CopyToClipboard(sb.ToString());
            // A statistic event is recorded for each Copy All.
            StatisticController.Event_CopyAll();
        }

        void PreviewDoubleClickedHandler()
        {
            // Ignored in multi-selection mode, where currentNode is null.
            if (currentNode != null)
            {
                openNodeAction?.Invoke(currentNode);
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Поле вывода даты редактирования
        /// </summary>
        class ModifiedDateField : IInfoField
        {
            /// <summary>
            /// Shows the CDE modification date. The field is hidden whenever a shown node has no
            /// CDE date.
            /// </summary>
            readonly CdeModifiedDateFieldView fieldView;
            /// <summary>
            /// Last text built for the clipboard. It keeps its previous value when the field hides,
            /// but hidden fields are not copied.
            /// </summary>
            string valueAsString;

            public ModifiedDateField(CdeModifiedDateFieldView view) => fieldView = view;

            public void Refresh(IReadOnlyList<DocumentNode> nodes)
            {
                // The first node's date becomes the reference. Any missing date ends the scan with
                // commonDate null, and the first mismatch ends it with isMultiple set. For
                // example, dates A, A, B give "multiple", while A, null hides the field.
                bool isMultiple = false;
                SheetCDEDate.Date? commonDate = null;
                for (int i = 0; i < nodes.Count; i++)
                {
                    DocumentNode node = nodes[i];
                    SheetCDEDate.Date? date = node.CDEDate;
                    if (date == null)
                    {
                        commonDate = null;
                        break;
                    }

                    if (i == 0)
                    {
                        commonDate = date;
                    }
                    else
                    {
                        // The nullable values are boxed, so Date's own Equals decides whether two
                        // dates match.
                        if (object.Equals(commonDate, date) == false)
                        {
                            isMultiple = true;
                            break;
                        }
                    }
                }

                // This is also reached for an empty selection, because commonDate is never
                // assigned then.
                if (commonDate == null)
                {
                    fieldView.gameObject.SetActive(false);
                    return;
                }

                if (isMultiple)
                {
                    fieldView.gameObject.SetActive(true);
                    fieldView.RefreshAsMultiple();
                    // Clipboard text used when the dates differ.
                    valueAsString = "multiple";
                }
                else
                {

                    fieldView.gameObject.SetActive(true);
                    fieldView.Refresh(commonDate.Value);
                    valueAsString = ValueToString(commonDate.Value);
                }
            }

            public void Refresh(DocumentNode node)
            {
                // In single mode, the presence of a CDE date alone decides visibility.
                SheetCDEDate.Date? date = node.CDEDate;

                if (date != null)
                {
                    fieldView.gameObject.SetActive(true);
                    fieldView.Refresh(date.Value);
                    valueAsString = ValueToString(date.Value);
                }
                else
                {
                    fieldView.gameObject.SetActive(false);

                }

            }
            public void BuildCopyToClipboardString(StringBuilder sb)
            {
                if (fieldView.gameObject.activeSelf == true)
                {
                    sb.AppendLine($"{fieldView.Title}: {valueAsString}");
                }
            }

            /// <summary>
            /// A known modification date takes priority. Otherwise the status picks a localized
            /// placeholder or the error text.
            /// </summary>
            string ValueToString(SheetCDEDate.Date info)
            {
                string value = null;
                if (info.dateCdeModified != null)
                {
                    // Converted to local time with both date and seconds shown.
                    value = MarkersHelperShared.GetDateString_ToLocal(info.dateCdeModified.Value, withDate: true, withSeconds: true);
                }
                else
                {
                    switch (info.otherCdeStatus)
                    {
                        case OtherDateStatus.IS_LOADING:
                            {
                                value = "Loading".LocalizeString();
                                break;
                            }
                        case OtherDateStatus.OFFLINE:
                            {
                                value = "Offline".LocalizeString();
                                break;
                            }
                        case OtherDateStatus.ERROR:
                            {
                                // Fixed text is used when no error message is attached.
                                value = info.errorString ?? "unknown error";
                                break;
                            }
                        default:
                            {
                                // Any other status copies as an empty value.
                                value = "";
                                break;
                            }
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Представитель поля информации. Знает как отображать значение во View, знает о формировании строки для буфера обмена
        /// </summary>
        class CommonTextField : IInfoField
        {
            /// <summary>
            /// Extracts this field's text from a node. Both refresh paths use it.
            /// </summary>
            readonly ValueGetterDelegate valueGetter;
            readonly TextFieldView fieldView;
            /// <summary>
            /// Affects only single-sheet refresh. In multi mode the field is always shown.
            /// </summary>
            readonly bool hideWhileEmpty;
            string valueAsString;

            public delegate string ValueGetterDelegate(DocumentNode node);

            /// <summary>
            /// Конструктор
            /// </summary>
            public CommonTextField(TextFieldView field, ValueGetterDelegate valueGetter, bool hideWhileEmpty = false)
            {
                this.valueGetter = valueGetter;
                fieldView = field;
                this.hideWhileEmpty = hideWhileEmpty;
            }
            /// <summary>
            /// Обновить представление на основе выборки листов
            /// </summary>
            public void Refresh(IReadOnlyList<DocumentNode> nodes)
            {
                // The first node's value becomes the reference, and the first differing value
                // stops the scan. For example, "A","A","B" gives "multiple". Because != is an
                // ordinal comparison, a null followed by "" also counts as differing.
                bool isMultiple = false;
                string commonString = null;

                for (int i = 0; i < nodes.Count; i++)
                {
                    DocumentNode node = nodes[i];
                    string value = valueGetter(node);

                    if (i == 0)
                    {
                        commonString = value;
                    }
                    else
                    {
                        if (value != commonString)
                        {
                            isMultiple = true;
                            break;
                        }
                    }
                }

                // In multi mode the field is shown even when empty, whatever hideWhileEmpty says.
                fieldView.gameObject.SetActive(true);
                if (isMultiple == true)
                {
                    fieldView.RefreshAsMultiple();
                    valueAsString = "multiple".LocalizeString();
                }
                else
                {
                    // All values are equal but null or empty, so the "none" state is shown. An
                    // empty selection lands here too.
                    if (string.IsNullOrEmpty(commonString))
                    {
                        valueAsString = "";
                        fieldView.RefreshAsNone();
                    }
                    else
                    {
                        fieldView.RefreshAsDefault(commonString);
                        valueAsString = commonString;
                    }
                }
            }

            /// <summary>
            /// Обновить представление на основе выбранного листа
            /// </summary>
            public void Refresh(DocumentNode node)
            {
                string value = valueGetter(node);
                // The value is stored even when empty, so a visible "none" field copies as "Title:
                // " with nothing after it.
                valueAsString = value;
                if (string.IsNullOrEmpty(value))
                {
                    if (hideWhileEmpty == true)
                    {
                        fieldView.gameObject.SetActive(false);
                    }
                    else
                    {
                        fieldView.gameObject.SetActive(true);
                        fieldView.RefreshAsNone();
                    }
                    return;
                }

                fieldView.gameObject.SetActive(true);
                fieldView.RefreshAsDefault(value);
            }

            /// <inheritdoc/>
            public void BuildCopyToClipboardString(StringBuilder sb)
            {
                // Hidden fields do not contribute to Copy All.
                if (fieldView.gameObject.activeSelf == true)
                {
                    sb.AppendLine($"{fieldView.FieldTitle}: {valueAsString}");
                }
            }


        }

        /// <summary>
        /// Представитель поля вывода пути до файла
        /// </summary>
        class PathFieldPresenter : IInfoField
        {
            /// <summary>
            /// Shows the folder path of the sheet, starting from the gallery root folder.
            /// </summary>
            readonly TextFieldView fieldView;
            string valueAsString;

            /// <summary>
            /// Конструктор
            /// </summary>
            public PathFieldPresenter(TextFieldView view) => fieldView = view;

            /// <summary>
            /// Обновить представление на основе выборки листов
            /// </summary>
            public void Refresh(IReadOnlyList<DocumentNode> nodes)
            {
                // In multi mode each path is built without its last segment. Sheets in the same
                // folder then compare equal and show one shared folder path.
                bool isMultiple = false;
                string commonString = null;

                for (int i = 0; i < nodes.Count; i++)
                {
                    DocumentNode node = nodes[i];
                    string value = GetPathToSheet(node.Sheet, nodes.Count > 1);

                    if (i == 0)
                    {
                        commonString = value;
                    }
                    else
                    {
                        if (value != commonString)
                        {
                            isMultiple = true;
                            break;
                        }
                    }
                }

                if (isMultiple == true)
                {
                    fieldView.gameObject.SetActive(true);
                    fieldView.RefreshAsMultiple();
                    valueAsString = "multiple".LocalizeString();
                }
                else
                {
                    // Unlike CommonTextField, an empty common path hides the field instead of
                    // showing "none".
                    if (string.IsNullOrEmpty(commonString))
                    {
                        fieldView.gameObject.SetActive(false);
                        valueAsString = "";
                    }
                    else
                    {
                        fieldView.gameObject.SetActive(true);
                        fieldView.RefreshAsDefault(commonString);
                        valueAsString = commonString;
                    }
                }
            }

            /// <summary>
            /// Обновить представление на основе выбранного листа
            /// </summary>
            public void Refresh(DocumentNode node)
            {
                // In single mode the full path is built, including the last segment.
                string value = GetPathToSheet(node.Sheet, false);
                valueAsString = value;

                if (string.IsNullOrEmpty(value))
                {
                    fieldView.gameObject.SetActive(false);
                    return;
                }

                fieldView.gameObject.SetActive(true);
                fieldView.RefreshAsDefault(value);
            }

            /// <inheritdoc/>
            public void BuildCopyToClipboardString(StringBuilder sb)
            {
                if (fieldView.gameObject.activeSelf == true)
                {
                    sb.AppendLine($"{fieldView.FieldTitle}: {valueAsString}");
                }
            }

            /// <summary>
            /// Builds " / root / seg1 / seg2 …", and Trim removes only the leading space. For
            /// example, root "Docs" with path ["A","B","S"] and ignoreSheetName set gives "/ Docs /
            /// A / B".
            /// </summary>
            string GetPathToSheet(Sheet sheet, bool ignoreSheetName)
            {
                using var _ = new aux.SharedStringBuilder(out var sb);

                // The path list is read through the IDocument view of the sheet.
                IDocument doc = sheet;
                var rootFolderName = DocumentsGallery2.RootFolderName;
                sb.Append($" / {rootFolderName}");
                // When ignoreSheetName is set, the last element of the path is left out.
                int count = ignoreSheetName ? doc.path.Count - 1 : doc.path.Count;
                for (int i = 0; i < count; i++)
                {
                    sb.Append($" / {doc.path[i]}");
                }

                return sb.ToString().Trim();
            }
        }

        /// <summary>
        /// Shows the sync caption only for sheets without a CDE date, so it appears where
        /// ModifiedDateField does not.
        /// </summary>
        class EvvirelLastSyncedField : IInfoField
        {
            readonly TextFieldView fieldView;
            string valueAsString;

            public EvvirelLastSyncedField(TextFieldView fieldView)
            {
                this.fieldView = fieldView;
            }

            public void Refresh(IReadOnlyList<DocumentNode> nodes)
            {
                bool isMultiple = false;
                string commonCaption = null;

                for (int i = 0; i < nodes.Count; i++)
                {
                    // Any node with a CDE date hides the field for the whole selection, matching
                    // the single-sheet rule.
                    if (nodes[i].CDEDate != null)
                    {
                        commonCaption = null;
                        break;
                    }
                    string caption = nodes[i].SyncDateFieldCaption;

                    if (i == 0)
                    {
                        commonCaption = caption;
                    }
                    else
                    {
                        if (commonCaption != caption)
                        {
                            isMultiple = true;
                            break;
                        }
                    }
                }

                // The caption kept from the first node decides visibility. For example, captions
                // "" then "X" leave commonCaption "", so the field hides even though the captions
                // differ.
                if (string.IsNullOrEmpty(commonCaption))
                {
                    fieldView.gameObject.SetActive(false);
                    valueAsString = string.Empty;
                    return;
                }

                if (isMultiple == true)
                {
                    fieldView.gameObject.SetActive(true);
                    fieldView.RefreshAsMultiple();
                    valueAsString = "multiple".LocalizeString();
                }
                else
                {
                    fieldView.gameObject.SetActive(true);
                    RefreshViewWithCaption(commonCaption);
                    valueAsString = commonCaption;
                }
            }

            /// <summary>
            /// Unlike the multi path, an empty caption here keeps the field visible in its "none"
            /// state.
            /// </summary>
            public void Refresh(DocumentNode sheet)
            {
                if (sheet.CDEDate != null)
                {
                    fieldView.gameObject.SetActive(false);
                    valueAsString = string.Empty;
                }
                else
                {
                    fieldView.gameObject.SetActive(true);
                    valueAsString = sheet.SyncDateFieldCaption;
                    RefreshViewWithCaption(valueAsString);
                }
            }

            /// <inheritdoc/>
            public void BuildCopyToClipboardString(StringBuilder sb)
            {
                if (fieldView.gameObject.activeSelf == true)
                {
                    sb.AppendLine($"{fieldView.FieldTitle}: {valueAsString}");
                }
            }

            /// <summary>
            /// A null or empty caption shows the "none" state; anything else is shown as text.
            /// </summary>
            void RefreshViewWithCaption(string caption)
            {
                if (caption.IsNullOrEmpty())
                {
                    fieldView.RefreshAsNone();
                }
                else
                {
                    fieldView.RefreshAsDefault(caption);
                }
            }
        }

        /// <summary>
        /// Представитель даты актуализации листа
        /// </summary>
        class SheetDateField : IInfoField
        {
            /// <summary>
            /// Shows the sheet's date model, including its type and its regular and error captions.
            /// </summary>
            readonly SheetDateFieldView fieldView;
            string valueAsString;

            /// <summary>
            /// Конструктор
            /// </summary>
            public SheetDateField(SheetDateFieldView fieldView) => this.fieldView = fieldView;

            /// <summary>
            /// Обновить представление на основе выборки листов
            /// </summary>
            public void Refresh(IReadOnlyList<DocumentNode> nodes)
            {
                // Stays at its default when the selection is empty, and that default is then
                // passed to the view.
                DocumentNode.DateViewData value = default;
                bool isMultiple = false;

                for (int i = 0; i < nodes.Count; i++)
                {
                    DocumentNode node = nodes[i];
                    if (i == 0)
                    {
                        value = node.DateFieldModel;
                    }
                    else
                    {
                        // DateViewData's Equals decides. The first differing model stops the scan.
                        if (node.DateFieldModel.Equals(value) == false)
                        {
                            isMultiple = true;
                            break;
                        }
                    }
                }

                if (isMultiple == true)
                {
                    fieldView.RefreshAsMultiple();
                    valueAsString = "multiple".LocalizeString();
                }
                else
                {
                    fieldView.RefreshAsCommon(
                        value.DateInfoType,
                        value.RegularCaption,
                        value.ErrorCaption
                        );
                    // Only the regular caption is copied to the clipboard, never the error
                    // caption.
                    valueAsString = value.RegularCaption;
                }
            }

            /// <summary>
            /// Обновить представление на основе выбранного листа
            /// </summary>
            public void Refresh(DocumentNode sheet)
            {
                // This presenter never toggles the view's active state itself. The copy check
                // reads whatever state the view holds.
                valueAsString = sheet.DateFieldModel.RegularCaption;
                fieldView.RefreshAsCommon(sheet.DateFieldModel.DateInfoType,
                                            sheet.DateFieldModel.RegularCaption,
                                            sheet.DateFieldModel.ErrorCaption);
            }

            /// <inheritdoc/>
            public void BuildCopyToClipboardString(StringBuilder sb)
            {
                if (fieldView.gameObject.activeSelf == true)
                {
                    sb.AppendLine($"{fieldView.FieldTitle}: {valueAsString}");
                }
            }
        }

        /// <summary>
        /// Edits tags for one or more sheets. The tags list is the working copy, written to every
        /// sheet in currentSheets when the editor loses focus. Multi-selection and Android route
        /// edits through the popup instead of inline editing.
        /// </summary>
        class TagsFieldPresenter : IInfoField
        {
            readonly TagsFieldView fieldView;
            /// <summary>
            /// Naturally sorted list of all known tags, given to the view with the working tags. It
            /// is refilled only when allTagsCacheDirty is set.
            /// </summary>
            readonly List<string> cachedAllTags = new List<string>();
            /// <summary>
            /// Working copy of the tags. For a multi-selection it is filled only when all sheets
            /// share one set; otherwise it stays empty.
            /// </summary>
            readonly List<string> tags = new List<string>();
            /// <summary>
            /// Sheets that receive the working tags on commit and that the popup opens with.
            /// </summary>
            readonly List<Sheet> currentSheets = new List<Sheet>();
            readonly IGetEventedProperty<bool> canEditTags;
            /// <summary>
            /// Combines the edit permission with the can-remove flag, which is set from whether the
            /// selection shares its tags.
            /// </summary>
            readonly CanRemoveTags canRemoveTags;
            readonly documents.v2.infoPanel.multiEditTags.MultiEditTagsPopup multiEditTagsPopup;
            

            /// <summary>
            /// Starts false, so cachedAllTags stays empty until the collector raises its first
            /// change event.
            /// </summary>
            bool allTagsCacheDirty;
            /// <summary>
            /// True in single mode, or when every selected sheet has the same tag set.
            /// </summary>
            bool allSheetsHasSameTags;

            public TagsFieldPresenter(TagsFieldView view, IGetEventedProperty<bool> canEditTags, documents.v2.infoPanel.multiEditTags.MultiEditTagsPopup multiEditTagsPopup)
            {
                this.multiEditTagsPopup = multiEditTagsPopup;
                fieldView = view;
                // Gaining focus reloads stale suggestions. Losing focus commits the working tags
                // to every sheet in currentSheets.
                fieldView.IsFocused.SetHandlerAndCall((value) =>
                {
                    if (value == true)
                    {
                        TryValidateCachedTags();
                    }
                    else
                    {
                        ApplyTagsToSheets();
                    }
                });
                // Three clickable areas all start editing through the same routing.
                fieldView.OnAddTagsButtonClicked += StartEditTags;
                fieldView.OnFieldBackgroundClicked += StartEditTags;
                fieldView.OnTagsEditorBackgroundClicked += StartEditTags;
                fieldView.OnOpenTagsEditorPopupButtonClicked += OpenTagsEditorPopup;


                fieldView.OnAddTagClicked += AddTagHandler;
                fieldView.OnRemoveTagClicked += RemoveTagHandler;

                this.canEditTags = canEditTags;
                // Changes in either permission redraw the view. The direct call below sets the
                // initial state.
                canEditTags.OnChanged += (_) => CanEditStateChangedHandler();
                canRemoveTags = new CanRemoveTags(canEditTags, true);
                canRemoveTags.OnChanged += (_) => CanEditStateChangedHandler();
                CanEditStateChangedHandler();

                // Collector changes only mark the suggestion cache dirty; AllTagsChangedHandler
                // reloads it at once only while editing.
                SheetsTagsCollector.Instance.OnAdded += (_) => AllTagsChangedHandler();
                SheetsTagsCollector.Instance.OnFullRefreshed += AllTagsChangedHandler;
            }

            public void Refresh(IReadOnlyList<DocumentNode> nodes)
            {
                if (nodes.Count == 1)
                {
                    Refresh(nodes[0]);
                }
                else
                {
                    currentSheets.Clear();
                    // Sheets are captured for a later ApplyTagsToSheets and for the popup.
                    currentSheets.AddRange(nodes.Select((n) => n.Sheet));
                    tags.Clear();
                    allSheetsHasSameTags = SameTags(nodes);
                    // The shared set is taken from the first sheet. If the tags differ, the
                    // working list stays empty and removal is disabled.
                    if (allSheetsHasSameTags && currentSheets[0].tags != null)
                    {
                        tags.AddRange(currentSheets[0].tags);
                    }
                    RefreshView();
                    canRemoveTags.SetCanRemove(allSheetsHasSameTags);
                }
            }

            public void Refresh(DocumentNode sheet)
            {
                allSheetsHasSameTags = true;
                currentSheets.Clear();
                // One sheet always shares tags with itself, so removal is enabled.
                currentSheets.Add(sheet.Sheet);
                canRemoveTags.SetCanRemove(true);
                // Copied into the working list, so edits do not reach the sheet until commit.
                List<string> sheetTags = sheet.Sheet.tags;
                tags.Clear();
                if (sheetTags != null)
                {
                    tags.AddRange(sheetTags);
                }
                RefreshView();
            }

            void RefreshView()
            {
                fieldView.SetCanEdit(canEditTags.Value, canRemoveTags.Value);

                // The "none" state is shown only when there is nothing to show and no edit right.
                // Users with edit rights still get an editable empty field.
                if (allSheetsHasSameTags && tags.Count == 0 && !canEditTags.Value)
                {
                    fieldView.RefreshAsNone();
                }
                else if (currentSheets.Count != 1)
                {
                    fieldView.RefreshAsMultipleView(allSheetsHasSameTags);
                }
                else
                {
                    fieldView.RefreshAsSingle();
                }

                RefreshViewTags();
            }

            void StartEditTags()
            {
                // Inline editing is used only for a single sheet on a platform other than Android.
                // Every other case goes to the popup.
                if (currentSheets.Count != 1 || RuntimePropertiesShared.IsAndroid.Value)
                {
                    OpenTagsEditorPopup();
                }
                else
                {
                    fieldView.Focus();
                    StatisticController.Event_SingleTags();
                }
            }

            void OpenTagsEditorPopup()
            {
                multiEditTagsPopup.Open(currentSheets);
            }

            void AddTagHandler(string tag)
            {
                if (tag.IsNullOrWhitespace())
                {
                    return;
                }
                // Added only to the working list. The sheets receive it on focus loss.
                tags.Add(tag);
                RefreshViewTags();
            }


            void RemoveTagHandler(string tag)
            {
                // Uses the same routing rule as StartEditTags.
                if(currentSheets.Count != 1 || RuntimePropertiesShared.IsAndroid.Value)
                {
                    OpenTagsEditorPopup();
                }
                else
                {
                    // Focusing first ensures the later loss of focus commits this removal.
                    if(!fieldView.IsFocused.Value)
                    {
                        fieldView.Focus();
                    }
                    // List.Remove drops only the first matching occurrence.
                    tags.Remove(tag);
                    RefreshViewTags();
                    StatisticController.Event_SingleTags();
                }                              
            }

            /// <inheritdoc/>
            public void BuildCopyToClipboardString(StringBuilder sb)
            {
                // Always appended, even when the view shows "none", because this presenter has no
                // visibility check.
                sb.Append($"{"Tags".LocalizeString()}: ");
                sb.AppendLine(aux.ListUtil.FormString(tags));
            }

            void RefreshViewTags()
            {
                // Reloads suggestions first if they are stale, so the view gets a current list.
                TryValidateCachedTags();
                fieldView.RefreshTags(cachedAllTags, tags);
            }

            void CanEditStateChangedHandler()
            {
                RefreshView();
            }

            void AllTagsChangedHandler()
            {
                cachedAllTags.Clear();
                // While the tags editor is focused, suggestions reload immediately. Otherwise the
                // reload waits until focus is gained or the next tag redraw.
                if (fieldView.TagsEditor.IsFocused.Value)
                {
                    allTagsCacheDirty = true;
                    RefreshViewTags();
                }
                else
                {
                    allTagsCacheDirty = true;
                }
            }

            void TryValidateCachedTags()
            {
                if (allTagsCacheDirty)
                {
                    allTagsCacheDirty = false;
                    ValidateCachedTags();
                }
            }

            void ValidateCachedTags()
            {
                cachedAllTags.Clear();
                cachedAllTags.AddRange(SheetsTagsCollector.Instance.GetAll());
                // Natural order sorts "tag2" before "tag10".
                cachedAllTags.Sort(aux.NaturalOrderComparer.Instance);
            }

            void ApplyTagsToSheets()
            {
                // Each sheet gets its own copy of the list, and an empty working list stores null.
                // IsChanged decides whether a sheet is saved. At most one statistic is recorded
                // per commit, whatever the number of sheets saved.
                bool changed = false;
                foreach (Sheet sheet in currentSheets)
                {
                    List<string> newTags = null;
                    if (tags.Count > 0)
                    {
                        newTags = new List<string>(tags);
                    }
                    sheet.tags = newTags;
                    if (sheet.IsChanged())
                    {
                        changed = true;
                        sheet.SaveChanges();
                    }
                }

                if (changed == true)
                {
                    Statistics.AddStat(vim.StatActionType.ChangeSheetsTags);
                }
            }

            /// <summary>
            /// Compares tag sets ignoring order; duplicates inside the first sheet's list collapse
            /// in the set, so the count check can reject a list that holds a repeated tag. An empty
            /// selection counts as not sharing tags.
            /// </summary>
            static bool SameTags(IReadOnlyList<DocumentNode> nodes)
            {
                if (nodes.Count == 0)
                {
                    return false;
                }
                // The pooled set returns to its pool when the method exits.
                using var _ = CollectionPool<HashSet<string>, string>.Get(out HashSet<string> tagsA);

                if (nodes[0].Sheet.tags != null)
                {
                    foreach (string tag in nodes[0].Sheet.tags)
                    {
                        tagsA.Add(tag);
                    }
                }

                for (int i = 1; i < nodes.Count; i++)
                {
                    List<string> tagsB = nodes[i].Sheet.tags;
                    // A null list counts as zero tags. For example, first ["a","b"] and next
                    // ["b","a"] match by count and by containment, so the result is true; next
                    // ["a"] has count 1, not 2, so the result is false.
                    if( (tagsB?.Count ?? 0) != tagsA.Count)
                    {
                        return false;
                    }
                    if (tagsB != null)
                    {
                        foreach (string tag in tagsB)
                        {
                            if (!tagsA.Contains(tag))
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
        }


        #endregion
    }
}
