using amazon.lib;
using aux;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;

namespace info
{
	public sealed class SingleIssueInfoContainer : SingleIssueInfoMode.IEditItem, IIssueInfoContainer, ITemporaryDataHolder, IRespondToIssueProcoreTagsTeamsChanges, IRespondToIssueProcoreChangeRequest, IRespondToIssueTagsTeamChanges, IRespondToIssueFieldChange
	{
		private readonly IssueTypeSingleInfo typeField;

		private readonly IssueStatusSingleInfo statusField;

		public string Id { get; }

		public ClashPair? clashId { get; }

		private readonly List<Field> fields = new List<Field>(32);

		public SingleIssueInfoContainer([NotNull] MarkerComponent issue, ClashPair? clashId, Action photoTakeAction, Action<IssueLocationPropType, string> issueLocationClickHandler, Action<string, string> gridsClickHandler, Action set3dPositionAction)
		{
			Id = issue.GuidString;
			this.clashId = clashId;
			if (!clashId.HasValue)
			{
				AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.TitleEdit, IssueTitleSingleInfo>(new IssueTitleSingleInfo(issue), InfoElementsAdapters.Issue.Title);
				AddField<IssueInfoData.IssueId, IssueIdSingleInfo>(new IssueIdSingleInfo(issue), InfoElementsAdapters.Issue.Id);
				AddField<IssueInfoData.IssueId, IssueActionsSingleInfo>(new IssueActionsSingleInfo(issue), InfoElementsAdapters.Issue.Actions);
				if (photoTakeAction != null)
				{
					AddField<IssueInfoData.SingleButton, AttachPhotoInfo>(new AttachPhotoInfo(photoTakeAction), InfoElementsAdapters.Issue.Photo);
				}
				if (StampsHelperShared.IsStamp(issue.data))
				{
					AddFieldWithEditor<IssueInfoData.ColorInfo, IssueInfoData.ColorEdit, StampInstanceColorSingleEditableInfo>(new StampInstanceColorSingleEditableInfo(issue), InfoElementsAdapters.Issue.StampColor);
					AddFieldWithEditor<IssueInfoData.StampInfo, IssueInfoData.SelectStampEdit, StampInstanceSingleEditableInfo>(new StampInstanceSingleEditableInfo(issue), InfoElementsAdapters.Issue.StampInstance);
				}
				if (set3dPositionAction != null)
				{
					AddField<IssueInfoData.SingleButton, Set3dPositionInfo>(new Set3dPositionInfo(set3dPositionAction), InfoElementsAdapters.Issue.Set3dPosition);
				}
				if (ProcoreHelper.IsRFIIntegrationActive && ProcoreHelper.IsProcore(issue.data))
				{
					if (ProcoreHelper.IsProcoreRFI(issue.data))
					{
						AddField<IssueInfoData.RFIResultedIn, RFIResultedInSingleInfo>(new RFIResultedInSingleInfo(issue), InfoElementsAdapters.Issue.RfiResultedIn);
					}
					AddField<IssueInfoData.RFIStatus, RFIStatusSingleInfo>(new RFIStatusSingleInfo(issue), InfoElementsAdapters.Issue.RfiStatus);
				}
				if (((IHasValue<bool>)CustomStatusHelper.IssueTypeEnabled).Value)
				{
					typeField = AddFieldWithEditor<IssueInfoData.CustomType, IssueInfoData.TypeEdit, IssueTypeSingleInfo>(new IssueTypeSingleInfo(issue), InfoElementsAdapters.Issue.IssueType);
					typeField.OnValueEdited += Type_OnValueEdited;
				}
				statusField = AddFieldWithEditor<IssueInfoData.Status, IssueInfoData.StatusEdit, IssueStatusSingleInfo>(new IssueStatusSingleInfo(issue), InfoElementsAdapters.Issue.Status);
				AddFieldWithEditor<IssueInfoData.Priority, IssueInfoData.PriorityEdit, IssuePrioritySingleEditableInfo>(new IssuePrioritySingleEditableInfo(issue), InfoElementsAdapters.Issue.Priority);
				AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DateEdit, IssueDeadlineSingleInfo>(new IssueDeadlineSingleInfo(issue), InfoElementsAdapters.Issue.Deadline);
				AddField<IssueInfoData.CommonInfo, IssueCreatedSingleInfo>(new IssueCreatedSingleInfo(issue), InfoElementsAdapters.Issue.Created);
				AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, IssueAssigneeSingleInfo>(new IssueAssigneeSingleInfo(issue), InfoElementsAdapters.Issue.Assignee).OnValueEdited += Assignee_OnValueEdited;
				AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, IssueReporterSingleInfo>(new IssueReporterSingleInfo(issue), InfoElementsAdapters.Issue.Reporter);
				AddField<IssueInfoData.SingleToggle, IssueIsPublicSingleInfo>(new IssueIsPublicSingleInfo(issue), InfoElementsAdapters.Issue.IsPublic);
				AddField<IssueInfoData.SingleToggle, IssueIAmWatchingSingleInfo>(new IssueIAmWatchingSingleInfo(issue), InfoElementsAdapters.Issue.IAmWatching);
				AddFieldWithEditor<IssueInfoData.ListInfo, IssueInfoData.WatchersEdit, IssueWatchersSingleEditableInfo>(new IssueWatchersSingleEditableInfo(issue), InfoElementsAdapters.Issue.Watchers);
				AddFieldWithEditor<IssueInfoData.ListInfo, IssueInfoData.TagsEdit, IssueTagsSingleEditableInfo>(new IssueTagsSingleEditableInfo(issue), InfoElementsAdapters.Issue.Tags);
				AddFieldWithEditor<IssueInfoData.RFIAttachment, IssueInfoData.BoolEdit, ProcoreAttachmentSingleInfo>(new ProcoreAttachmentSingleInfo(issue), InfoElementsAdapters.Issue.ProcoreAttach);
			}
			else
			{
				AddField<IssueInfoData.ClashInfo, IssueClashSingleInfo>(new IssueClashSingleInfo(issue, clashId.Value), InfoElementsAdapters.Issue.Clash);
			}
			if (issue.data.rclash != null)
			{
				int? clashIndex = clashId.HasValue ? clashId.Value.index : (int?)null;
				AddField<IssueInfoData.ClashNum, ClashNumberInfo>(new ClashNumberInfo(issue, clashIndex, OpenClash), InfoElementsAdapters.Issue.ClashNum);
			}
			if (!clashId.HasValue)
			{
				AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DefaultSheetEdit, IssueDefaultSheetSingleInfo>(new IssueDefaultSheetSingleInfo(issue), InfoElementsAdapters.Issue.DefaultSheet);
			}
			AddField<IssueInfoData.ReadonlyList<IssueInfoData.GridData>, IssueGridListSingleInfo>(new IssueGridListSingleInfo(issue, clashId, gridsClickHandler), InfoElementsAdapters.Issue.GridList);
			AddField<IssueInfoData.ReadonlyList<string>, IssueLevelListSingleInfo>(new IssueLevelListSingleInfo(issue, clashId, issueLocationClickHandler), InfoElementsAdapters.Issue.LevelList);
			AddField<IssueInfoData.ReadonlyList<string>, IssueRoomListSingleInfo>(new IssueRoomListSingleInfo(issue, clashId, issueLocationClickHandler), InfoElementsAdapters.Issue.RoomList);
			AddField<IssueInfoData.ReadonlyList<string>, IssueSpaceListSingleInfo>(new IssueSpaceListSingleInfo(issue, clashId, issueLocationClickHandler), InfoElementsAdapters.Issue.SpaceList);
			AddField<IssueInfoData.ReadonlyList<string>, IssueAreaListSingleInfo>(new IssueAreaListSingleInfo(issue, clashId, issueLocationClickHandler), InfoElementsAdapters.Issue.AreaList);
			AddField<IssueInfoData.ReadonlyList<string>, IssueZoneListSingleInfo>(new IssueZoneListSingleInfo(issue, clashId, issueLocationClickHandler), InfoElementsAdapters.Issue.ZoneList);
		}

