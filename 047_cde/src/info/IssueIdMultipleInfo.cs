/*
 * Shows the ID for a selection of issues and edits nothing. Its view data is rebuilt when the
 * issue list changes and on each field, comment and read event it handles. For one issue it uses
 * the single-issue view data; otherwise it uses a placeholder with no ID. The IMultiInfoField
 * members are empty or return fixed values, so this field reports no changes and applies nothing.
 */
using System;
using System.Collections.Generic;
using aux;
using vim;
using Object = UnityEngine.Object;

namespace info
{
    public sealed class IssueIdMultipleInfo : BaseInfoField<IssueInfoData.IssueId>, IMultiInfoField, IRespondToIssueTagsTeamChanges, IRespondToIssueFieldChange
    {
        private readonly IssuesHolder issues;

        /// <summary>
        /// issues is assigned and the handler subscribed before Init, because Init builds the view
        /// data from issues.list.
        /// </summary>
        public IssueIdMultipleInfo(IssuesHolder issues)
        {
            this.issues = issues;
            issues.OnListUpdated += Issues_OnListUpdated;

            Init();
        }

        private void Issues_OnListUpdated()
        {
            RefreshData();
        }

        void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
        {
            RefreshData();
        }
        
        void IRespondToIssueTagsTeamChanges.HandleMarkerCommentsAdded(MarkerComponent issue)
        {
            RefreshData();
        }

        void IRespondToIssueTagsTeamChanges.HandleCommentsReaded(MarkerComponent issue)
        {
            RefreshData();
        }

        public int ApplyOrder { get { return 0; } }

        /// <summary>
        /// Only exactly one issue takes the single-issue path; zero or several issues get IsOneItem
        /// false and Id 0.
        /// </summary>
        protected override IssueInfoData.IssueId BuildViewData()
        {
            if (issues.list.Count == 1)
            {
                return IssueIdSingleInfo.GetViewData(issues.list[0].data);
            }

            return new IssueInfoData.IssueId()
            {
                IsOneItem = false,
                Id = 0,
                IsNew = false,
                IsOffline = false,
                IsOneItemLocal = false,
            };
        }

        public override bool HasData => issues.list.Count > 0;

        public bool HasChanges => false;

        public void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
        }

        public override string GetFieldName()
        {
            return "ID";
        }

        public void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
        }

        /// <summary>
        /// This, CanApplyChangesTo and HasChanges report false, and ApplyTo and ClearChanges do
        /// nothing.
        /// </summary>
        public bool HasEditAccess(MarkerComponent issue)
        {
            return false;
        }

        public bool IssueHasField(MarkerComponent issue)
        {
            return true;
        }

        public void ApplyTo(MarkerComponent issue)
        {
           
        }

        public void ClearChanges()
        {
        }

        public bool CanApplyChangesTo(MarkerComponent issue)
        {
            return false;
        }

        void IRespondToIssueTagsTeamChanges.HandleMarkerReaded(MarkerComponent comp)
        {
            RefreshData();
        }
    }
}
