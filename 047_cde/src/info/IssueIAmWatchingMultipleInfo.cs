/*
 * Edits whether the current user watches a set of issues. Access is decided by an
 * IssueIAmWatcherMultipleInfoAccessChecker instead of an operation value. InnerApply writes the
 * pending RefNullable<bool> to each issue, and OnValueEdited announces it after each save. The two
 * HandleUserWants methods drop the pending value when another field's edit of the current user
 * contradicts it.
 */
using System;
using System.Collections.Generic;
using services;
using vim;

namespace info
{
    public sealed class IssueIAmWatchingMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit, RefNullable<bool>>
    {
        public event Action<RefNullable<bool>> OnValueEdited;

        public IssueIAmWatchingMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter)
            : base(issues, exporter, Marker.Field.Watchers, new IssueIAmWatcherMultipleInfoAccessChecker(issues, RuntimePropertiesShared.Instance.IsChangeOperationsEnabled))
        {
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.MY_WATCH;
        }

        protected override IssueInfoData.CommonInfo BuildViewData()
        {
            GetCurrentValue(out RefNullable<bool> isWatcher, out bool isMultiple);

            // Shows Yes only for a common true value; false, missing and differing values all show
            // No. isMultiple is passed to the view separately.
            string text = (isWatcher != null && isWatcher.Value) ? aux.UserText.Yes : aux.UserText.No;

            return new IssueInfoData.CommonInfo(GetBaseViewData(), text, isMultiple, false);
        }

        /// <summary>
        /// The editor starts from the pending value, not from the issues' current state.
        /// </summary>
        protected override IssueInfoData.BoolEdit GetEditData()
        {
            return new IssueInfoData.BoolEdit()
            {
                refvalue = changedValue,
                OnReturn = HandleEditComplete,
                OnCancel = HandleEditCancel,
                canSelectNone = HasChanges
            };
        }

        public override string GetFieldName()
        {
            return aux.UserText.IAmWatchingThis;
        }

        protected override bool IsSameFields(IssuesHolder issues, out RefNullable<bool> sameData)
        {
            sameData = null;

            // Each issue is reduced to whether the current user is a watcher, so the only values
            // are true and false, and sameData wraps the shared bool.
            bool isSame = aux.ListUtil.IsSameFields(
                issues.list,
                s => MarkersHelperShared.UserIsWatcher(s.data),
                (val1, val2) => val1 == val2,
                out bool value);

            if (isSame)
                sameData = new RefNullable<bool>(value);

            return isSame;
        }

        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            return changedValue.Value == MarkersHelperShared.UserIsWatcher(issue.data);
        }

        /// <summary>
        /// OnValueEdited fires after the base handling has run and carries the changedValue as it
        /// is at that point.
        /// </summary>
        protected override void SaveChanges(RefNullable<bool> editedData)
        {
            base.SaveChanges(editedData);
            OnValueEdited?.Invoke(changedValue);
        }


        /// <summary>
        /// Receives users that another field is removing. If the current user is among them and
        /// this field holds a pending true, the pending value is cleared and the data refreshed.
        /// For example, pending true with the current user in the list becomes null; a pending
        /// false or null stays as it is.
        /// </summary>
        public void HandleUserWantsToRemoveThemInOtherInfo(List<UserSelectableData> userSelectables)
        {
            if (!CheckCurrentUserInSelection(userSelectables))
                return;

            if (changedValue != null && changedValue.Value)
            {
                changedValue = null;
                RefreshData();
            }
        }

        /// <summary>
        /// Works like the removal handler: a pending false is cleared when the current user is
        /// among the users being added.
        /// </summary>
        public void HandleUserWantsToAddThemInOtherInfo(List<UserSelectableData> userSelectables)
        {
            if (!CheckCurrentUserInSelection(userSelectables))
                return;

            if (changedValue != null && !changedValue.Value)
            {
                changedValue = null;
                RefreshData();
            }
        }

        /// <summary>
        /// A null list counts as not containing the user. Emails are compared with
        /// AccountController.EmailsAreEqual rather than ==.
        /// </summary>
        private static bool CheckCurrentUserInSelection(List<UserSelectableData> userSelectables)
        {
            string userMail = AccountController.UserEmail;

            return userSelectables != null
                   && userSelectables.Exists(x => AccountController.EmailsAreEqual(x.Email, userMail));
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
                MarkersHelperShared.SetIAmWatcher(issue.data, changedValue.Value, applyImmediately);
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.IAmWatching = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            changedValue = dataContainer.IAmWatching;
            RefreshData();
        }
    }
}