		public void AttachTo(InfoElements6 ge)
		{
			foreach (Field field in fields)
			{
				field.Adapter.Refresh(ge);
			}
		}

		private TField AddFieldWithEditor<TData, TEditData, TField>(TField fieldInfo, InfoElementsAdapters.AdapterWithEditor<TData, TEditData> adapter) where TField : class, ICommonInfoField<TData>, IEditInfoField<TEditData>, ISingleInfoField
		{
			adapter.SetEditField(fieldInfo);
			return AddField<TData, TField>(fieldInfo, adapter);
		}

		private TField AddField<TData, TField>(TField fieldInfo, InfoElementsAdapters.Adapter<TData> adapter) where TField : class, ICommonInfoField<TData>, ISingleInfoField
		{
			adapter.SetInfoField(fieldInfo);
			fields.Add(new Field
			{
				Info = fieldInfo,
				Adapter = adapter,
				ChangeHandler = fieldInfo as IRespondToIssueFieldChange,
				TagsTeamHandler = fieldInfo as IRespondToIssueTagsTeamChanges,
				ProcoreHandler = fieldInfo as IRespondToIssueProcoreChangeRequest
			});
			return fieldInfo;
		}

		public void RefreshFieldsAccessibility()
		{
			foreach (Field field in fields)
			{
				((ICommonInfoField)field.Info).RefreshData();
			}
		}

