/*
 * Feeds the ignored-by filter with the users who approved the shown clashes and keeps the
 * presenter's item list in step with the core. Emails come from the clash list passed in. When the
 * missing-assignee tracker reports a change, the core rebuilds its users from what it already
 * holds. Scope clicks update the core, redraw the scope from the core's value, and dispatch a
 * selection change.
 */
using System.Collections.Generic;
using services;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class IgnoredByFilterController : BaseClashResultListFilterController<UserCoreFilterData, IgnoredByCoreFilter, IgnoredByFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.ApprovedBy;
        

        public IgnoredByFilterController(IgnoredByCoreFilter coreFilter, IgnoredByFilterPresenter presenter) : base(coreFilter, presenter)
        {
            aux.LSingleton<MissingAssigneeTracker>.Instance.OnCollectionChanged += AssigneeTracker_OnChanged;
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
        }
        
        public void RefreshDataFromClashes(IEnumerable<IClashData> clashes)
        {
            // The set uses the account email comparer, so emails it treats as equal are listed
            // once. For example, a group whose children carry emails A and B, plus a single clash
            // carrying A, gives {A, B}.
            var clashesIgnoredByEmails = new HashSet<string>(AccountController.EmailEqualityComparer);
            foreach (var clashData in clashes)
            {
                // For a group, only its children's approver emails are read. Clashes of any other
                // IClashData type are skipped, as are null clash data and null or empty emails.
                if (clashData is IClashGroupData clashGroupData)
                {
                    foreach (var clashBase in clashGroupData.Children)
                    {
                        var email = clashBase.ClashData?.ApprovedByEmail;
                        if (!string.IsNullOrEmpty(email))
                        {
                            clashesIgnoredByEmails.Add(email);
                        }
                    }
                }
                else if (clashData is ClashDetectionDataWrapper clashDetectionDataWrapper)
                {
                    var email = clashDetectionDataWrapper.ClashData?.ApprovedByEmail;
                    if (!string.IsNullOrEmpty(email))
                    {
                        clashesIgnoredByEmails.Add(email);
                    }
                }
            }
            
            coreFilter.RefreshAllUsers(clashesIgnoredByEmails);
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
        
        public void ResetData()
        {
            // An empty set is passed rather than null, so the core is refreshed with no users.
            coreFilter.RefreshAllUsers(new HashSet<string>());
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
        
        private void AssigneeTracker_OnChanged()
        {
            coreFilter.RefreshAllUsers();
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
        
        public override void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            
            presenter.RefreshScope(coreFilter.Scope);
        }
        
        public override void Reset()
        {
            base.Reset();
            
            presenter.RefreshScope(coreFilter.Scope);
        }

        private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
        {
            coreFilter.SetScope(scope);
            presenter.RefreshScope(coreFilter.Scope);
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
    }
}
