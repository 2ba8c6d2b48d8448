/*
 * Shows and edits the watchers of a marker preset that may have a parent preset. BuildViewData
 * splits the preset's and the parent's watchers into own and inherited sets, sorts each copy and
 * turns them into names or emails for display. GetEditData offers all account users with the
 * preset's current watchers preselected. SaveChanges writes the chosen users' emails back to the
 * preset.
 */
using System.Collections.Generic;
using System.Linq;
using info;
using UnityEngine;
using vim;

namespace info
{
    public sealed class StampTemplateWatchersSingleEditableInfo : StampTemplateEditInfoField<IssueInfoData.ListInfo, IssueInfoData.WatchersEdit, List<UserSelectableData>>
    {
        public StampTemplateWatchersSingleEditableInfo(MarkerPreset mainData, MarkerPreset parentData = null) : base(mainData, parentData) {}

        protected override IssueInfoData.ListInfo BuildViewData()
        {
            // The sets are copied into lists so they can be sorted before the names are looked up,
            // which gives the display a deterministic order.
            MarkersHelperShared.GetSets(mainData.Watchers, StampsHelperShared.WatchersOrNull(parentData), out var mainWatchers, out var templateWatchers);

            var mList = mainWatchers.ToList();
            var tList = templateWatchers.ToList();
            mList.Sort();
            tList.Sort();

            return new IssueInfoData.ListInfo
            {
                mainList = MarkersHelperShared.GetWatchersNamesOrEmails(mList),
                inheritedList = MarkersHelperShared.GetWatchersNamesOrEmails(tList),
                baseData = GetBaseViewData()
            };
        }

        protected override IssueInfoData.WatchersEdit GetEditData()
        {
            MarkersHelperShared.GetSets(mainData.Watchers, StampsHelperShared.WatchersOrNull(parentData), out var mWatchers, out var tWatchers);

            var users = UserSelectableData.GetListFromAccountService();
            // Emails that match no account user are appended to users as new entries, so every
            // current watcher appears in the offered list and is preselected.
            var selWach = UserSelectableData.TryFindOrAddInCollection(mainData.Watchers, users);

            return new IssueInfoData.WatchersEdit
            {
                users = users,
                watchers = selWach,
                OnReturn = HandleEditComplete,
                OnCancel = HandleEditCancel,
                canSelectNone = mWatchers.Count > 0
            };
        }

        public override string GetFieldName() => "StampTemplateWatchersSingleEditableInfo";

        protected override void SaveChanges(List<UserSelectableData> editedData)
        {
            // A null edit result is saved as an empty watcher list rather than skipped.
            var watchers = editedData?.ConvertAll(d => d.Email) ?? new List<string>();
            StampsHelperShared.ChangeWatchers(mainData, watchers, true);
        }
    }
}