		private static void OpenClash(vim.Marker.RClash clash, long number)
		{
			Scene3DHelper.LoadSceneAndOpenClashDetectionWithTest(clash.TestGUID, number);
		}

		void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
		{
			using List<Field>.Enumerator enumerator = fields.GetEnumerator();
			while (enumerator.MoveNext())
			{
				Field current = enumerator.Current;
				current.ChangeHandler?.HandleFieldChanged(changes);
			}
		}

		void IRespondToIssueTagsTeamChanges.HandleMarkerCommentsAdded(MarkerComponent marker)
		{
			foreach (Field field in fields)
			{
				field.TagsTeamHandler?.HandleMarkerCommentsAdded(marker);
			}
		}

		void IRespondToIssueTagsTeamChanges.HandleCommentsReaded(MarkerComponent marker)
		{
			foreach (Field field in fields)
			{
				field.TagsTeamHandler?.HandleCommentsReaded(marker);
			}
		}

		void IRespondToIssueTagsTeamChanges.HandleMarkerReaded(MarkerComponent marker)
		{
			foreach (Field field in fields)
			{
				field.TagsTeamHandler?.HandleMarkerReaded(marker);
			}
		}

		void IRespondToIssueProcoreChangeRequest.HandleProcoreAttachStateRequestedToChange(MarkerComponent marker)
		{
			foreach (Field field in fields)
			{
				field.ProcoreHandler?.HandleProcoreAttachStateRequestedToChange(marker);
			}
		}

		void IRespondToIssueProcoreChangeRequest.HandleProcoreAttachStateFailedToChange(MarkerComponent marker, ResultInfo result)
		{
			foreach (Field field in fields)
			{
				field.ProcoreHandler?.HandleProcoreAttachStateFailedToChange(marker, result);
			}
		}

		private void Type_OnValueEdited(string newTypeId)
		{
			BaseInfoField<IssueInfoData.Status> commonInfoField = statusField;
			commonInfoField.RefreshData();
		}

		private void Assignee_OnValueEdited()
		{
			BaseInfoField<IssueInfoData.CustomType> commonInfoField = typeField;
			commonInfoField?.RefreshData();
			BaseInfoField<IssueInfoData.Status> commonInfoField2 = statusField;
			commonInfoField2.RefreshData();
		}

		public void ClearTemporaryData()
		{
		}

		private struct Field
		{
			[NotNull]
			public ISingleInfoField Info;

			[NotNull]
			public InfoElementsAdapters.IAdapter Adapter;

			[CanBeNull]
			public IRespondToIssueFieldChange ChangeHandler;

			[CanBeNull]
			public IRespondToIssueTagsTeamChanges TagsTeamHandler;

			[CanBeNull]
			public IRespondToIssueProcoreChangeRequest ProcoreHandler;
		}
	}
	public sealed class StampTemplateIssueInfoContainer : SingleIssueInfoMode.IEditItem
	{
		public string Id { get; }

		public ClashPair? clashId => null;

		private readonly List<Field> fields = new List<Field>();

