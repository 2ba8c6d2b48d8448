/*
 * Holds the editing state of an issue info panel when several issues are selected at once, and
 * writes the edits back to them. The constructor splits the selection into three filtered issue
 * holders and builds one multi-issue field per property. Each field is paired with a UI adapter in
 * the fields list, and the container remembers which filter that field uses. AttachTo binds the
 * fields to a panel, and FillDataContainer and RefreshByOpenData save and restore their state.
 * TryApply turns the pending edits into a queue of ApplyOperation steps that run one after
 * another, each waiting for its own dialogs. A canceled step stops the queue; a finished queue
 * records statistics and raises OnApplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using UnityEngine.Pool;
using amazon.lib;
using aux;
using issue;
using vim;
using vim.AppOp;
using UserText = aux.UserText;

namespace info
{
    public sealed class MultiIssueInfoContainer : IIssueInfoContainer, ITemporaryDataHolder, IRespondToIssueProcoreTagsTeamsChanges,
        IRespondToIssueProcoreChangeRequest, IRespondToIssueTagsTeamChanges, IRespondToIssueFieldChange,
        IssueSelectStampTemplateInfo.ITarget, IIssueWarningsExporter
    {
        /// <summary>
        /// Chooses which subset of the current selection a field works on. FilterIssue decides
        /// membership, and RefreshIssueList keeps one IssuesHolder per value.
        /// </summary>
        private enum InfoFieldFilter
        {
            ALL_ISSUES,
            STAMP_ISSUES,
            NOT_2D_ISSUE
        }

        /// <summary>
        /// The selection as last passed to RefreshIssueList; it is never null after construction.
        /// Operations created by TryApply keep a reference to the list instance that was current at
        /// that moment.
        /// </summary>
        private List<MarkerComponent> savedLastIssueList = new List<MarkerComponent>();       
        /// <summary>
        /// Holds one holder per filter value. The holders are created on the first RefreshIssueList
        /// call and refreshed in place afterwards, so fields built over a holder keep seeing the
        /// current selection.
        /// </summary>
        private readonly Dictionary<InfoFieldFilter, IssuesHolder> filter2holder = new Dictionary<InfoFieldFilter, IssuesHolder>();
        // Saves which cash of Issues will contain specific issue-info field (when other fields might not contain it) 
        private readonly Dictionary<IMultiInfoField, InfoFieldFilter> infoField2FilterType = new Dictionary<IMultiInfoField, InfoFieldFilter>();
        /// <summary>
        /// Contains every field registered through AddField, in registration order; saving,
        /// restoring, refreshing and applying all iterate this list. The procore attachment and
        /// chat fields are not in it and are handled by separate calls.
        /// </summary>
        private readonly List<Field> fields = new List<Field>(32);

        private readonly ProcoreAttachmentMultipleInfo procoreAttachmentInfo;

        /// <summary>
        /// These fields are kept in named members because the stamp template target, the watcher
        /// sync and the type/status sync reach them directly.
        /// </summary>
        private readonly StampInstanceColorMultipleEditableInfo stampColorField;
        private readonly StampInstanceMultipleEditableInfo stampInstanceField;
        private readonly IssueTypeMultipleInfo typeField;
        private readonly IssueStatusMultipleInfo statusField;
        private readonly IssuePriorityMultipleInfo priorityField;
        private readonly IssueDeadlineMultipleInfo deadlineField;
        private readonly IssueAssigneeMultipleInfo assigneeField;
        private readonly IssueIsPublicMultipleInfo isPublicField;
        private readonly IssueIAmWatchingMultipleInfo iamWatchingField;
        private readonly IssueWatchersMultipleInfo watchersField;
        private readonly IssueTagsMultipleInfo tagsField;
        private readonly ChatMultipleInfoField chatField;

        /// <summary>
        /// Raised by HandleAllChangesApplied when the apply queue finishes without being canceled.
        /// </summary>
        public event Action OnApplied;

        /// <summary>
        /// RefreshIssueList has to run first, because the three holders it creates are read right
        /// below by key and a missing key would throw. The order of registration sets the order of
        /// the fields list used for saving, restoring and adapter refresh.
        /// </summary>
        public MultiIssueInfoContainer(List<MarkerComponent> issuesList)
        {
            RefreshIssueList(issuesList);
            IssuesHolder allIssuesContainer = filter2holder[InfoFieldFilter.ALL_ISSUES];
            IssuesHolder stampIssuesContainer = filter2holder[InfoFieldFilter.STAMP_ISSUES];
            IssuesHolder marker3DContainer = filter2holder[InfoFieldFilter.NOT_2D_ISSUE];

            AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.TitleEdit, IssueTitleMultipleInfo>(new IssueTitleMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.Issue.Title, InfoFieldFilter.ALL_ISSUES);

            AddField<IssueInfoData.IssueId, IssueIdMultipleInfo>(new IssueIdMultipleInfo(allIssuesContainer), InfoElementsAdapters.Issue.Id, InfoFieldFilter.ALL_ISSUES);

            // Stamp fields work on stamp issues only, though they also receive the full holder.
            // When a stamp field has changes, CountNonEditableIssues counts each issue outside
            // STAMP_ISSUES as not editable.
            stampColorField = AddFieldWithEditor<IssueInfoData.ColorInfo, IssueInfoData.ColorEdit, StampInstanceColorMultipleEditableInfo>(new StampInstanceColorMultipleEditableInfo(stampIssuesContainer, allIssuesContainer, this), InfoElementsAdapters.Issue.StampColor, InfoFieldFilter.STAMP_ISSUES);
            stampInstanceField = AddFieldWithEditor<IssueInfoData.StampInfo, IssueInfoData.SelectStampEdit, StampInstanceMultipleEditableInfo>(new StampInstanceMultipleEditableInfo(stampIssuesContainer, allIssuesContainer, this), InfoElementsAdapters.Issue.StampInstance, InfoFieldFilter.STAMP_ISSUES);
            // Picking a stamp instance pushes its color into the color field, so the two stay
            // matched.
            stampInstanceField.OnStampColorChanged += color => { stampColorField.SetColor(new RefNullable<ColorTypeEnum>(color)); };

            // The type field exists only when custom types are enabled; otherwise typeField stays
            // null. The type/status wiring below and ITarget.CustomTypeField depend on that.
            if (CustomStatusHelper.IssueTypeEnabled.Value)
            {
                typeField = AddFieldWithEditor<IssueInfoData.CustomType, IssueInfoData.TypeEdit, IssueTypeMultipleInfo>(new IssueTypeMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.Issue.IssueType, InfoFieldFilter.ALL_ISSUES);
            }
            statusField = AddFieldWithEditor<IssueInfoData.Status, IssueInfoData.StatusEdit, IssueStatusMultipleInfo>(new IssueStatusMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.Issue.Status, InfoFieldFilter.ALL_ISSUES);

            if (typeField != null)
            {
                // A single concrete type that has changes narrows the status choices to that type.
                // A mixed or unchanged type passes null, which makes CheckHasStatusConflicts use
                // the types of all selected issues.
                typeField.OnDataChanged += () =>
                {
                    var typeData = typeField.GetData();
                    if (!typeData.IsMultiple && typeData.hasChanges)
                    {
                        Type_OnValueEdited(typeData.customTypeName);
                    }
                    else
                    {
                        Type_OnValueEdited(null);
                    }
                };
                // Status edits flow back to the type field. This handler is subscribed only when
                // typeField exists, since Status_OnValueEdited dereferences it.
                statusField.OnValueEdited += Status_OnValueEdited;
            }

            priorityField = AddFieldWithEditor<IssueInfoData.Priority, IssueInfoData.PriorityEdit, IssuePriorityMultipleInfo>(new IssuePriorityMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.Issue.Priority, InfoFieldFilter.ALL_ISSUES);
            deadlineField = AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DateEdit, IssueDeadlineMultipleInfo>(new IssueDeadlineMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.Issue.Deadline, InfoFieldFilter.ALL_ISSUES);

            assigneeField = AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, IssueAssigneeMultipleInfo>(new IssueAssigneeMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.Issue.Assignee, InfoFieldFilter.ALL_ISSUES);
            AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, IssueReporterMultipleInfo>(new IssueReporterMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.Issue.Reporter, InfoFieldFilter.ALL_ISSUES);

            isPublicField = AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit, IssueIsPublicMultipleInfo>(new IssueIsPublicMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.MultiIssue.IsPublic, InfoFieldFilter.ALL_ISSUES);
            iamWatchingField = AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit, IssueIAmWatchingMultipleInfo>(new IssueIAmWatchingMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.MultiIssue.IAmWatching, InfoFieldFilter.ALL_ISSUES);
            watchersField = AddFieldWithEditor<IssueInfoData.MultiAddRemoveList, IssueInfoData.WatchersEdit, IssueWatchersMultipleInfo>(new IssueWatchersMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.MultiIssue.Watchers, InfoFieldFilter.ALL_ISSUES);
            // Keeps the I-am-watching toggle and the watchers list consistent by forwarding each
            // one's edits to the other.
            iamWatchingField.OnValueEdited += IamWatching_OnValueEdited;
            watchersField.OnAddValueEdited += AddWatchers_OnValueEdited;
            watchersField.OnRemoveValueEdited += RemoveWatchers_OnValueEdited;

            tagsField = AddFieldWithEditor<IssueInfoData.MultiAddRemoveList, IssueInfoData.TagsEdit, IssueTagsMultipleInfo>(new IssueTagsMultipleInfo(allIssuesContainer, this), InfoElementsAdapters.MultiIssue.Tags, InfoFieldFilter.ALL_ISSUES);
            // The default sheet field uses the NOT_2D_ISSUE holder, so it covers only issues not
            // created on a sheet.
            AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DefaultSheetEdit, IssueDefaultSheetMultipleInfo>(new IssueDefaultSheetMultipleInfo(marker3DContainer, this), InfoElementsAdapters.Issue.DefaultSheet, InfoFieldFilter.NOT_2D_ISSUE);

            AddFieldWithEditor<IssueInfoData.SelectStampTemplate, IssueInfoData.SelectStampEdit, IssueSelectStampTemplateInfo>(new IssueSelectStampTemplateInfo(allIssuesContainer, this), InfoElementsAdapters.MultiIssue.SelectStampTemplate, InfoFieldFilter.ALL_ISSUES);

            // These two are not registered in fields and have no entry in infoField2FilterType.
            // They are saved, refreshed and applied through their own calls.
            procoreAttachmentInfo = new ProcoreAttachmentMultipleInfo(allIssuesContainer);
            chatField = new ChatMultipleInfoField(allIssuesContainer);
        }

        /// <summary>
        /// Snapshots the selection and the pending state of every field into data. SelectedIssues
        /// is a HashSet copy, so duplicates collapse; for example [A, B, A] becomes {A, B}. The
        /// chat field is cleared only after its data was saved; clearing it first would save an
        /// empty message.
        /// </summary>
        public void FillDataContainer(MultiEditIssuesOpenData data)
        {
            data.SelectedIssues = savedLastIssueList.ToHashSet();
            foreach (var field in fields)
            {
                field.Info.SaveDataToContainer(data);
            }
            procoreAttachmentInfo.SaveDataToContainer(data);
            chatField.SaveDataToContainer(data);
            //to not hold messages in font panel
            chatField.Clear(false);
        }

        /// <summary>
        /// Inverse of FillDataContainer. It does not read openData.SelectedIssues, so the selection
        /// stays whatever RefreshIssueList last set.
        /// </summary>
        public void RefreshByOpenData(MultiEditIssuesOpenData openData)
        {
            foreach (var field in fields)
            {
                field.Info.RefreshDataFromContainer(openData);
            }
            chatField.RefreshDataFromContainer(openData);
            procoreAttachmentInfo.RefreshDataFromContainer(openData);
        }

        /// <summary>
        /// A null list becomes an empty list. ALL_ISSUES uses the selection list itself, while the
        /// other filters get new lists from FindAll. For example, with [A, a stamp created on a
        /// sheet; B, a 3D non-stamp], STAMP_ISSUES holds [A] and NOT_2D_ISSUE holds [B].
        /// </summary>
        public void RefreshIssueList(List<MarkerComponent> issuesList)
        {
            this.savedLastIssueList = issuesList ?? new List<MarkerComponent>();
            foreach (InfoFieldFilter filterType in EnumUtil.GetValues<InfoFieldFilter>())
            {
                List<MarkerComponent> filteredIssuesList;
                if (filterType == InfoFieldFilter.ALL_ISSUES)
                {
                    filteredIssuesList = this.savedLastIssueList;
                }
                else
                {
                    filteredIssuesList = this.savedLastIssueList.FindAll(issue => FilterIssue(filterType, issue));
                }

                IssuesHolder holder;
                // Existing holders are refreshed rather than replaced, because the fields captured
                // these holder objects in the constructor.
                if (filter2holder.TryGetValue(filterType, out holder))
                {
                    holder.Refresh(filteredIssuesList);
                }
                else
                {
                    filter2holder[filterType] = new IssuesHolder(filteredIssuesList);
                }
            }
        }

        /// <summary>
        /// Resets each registered field to the state of an empty open-data container. The chat and
        /// procore fields are not touched, and the selection is kept.
        /// </summary>
        public void ClearTemporaryData()
        {
            var container = new MultiEditIssuesOpenData();
            foreach (var field in fields)
            {
                field.Info.RefreshDataFromContainer(container);
            }
        }

        /// <summary>
        /// Starts the export without waiting for it; exceptions from the task go to the
        /// HandleExceptions continuation.
        /// </summary>
        public void Export(ICollection<Marker> issuesToExport)
        {
            ExportAndReopenAsync(issuesToExport).HandleExceptions();
        }

        /// <summary>
        /// Saves the panel state before exporting, then reopens the multi-select info panel with
        /// that saved state once the export completes.
        /// </summary>
        private async Task ExportAndReopenAsync(ICollection<Marker> issuesToExport)
        {
            var container = new MultiEditIssuesOpenData();
            FillDataContainer(container);
            await IssuesExporter.StandardExportAsync(issuesToExport, true);
            MarkersHelper.OpenITWithMultiSelectInfoPanel(container);
        }

        /// <summary>
        /// Wires the edit side of the adapter, then registers the field the same way AddField does.
        /// It returns the same instance so the constructor can keep typed references.
        /// </summary>
        private TField AddFieldWithEditor<TData, TEditData, TField>(TField fieldInfo, InfoElementsAdapters.AdapterWithEditor<TData, TEditData> adapter, InfoFieldFilter filterType)
            where TField : class, ICommonInfoField<TData>, IEditInfoField<TEditData>, IMultiInfoField
        {
            adapter.SetEditField(fieldInfo);
            return AddField<TData, TField>(fieldInfo, adapter, filterType);
        }

        /// <summary>
        /// Records the field's filter and caches its optional handler interfaces. Each cast yields
        /// null when the field does not implement that interface, and the null-conditional calls in
        /// the interface handlers rely on this. Registering the same instance twice would add two
        /// list entries but keep only one dictionary entry.
        /// </summary>
        [NotNull]
        private TInfoField AddField<TData, TInfoField>(TInfoField fieldInfo, InfoElementsAdapters.Adapter<TData> adapter, InfoFieldFilter filterType)
            where TInfoField : class, ICommonInfoField<TData>, IMultiInfoField
        {
            adapter.SetInfoField(fieldInfo);
            infoField2FilterType[fieldInfo] = filterType;
            fields.Add(new Field
            {
                Info = fieldInfo,
                Adapter = adapter,
                ChangeHandler = fieldInfo as IRespondToIssueFieldChange,
                TagsTeamHandler = fieldInfo as IRespondToIssueTagsTeamChanges,
                MapCustomStatusesHandler = fieldInfo as IMapCustomStatusesHandler,
            });
            return fieldInfo;
        }

        /// <summary>
        /// Binds every registered field to the panel elements. The procore attach adapter is bound
        /// only while RFI integration is active, while the chat field is always refreshed.
        /// </summary>
        public void AttachTo(InfoElements6 ge)
        {
            foreach (var field in fields)
            {
                field.Adapter.Refresh(ge);
            }

            if (ProcoreHelper.IsRFIIntegrationActive)
            {
                var adapter = InfoElementsAdapters.MultiIssue.ProcoreAttach;
                adapter.SetInfoField(procoreAttachmentInfo);
                adapter.Refresh(ge);
            }
            
            chatField.Refresh(ge);
        }

        /// <summary>
        /// Counts issues that at least one changed field cannot reach, either because the issue is
        /// outside that field's filter or because CanApplyChangesTo rejects it. The set and the
        /// break count each issue once. For example, with 5 issues, a stamp color change and a
        /// title change, and 2 non-stamp issues, both non-stamp issues fail the stamp filter and
        /// the result is 2.
        /// </summary>
        private static int CountNonEditableIssues(List<MarkerComponent> issues, List<Field> fields, Dictionary<IMultiInfoField, InfoFieldFilter> infoField2FilterType)
        {
            List<Field> fieldsWithChanges = fields.FindAll(infoField => infoField.HasChanges());
            var invalidIssues = new HashSet<MarkerComponent>();
            foreach (var issue in issues)
            {
                foreach (var fieldWithChanges in fieldsWithChanges)
                {
                    if (!FilterIssue(infoField2FilterType[fieldWithChanges.Info], issue) || !fieldWithChanges.CanApplyChangesTo(issue))
                    {
                        invalidIssues.Add(issue);
                        break;
                    }
                }
            }
            return invalidIssues.Count;
        }

        /// <summary>
        /// ALL_ISSUES, and any value not listed, accepts every issue.
        /// </summary>
        private static bool FilterIssue(InfoFieldFilter issueFilterType, MarkerComponent issue)
        {
            switch (issueFilterType)
            {
                case InfoFieldFilter.STAMP_ISSUES:
                    return issue.data.IsStamp();
                case InfoFieldFilter.NOT_2D_ISSUE:
                    return !issue.data.IsMarkerCreatedOnSheet();
                case InfoFieldFilter.ALL_ISSUES:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Re-reads data for the registered fields and the procore field; the chat field is not
        /// included.
        /// </summary>
        public void RefreshFieldsAccessibility()
        {
            foreach (var field in fields)
            {
                field.Info.RefreshData();
            }
            procoreAttachmentInfo.RefreshData();
        }

        /// <summary>
        /// Builds the queue in a fixed order: RFI attachment, chat message, non-editable warning,
        /// custom status mapping, then the field edits. Because the warning and the mapping come
        /// before ApplyCommonFieldsOperation, a cancel in either stops the queue before any field
        /// value is written. The pooled list is handed to RunApplyOperations, which returns it to
        /// the pool when the queue ends or is canceled.
        /// </summary>
        public void TryApply()
        {
            var pooledList = ListPool<ApplyOperation>.Get(out var operations);
            if (CheckHasProcoreChanges())
            {
                operations.Add(new ApplyRFIOperation(procoreAttachmentInfo, savedLastIssueList));
            }

            if (chatField.HasAnyData)
            {
                operations.Add(new SendMessageOperation(chatField, savedLastIssueList));
            }

            if (CheckIsTryingToEditNonEditableIssues())
            {
                operations.Add(new WarnAboutNonEditableIssuesOperation(fields, savedLastIssueList, infoField2FilterType));
            }
            
            if (CheckNeedToMapCustomStatuses())
            {
                operations.Add(new MapCustomStatusesOperation(fields, savedLastIssueList, infoField2FilterType));
            }

            if (CheckHasCommonFieldChanges())
            {
                operations.Add(new ApplyCommonFieldsOperation(fields, savedLastIssueList, infoField2FilterType));
            }

            RunApplyOperations(operations, pooledList);
        }

        /// <summary>
        /// True only when the attachment value was changed and at least one selected issue accepts
        /// it. ApplyRFIOperation reads ChangedValue.Value and relies on this null check.
        /// </summary>
        private bool CheckHasProcoreChanges()
        {
            return procoreAttachmentInfo.ChangedValue != null &&
                   savedLastIssueList.Exists(issue => procoreAttachmentInfo.CanApplyChangesTo(issue));
        }

        /// <summary>
        /// True when some changed field cannot be applied to every selected issue. With an empty
        /// selection, All returns true, so this is false.
        /// </summary>
        private bool CheckIsTryingToEditNonEditableIssues()
        {
            return fields
                .Exists(infoField => infoField.HasChanges()
                                     && !savedLastIssueList.All(infoField.CanApplyChangesTo));
        }

        /// <summary>
        /// Uses the same test as the field search in MapCustomStatusesOperation.Run, so that
        /// operation is queued only when it will find a field.
        /// </summary>
        private bool CheckNeedToMapCustomStatuses()
        {
            return fields
                .Exists(infoField =>
                    infoField.MapCustomStatusesHandler != null
                    && infoField.HasChanges()
                    && savedLastIssueList.Exists(infoField.CanApplyChangesTo));
        }

        /// <summary>
        /// This is the same test ApplyCommonFieldsOperation uses to pick its fields: the field has
        /// changes and applies to at least one issue.
        /// </summary>
        private bool CheckHasCommonFieldChanges()
        {
            return fields
                .Exists(infoField => infoField.HasChanges() && savedLastIssueList.Exists(infoField.CanApplyChangesTo));
        }

        private List<Marker> GetSelectedMarkersList()
        {
            return savedLastIssueList.ConvertAll(x => x.data);
        }
        
        /// <summary>
        /// Sends the chat message to every selected issue that accepts it, and asks the user first
        /// when only some of them do.
        /// </summary>
        private class SendMessageOperation : ApplyOperation
        {
            private ChatMultipleInfoField messageContainer;
            private List<MarkerComponent> issuesList;
            
            public SendMessageOperation(ChatMultipleInfoField messageContainer, List<MarkerComponent> issuesList)
            {
                this.messageContainer = messageContainer;
                this.issuesList = issuesList;
            }

            public override void Run()
            {
                // AvailableToSend and AllIssues are counts kept by the chat field; a difference
                // means some issues cannot receive the message.
                if (messageContainer.AvailableToSend != messageContainer.AllIssues)
                {
                    ShowDialogWindow(messageContainer.AvailableToSend);
                }                
                else
                {
                    SendMessages();
                }
            }

            private void ShowDialogWindow(int countOfAvailable)
            {
                // The first argument is the number of issues skipped and the second is the total;
                // for example, 10 selected with 7 available formats 3 and 10. Declining ends the
                // operation as Canceled, which stops the queue.
                var text = string.Format(UserText.IT_InfoPanel_SendMsgToMultipleIssues, (issuesList.Count - countOfAvailable), issuesList.Count);
                MessageBoxPopup.Instance.ShowConfirmation(text, UserText.Apply, UserText.Cancel, success =>
                {
                    if (success)
                    {
                        SendMessages();
                    }
                    else
                    {
                        FireEndEvent(ApplyOperationResult.Canceled);
                    }
                });
            }

            /// <summary>
            /// The message is read, and the chat field cleared, before anything is sent. An empty
            /// result with no comments and no links ends with Success without sending to any issue.
            /// The pooled link list is returned in finally even if sending throws.
            /// </summary>
            private void SendMessages()
            {
                var messageToSend = messageContainer.GetCurrentData();
                messageContainer.Clear(false);
                var pooledList = ListPool<VimCdeLinkData>.Get(out var cdeLinkList);
                try
                {
                    var comments = MarkersHelperShared.GetComments(messageToSend, cdeLinkList, out int linksCount, out int tasksCount, out int clashCount);
                    if (comments.Count == 0 && cdeLinkList.Count == 0)
                    {
                        FireEndEvent(ApplyOperationResult.Success);
                        return;
                    }
                    
                    foreach (var issue in issuesList)
                    {
                        if (messageContainer.CanSendMessageToIssue(issue))
                        {
                            IssueChatHelper.TrySendData(issue, comments, cdeLinkList, linksCount, tasksCount, clashCount);
                        }
                    }
                    FireEndEvent(ApplyOperationResult.Success);
                }
                finally
                {
                    ((IDisposable)pooledList).Dispose();
                }
            }
        }
        
        /// <summary>
        /// Writes every changed field into each issue in ascending ApplyOrder, skipping issues
        /// outside a field's filter. It then submits each issue through Marker.api.Change,
        /// including issues that no field changed.
        /// </summary>
        private class ApplyCommonFieldsOperation: ApplyOperation
        {
            private List<MarkerComponent> issuesList;
            private List<Field> fields;
            private Dictionary<IMultiInfoField, InfoFieldFilter> infoField2FilterType;

            public ApplyCommonFieldsOperation(List<Field> fields, List<MarkerComponent> issuesList, Dictionary<IMultiInfoField, InfoFieldFilter> infoField2FilterType)
            {
                this.fields = fields;
                this.issuesList = issuesList;
                this.infoField2FilterType = infoField2FilterType;
            }
            
            public override void Run()
            {
                List<Field> fieldsWithChanges = fields.FindAll(infoField => infoField.HasChanges() && issuesList.Exists(infoField.CanApplyChangesTo));
                fieldsWithChanges.Sort((a, b) => a.ApplyOrder.CompareTo(b.ApplyOrder));
                foreach (var issue in issuesList)
                {
                    foreach (var fieldWithChanges in fieldsWithChanges)
                    {
                        var issueFilterType = infoField2FilterType[fieldWithChanges.Info];
                        if (FilterIssue(issueFilterType, issue))
                        {
                            fieldWithChanges.ApplyTo(issue);
                        }
                    }
                    
                    // Called once per issue, after all of its fields were applied, with
                    // SMarkerOperation.Src.Regular as the source.
                    Marker.api.Change(issue.data, SMarkerOperation.Src.Regular);
                }
                FireEndEvent(ApplyOperationResult.Success);
            }
        }

        /// <summary>
        /// Tells the user how many issues will receive every change. Apply continues the queue with
        /// SuccessWithWarnings, which suppresses the final applied-changes message; Cancel stops
        /// the queue.
        /// </summary>
        private class WarnAboutNonEditableIssuesOperation : ApplyOperation
        {
            private List<MarkerComponent> issuesList;
            private List<Field> fields;
            private Dictionary<IMultiInfoField, InfoFieldFilter> infoField2FilterType;
            
            public WarnAboutNonEditableIssuesOperation(List<Field> fields, List<MarkerComponent> issuesList, Dictionary<IMultiInfoField, InfoFieldFilter> infoField2FilterType)
            {
                this.fields = fields;
                this.issuesList = issuesList;
                this.infoField2FilterType = infoField2FilterType;
            }

            public override void Run()
            {
                // Recounted at run time, with the filter check included; a count of zero ends
                // quietly with Success.
                var invalidIssuesCount = CountNonEditableIssues(issuesList, fields, infoField2FilterType);
                if (invalidIssuesCount == 0)
                {
                    FireEndEvent(ApplyOperationResult.Success);
                    return;
                }

                // For example, 8 issues with 3 invalid shows 5 of 8.
                var fullyAppliedCount = issuesList.Count - invalidIssuesCount;
                ShowWarning(fullyAppliedCount);
            }

            private void ShowWarning(int fullyAppliedCount)
            {
                var message = string.Format("IssueTracker.MultiEditIssueStatus.NotAllIssuesWillBeModifiedWarningFormat".LocalizeString(), fullyAppliedCount, issuesList.Count);
                SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(aux.UserText.WarningTitle, message,
                    aux.UserText.Apply, () => { FireEndEvent(ApplyOperationResult.SuccessWithWarnings); },
                    aux.UserText.Cancel, () => { FireEndEvent(ApplyOperationResult.Canceled); });
            }
        }
        
        /// <summary>
        /// Takes the first changed field, in fields order, that maps custom statuses and lets it
        /// map statuses on the issues it will reach. The operation ends only after that
        /// asynchronous work finishes.
        /// </summary>
        private class MapCustomStatusesOperation: ApplyOperation
        {
            private List<MarkerComponent> issuesList;
            private List<Field> fields;
            private Dictionary<IMultiInfoField, InfoFieldFilter> infoField2FilterType;
            
            public MapCustomStatusesOperation(List<Field> fields, List<MarkerComponent> issuesList, Dictionary<IMultiInfoField, InfoFieldFilter> infoField2FilterType)
            {
                this.fields = fields;
                this.issuesList = issuesList;
                this.infoField2FilterType = infoField2FilterType;
            }
            
            public override void Run()
            {
                Field changeWithMapper = fields
                    .FirstOrDefault(infoField => infoField.MapCustomStatusesHandler != null && infoField.HasChanges()
                    && issuesList.Exists(infoField.CanApplyChangesTo));

                // Field is a struct, so FirstOrDefault returns default(Field), with a null Info,
                // when nothing matches; comparing with default detects that case.
                if (changeWithMapper.Equals(default(Field)))
                {
                    FireEndEvent(ApplyOperationResult.Success);
                    return;
                }
                
                InfoFieldFilter filterType = infoField2FilterType[changeWithMapper.Info];
                // A deferred query over the issues that are both inside the field's filter and
                // accepted by the field.
                IEnumerable<MarkerComponent> appliesList = issuesList
                    .Where(i => FilterIssue(filterType, i) && changeWithMapper.Info.CanApplyChangesTo(i));

                Task<ResultInfo> mapCustomStatusesTask = changeWithMapper.MapCustomStatusesHandler.TryMapCustomStatuses(appliesList);
                mapCustomStatusesTask.HandleExceptions();
                // The continuation switches to the UI synchronization context before firing, so
                // the next queued operation starts there. A result that is not IsOk ends as
                // Canceled and stops the queue before the field edits apply.
                mapCustomStatusesTask.ContinueWith(async r =>
                {
                    await vim.AppOp.AsyncUtil.SynchronizationContextUI;
                    FireEndEvent(r.Result.IsOk ? ApplyOperationResult.Success : ApplyOperationResult.Canceled);
                });
            }
        }
        
        /// <summary>
        /// Additions to the watchers list are forwarded to the I-am-watching field, which receives
        /// the user list as it is.
        /// </summary>
        private void AddWatchers_OnValueEdited(List<UserSelectableData> usersToAdd)
        {
            iamWatchingField.HandleUserWantsToAddThemInOtherInfo(usersToAdd);
        }

        private void RemoveWatchers_OnValueEdited(List<UserSelectableData> usersToRemove)
        {
            iamWatchingField.HandleUserWantsToRemoveThemInOtherInfo(usersToRemove);
        }

        /// <summary>
        /// Turns the toggle into a watchers change for the current user, looked up by
        /// MarkersHelperShared.UserEmail. Null drops that user from the pending changes silently,
        /// true adds them and false removes them. The one-element list is taken from the pool and
        /// returned in finally.
        /// </summary>
        private void IamWatching_OnValueEdited(RefNullable<bool> value)
        {
            var pooledList = ListPool<UserSelectableData>.Get(out var changesList);
            try
            {
                UserSelectableData currentUser = UserSelectableData.GetByEmail(MarkersHelperShared.UserEmail);
                changesList.Add(currentUser);
                if (value == null)
                {
                    watchersField.RemoveFromChangesSilent(changesList);
                }
                else if (value.Value)
                {
                    watchersField.AddWatchers(changesList);
                }
                else
                {
                    watchersField.RemoveWatchers(changesList);
                }
            }
            finally
            {
                ((IDisposable)pooledList).Dispose();
            }
        }
        
        /// <summary>
        /// Returns true when the status selected in the status field is not among the allowed
        /// statuses. With no concrete type, the allowed set is the union of status names from each
        /// selected issue's custom type, skipping issues without one. With a type name, only that
        /// type's workflow counts, and an unknown name gives null, which also counts as a conflict.
        /// </summary>
        private bool CheckHasStatusConflicts(string selectedCustomType)
        {
            IEnumerable<string> statusNames;
            if (selectedCustomType == null)
            {
                statusNames = GetSelectedMarkersList().Select(m => m.GetCustomType()).Where(t => t != null).SelectMany(t => t.Value.GetCustomWorkflow().GetCustomStatuses()).Select(s => s.Name);
            }
            else
            {
                var customType = CustomStatusHelper.GetCustomTypeByName(selectedCustomType);
                statusNames = customType?.GetCustomWorkflow().GetCustomStatuses().Select(s => s.Name);
            }
            return statusNames == null || !statusNames.Contains(statusField.SelectedStatusName);
        }

        /// <summary>
        /// Sets the type the status field filters on and drops a pending status that the new type
        /// does not allow. It then refreshes the status field so its options follow the type.
        /// </summary>
        private void Type_OnValueEdited(string selectedCustomType)
        {
            statusField.SelectedTypeName = selectedCustomType;
            if (statusField.HasChanges && CheckHasStatusConflicts(selectedCustomType))
            {
                statusField.ResetSelectedStatus();
            }
            statusField.RefreshData();
        }

        /// <summary>
        /// Subscribed only when typeField exists, so typeField is non-null here.
        /// </summary>
        private void Status_OnValueEdited(string customStatusName)
        {
            typeField.SetSelectedStatusName(customStatusName);
        }

        /// <summary>
        /// Thin wrapper; all of the queue logic lives in RunApplyOperationsQueue.
        /// </summary>
        private void RunApplyOperations(List<ApplyOperation> operations, IDisposable listDisposer)
        {
            RunApplyOperationsQueue(operations, listDisposer);
        }

        /// <summary>
        /// Runs the operations one at a time through local functions that share opIndex and
        /// hadWarnings. An operation's Run may return before the operation ends, so the queue
        /// advances only when OnEnded fires. Canceled disposes the pooled list and stops without
        /// calling done, so no summary, statistic or OnApplied follows. For example, with three
        /// operations where the second ends with SuccessWithWarnings, all three run and done is
        /// reached with hadWarnings true.
        /// </summary>
        private void RunApplyOperationsQueue(List<ApplyOperation> operations, IDisposable listDisposer)
        {
            int opIndex = 0;
            bool hadWarnings = false;
            
            void Do()
            {
                if (operations == null || operations.Count == 0)
                {
                    done();
                    return;
                }
                do_next_operation();
            }

            void do_next_operation()
            {
                if (opIndex >= operations.Count)
                {
                    done();
                    return;
                }
                var operation = operations[opIndex];
                // This handler advances the shared index, so an operation that fired OnEnded twice
                // would advance the queue twice.
                operation.OnEnded += RunNextOperation;
                operation.Run();
            }

            void RunNextOperation(ApplyOperationResult result)
            {
                switch (result)
                {
                    case ApplyOperationResult.Canceled:
                        listDisposer.Dispose();
                        return;
                    case ApplyOperationResult.SuccessWithWarnings:
                        hadWarnings = true;
                        break;
                }

                opIndex += 1;
                do_next_operation();
            }

            // An empty queue still counts as applied: statistics and OnApplied run, and only the
            // summary message is skipped.
            void done()
            {
                if (operations?.Count > 0)
                {
                    ShowAppliedChanges(hadWarnings);
                }

                HandleAllChangesApplied();
                listDisposer.Dispose();
            }
            Do();
        }

        /// <summary>
        /// The end states an ApplyOperation reports through OnEnded; only Canceled stops the queue.
        /// </summary>
        private enum ApplyOperationResult
        {
            Canceled,
            Success,
            SuccessWithWarnings
        }

        /// <summary>
        /// Handles the RFI attachment edit. A true value leads to the batch elevate dialog; a false
        /// value detaches each selected issue that IsProcore and records one detach statistic.
        /// </summary>
        private class ApplyRFIOperation : ApplyOperation
        {
            private ProcoreAttachmentMultipleInfo procoreAttachmentInfo;
            private List<MarkerComponent> issuesList;

            public ApplyRFIOperation(ProcoreAttachmentMultipleInfo info, List<MarkerComponent> issuesList)
            {
                this.procoreAttachmentInfo = info;
                this.issuesList = issuesList;
            }

            public override void Run()
            {
                // ChangedValue is non-null here because CheckHasProcoreChanges guarded the
                // queueing of this operation.
                if (procoreAttachmentInfo.ChangedValue.Value)
                {
                    ShowBatchElevateDialogue();
                    return;
                }

                foreach (MarkerComponent issue in this.issuesList)
                {
                    if (issue.data.IsProcore())
                    {
                        ProcoreHelper.IssueAttachHelper.DetachFromProcore(issue);
                    }
                }

                Statistics.AddStat(StatActionType.DETACH_RFI, default, default, default);
                FireEndEvent(ApplyOperationResult.Success);
            }
            
            private void ShowBatchElevateDialogue()
            {
                BatchElevateToRFIPopup.Instance.Show(HandleBatchElevateChoice);
            }
            
            /// <summary>
            /// DoNotElevateAndContinue lets the queue go on without elevating; Cancel, or any
            /// unlisted choice, stops it.
            /// </summary>
            private void HandleBatchElevateChoice(BatchElevateToRFIPopup.Choice choice)
            {
                switch (choice)
                {
                    case BatchElevateToRFIPopup.Choice.ElevateToNewRFI:
                        CreateNewRFIPopup.Instance.Show(GetSelectedMarkersList(), HandleCreateNewRFIPopupComplete);
                        break;
                    case BatchElevateToRFIPopup.Choice.ElevateToExistingRFI:
                        ElevateToRFIPopup.Instance.Show(GetSelectedMarkersList(), HandleElevateToExistingRFIPopupComplete);
                        break;
                    case BatchElevateToRFIPopup.Choice.DoNotElevateAndContinue:
                        FireEndEvent(ApplyOperationResult.Success);
                        break;
                    case BatchElevateToRFIPopup.Choice.Cancel:
                    default:
                        FireEndEvent(ApplyOperationResult.Canceled);
                        break;
                }
            }
            
            /// <summary>
            /// When isSuccess is false the batch dialog is shown again instead of ending. The
            /// operation therefore ends only on a success or on a choice made in that dialog.
            /// </summary>
            private void HandleCreateNewRFIPopupComplete(bool isSuccess)
            {
                if (isSuccess)
                {
                    FireEndEvent(ApplyOperationResult.Success);
                    Statistics.AddStat(StatActionType.RFI_creation_fromITPanel);
                }
                else
                {
                    ShowBatchElevateDialogue();
                }
            }
            
            /// <summary>
            /// Same flow as HandleCreateNewRFIPopupComplete, but for linking to an existing RFI.
            /// </summary>
            private void HandleElevateToExistingRFIPopupComplete(bool isSuccess)
            {
                if (isSuccess)
                {
                    FireEndEvent(ApplyOperationResult.Success);
                    Statistics.AddStat(StatActionType.RFI_connection_fromITPanel);
                }
                else
                {
                    ShowBatchElevateDialogue();
                }
            }

            /// <summary>
            /// Converts this operation's own issue list, not the container's current selection.
            /// </summary>
            private List<Marker> GetSelectedMarkersList()
            {
                return issuesList.ConvertAll(x => x.data);
            }
        }
        
        /// <summary>
        /// Base class for the queued steps. Run starts the step, and FireEndEvent reports its
        /// result to RunApplyOperationsQueue through OnEnded.
        /// </summary>
        private abstract class ApplyOperation
        {
            public abstract void Run();

            public event Action<ApplyOperationResult> OnEnded;

            protected void FireEndEvent(ApplyOperationResult result)
            {
                OnEnded?.Invoke(result);
            }
        }

        /// <summary>
        /// The registration record for one field. AddField always sets Info and Adapter, while the
        /// three handler references are null when the field lacks that interface. As a struct,
        /// default(Field) has every member null, which MapCustomStatusesOperation treats as not
        /// found.
        /// </summary>
        private struct Field
        {
            [NotNull] public IMultiInfoField Info;
            [NotNull] public InfoElementsAdapters.IAdapter Adapter;
            [CanBeNull] public IRespondToIssueFieldChange ChangeHandler;
            [CanBeNull] public IRespondToIssueTagsTeamChanges TagsTeamHandler;
            [CanBeNull] public IMapCustomStatusesHandler MapCustomStatusesHandler;

            public int ApplyOrder => Info.ApplyOrder;
            public bool HasChanges() => Info.HasChanges;
            public bool CanApplyChangesTo(MarkerComponent issue) => Info.CanApplyChangesTo(issue);
            public void ApplyTo(MarkerComponent issue) => Info.ApplyTo(issue);
        }

        /// <summary>
        /// Passes issue changes to each field that handles them, then to the procore attachment
        /// field, which is outside fields.
        /// </summary>
        void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
        {
            foreach (var field in fields)
            {
                field.ChangeHandler?.HandleFieldChanged(changes);
            }

            procoreAttachmentInfo.HandleFieldChanged(changes);
        }

        /// <summary>
        /// Forwarded only to fields that implement IRespondToIssueTagsTeamChanges; the other fields
        /// have a null handler and are skipped.
        /// </summary>
        void IRespondToIssueTagsTeamChanges.HandleMarkerCommentsAdded(MarkerComponent marker)
        {
            foreach (var field in fields)
            {
                field.TagsTeamHandler?.HandleMarkerCommentsAdded(marker);
            }
        }

        void IRespondToIssueTagsTeamChanges.HandleCommentsReaded(MarkerComponent marker)
        {
            foreach (var field in fields)
            {
                field.TagsTeamHandler?.HandleCommentsReaded(marker);
            }
        }

        void IRespondToIssueTagsTeamChanges.HandleMarkerReaded(MarkerComponent marker)
        {
            foreach (var field in fields)
            {
                field.TagsTeamHandler?.HandleMarkerReaded(marker);
            }
        }
        
        /// <summary>
        /// Takes no action in the multi-issue container; the same holds for the failure callback
        /// below.
        /// </summary>
        void IRespondToIssueProcoreChangeRequest.HandleProcoreAttachStateRequestedToChange(MarkerComponent marker)
        {
        }

        void IRespondToIssueProcoreChangeRequest.HandleProcoreAttachStateFailedToChange(MarkerComponent marker, ResultInfo result)
        {
        }

        /// <summary>
        /// Through ITarget, the stamp template field reads the selection and the editable fields,
        /// so a chosen template can fill several fields at once.
        /// </summary>
        ICollection<MarkerComponent> IssueSelectStampTemplateInfo.ITarget.SelectedIssues => savedLastIssueList;

        /// <summary>
        /// A null or empty message shows nothing.
        /// </summary>
        void IssueSelectStampTemplateInfo.ITarget.ShowFailedChangesMessage(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(message);
            }
        }

        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.StampInstanceField => stampInstanceField;
        
        /// <summary>
        /// A template choice sets the stamp instance and the color together.
        /// </summary>
        void IssueSelectStampTemplateInfo.ITarget.SetStampTemplate(string abr, ColorTypeEnum? color)
        {
            stampInstanceField.SetStampTemplate(abr, color);
            stampColorField.SetColor(color);
        }

        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.StampColorField => stampColorField;

        void IssueSelectStampTemplateInfo.ITarget.SetStampColor(ColorTypeEnum? color)
        {
            stampColorField.SetColor(color);
        }

        /// <summary>
        /// Null when custom types are disabled; SetCustomType below uses the same typeField
        /// reference.
        /// </summary>
        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.CustomTypeField => typeField;

        void IssueSelectStampTemplateInfo.ITarget.SetCustomType(string customTypeName)
        {
            typeField.SetCustomType(customTypeName);
        }

        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.PriorityField => priorityField;

        void IssueSelectStampTemplateInfo.ITarget.SetPriority(RefNullable<Marker.PriorityEnum> priority)
        {
            priorityField.SetPriority(priority);
        }

        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.AssigneeField => assigneeField;

        void IssueSelectStampTemplateInfo.ITarget.SetAssignee(UserSelectableData data)
        {
            assigneeField.SetAssignee(data);
        }

        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.DeadlineField => deadlineField;

        void IssueSelectStampTemplateInfo.ITarget.SetDeadline(RefNullable<DateTime> data)
        {
            deadlineField.SetDeadline(data);
        }

        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.WatchersField => watchersField;

        void IssueSelectStampTemplateInfo.ITarget.AddWatchers(List<UserSelectableData> watchers)
        {
            watchersField.AddWatchers(watchers);
        }

        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.IsPublicField => isPublicField;

        void IssueSelectStampTemplateInfo.ITarget.SetIsPublic(RefNullable<bool> value)
        {
            isPublicField.SetIsPublic(value);
        }

        IMultiInfoField IssueSelectStampTemplateInfo.ITarget.TagsField => tagsField;

        void IssueSelectStampTemplateInfo.ITarget.AddTags(List<string> tags)
        {
            tagsField.AddTags(tags);
        }
        
        /// <summary>
        /// Shown only when no operation ended with warnings. The count covers all selected issues,
        /// and the text depends on whether the loaded project is a cloud project.
        /// </summary>
        private void ShowAppliedChanges(bool hadWarnings)
        {
            if (!hadWarnings)
            {
                Trace.Information(string.Format(LoadedProject.Instance.GetProjectReference().IsCloudProject()
                    ? UserText.multiChangesAppliedCloud : UserText.multiChangesAppliedLocal, savedLastIssueList.Count.ToString()));
            }
        }

        /// <summary>
        /// Runs at the end of every queue that was not canceled, including an empty one.
        /// </summary>
        private void HandleAllChangesApplied()
        {
            Statistics.AddStat(StatActionType.MultiEditIssues);
            OnApplied?.Invoke();
        }
    }
}