		public StampTemplateIssueInfoContainer([NotNull] vim.MarkerPreset mainData, [CanBeNull] vim.MarkerPreset parentData = null, Action duplicateHandler = null)
		{
			Id = "preset";
			Id = Id + mainData.GUID.ToString();
			if (parentData != null)
			{
				Id = Id + parentData.GUID.ToString();
			}
			if (mainData.node_role == vim.MarkerPreset.NodeRole.Node)
			{
				AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.StampTemplateAbrEdit, StampTemplateAbrSingleEditableInfo>(new StampTemplateAbrSingleEditableInfo(mainData, parentData, stampsProvider), InfoElementsAdapters.StampTemplate.Abr);
			}
			if (duplicateHandler != null)
			{
				AddField<IssueInfoData.SingleButton, DuplicateTemplateInfo>(new DuplicateTemplateInfo(duplicateHandler), InfoElementsAdapters.StampTemplate.Duplicate);
			}
			AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.TitleEdit, StampTemplateTitleSingleEditableInfo>(new StampTemplateTitleSingleEditableInfo(mainData, mainData.node_role == vim.MarkerPreset.NodeRole.Folder), InfoElementsAdapters.Issue.Title);
			if (((IHasValue<bool>)CustomStatusHelper.IssueTypeEnabled).Value)
			{
				AddFieldWithEditor<IssueInfoData.CustomType, IssueInfoData.TypeEdit, StampTemplateCustomTypeSingleInfo>(new StampTemplateCustomTypeSingleInfo(mainData, parentData), InfoElementsAdapters.Issue.IssueType);
			}
			AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit, StampTemplateIsPublicSingleInfo>(new StampTemplateIsPublicSingleInfo(mainData, parentData), InfoElementsAdapters.MultiIssue.IsPublic);
			AddFieldWithEditor<IssueInfoData.Priority, IssueInfoData.PriorityEdit, StampTemplatePrioritySingleEditableInfo>(new StampTemplatePrioritySingleEditableInfo(mainData, parentData), InfoElementsAdapters.Issue.Priority);
			AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.DateOffsetEdit, StampTemplateDeadlineSingleEditableInfo>(new StampTemplateDeadlineSingleEditableInfo(mainData, parentData), InfoElementsAdapters.StampTemplate.Deadline);
			AddFieldWithEditor<IssueInfoData.ColorInfo, IssueInfoData.ColorEdit, StampTemplateColorSingleEditableInfo>(new StampTemplateColorSingleEditableInfo(mainData, parentData), InfoElementsAdapters.Issue.StampColor);
			AddFieldWithEditor<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, StampTemplateAssigneeSingleEditableInfo>(new StampTemplateAssigneeSingleEditableInfo(mainData, parentData), InfoElementsAdapters.Issue.Assignee);
			AddFieldWithEditor<IssueInfoData.ListInfo, IssueInfoData.TagsEdit, StampTemplateTagsSingleEditableInfo>(new StampTemplateTagsSingleEditableInfo(mainData, parentData), InfoElementsAdapters.Issue.Tags);
			AddFieldWithEditor<IssueInfoData.ListInfo, IssueInfoData.WatchersEdit, StampTemplateWatchersSingleEditableInfo>(new StampTemplateWatchersSingleEditableInfo(mainData, parentData), InfoElementsAdapters.Issue.Watchers);
		}

		private void AddFieldWithEditor<TData, TEditData, TField>(TField fieldInfo, InfoElementsAdapters.AdapterWithEditor<TData, TEditData> adapter) where TField : class, ICommonInfoField<TData>, IEditInfoField<TEditData>, ISingleInfoField
		{
			adapter.SetEditField(fieldInfo);
			AddField<TData, TField>(fieldInfo, adapter);
		}

		private void AddField<TData, TField>(TField fieldInfo, InfoElementsAdapters.Adapter<TData> adapter) where TField : class, ICommonInfoField<TData>, ISingleInfoField
		{
			adapter.SetInfoField(fieldInfo);
			fields.Add(new Field
			{
				Info = fieldInfo,
				Adapter = adapter
			});
		}

		public void AttachTo(InfoElements6 ge)
		{
			foreach (Field field in fields)
			{
				field.Adapter.Refresh(ge);
			}
		}

		public void RefreshFieldsAccessibility()
		{
			foreach (Field field in fields)
			{
				((ICommonInfoField)field.Info).RefreshData();
			}
		}

		private static Stamps stampsProvider => LSingleton<Stamps>.Instance;

		private struct Field
		{
			[NotNull]
			public ISingleInfoField Info;

			[NotNull]
			public InfoElementsAdapters.IAdapter Adapter;
		}
	}
}
