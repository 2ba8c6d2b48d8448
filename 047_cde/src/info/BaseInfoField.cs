/*
 * MultiEditIssuesOpenData holds the pending values of a multi-issue edit. BaseInfoField caches
 * view data that the subclass builds. Init builds the first view data without notifying and must
 * run once, before AttachView. RefreshData rebuilds the data and raises OnDataChanged, while
 * GetData only returns the cached copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace info {
    /// <summary>
    /// Each multi-issue field copies its pending changedValue into one member here in
    /// SaveDataToContainer and reads the same member back in RefreshDataFromContainer. A null
    /// member therefore restores that field with no pending value.
    /// </summary>
    public class MultiEditIssuesOpenData
    {
        public HashSet<MarkerComponent> SelectedIssues;
        public float ScrollPosition = 1.0f;

        public issue.ChatData ChatData;
        public UserSelectableData AssigneeInfo;
        public RefNullable<bool> IAmWatching;
        public RefNullable<DateTime> DeadlineInfo;

        public StampInstanceMultipleEditableInfo.StampData StampInfo;
        public RefNullable<vim.ColorTypeEnum> StampColor;
        public string StampAbbr;

        public string Title;
        public string IssueTypeName;
        public string IssueStatusName;
        public UserSelectableData IssueReporter;
        public RefNullable<vim.Marker.PriorityEnum> IssuePriority;
        public RefNullable<bool> IsIssuePublic;
        public ralveto.Project.Sheet DefaultSheet;
        public List<string> AddedTags;
        public List<string> RemovedTags;
        public List<UserSelectableData> AddedWatchers;
        public List<UserSelectableData> RemovedWatchers;

        public RefNullable<bool> ProcoreAttachmentValue;
    }
    public abstract class BaseInfoField<TViewData> : ICommonInfoField<TViewData>
    {
        private TViewData viewData;
        private bool calledInit;

        public abstract bool HasData { get; }

        public event Action OnDataChanged;

        public abstract string GetFieldName();

        protected abstract TViewData BuildViewData();

        /// <summary>
        /// A second call only logs an error and returns, so the cached data stays as it is. The
        /// first call builds the data without raising OnDataChanged.
        /// </summary>
        protected virtual void Init()
        {
            if (calledInit)
            {
                Debug.LogError("Second call init: " + GetType());
                return;
            }
            calledInit = true;
            RefreshViewData(false);
        }

        public void RefreshData()
        {
            RefreshViewData(true);
        }

        /// <summary>
        /// The data is rebuilt on every call; only the OnDataChanged notification depends on the
        /// flag.
        /// </summary>
        private void RefreshViewData(bool withNotification)
        {
            viewData = BuildViewData();

            if (withNotification)
                OnDataChanged?.Invoke();
        }

        public TViewData GetData()
        {
            return viewData;
        }

        /// <summary>
        /// A missing Init is logged but does not stop the call. The view is still attached, and
        /// GetData returns default(TViewData) until data is built.
        /// </summary>
        public void AttachView(IFieldViewController<TViewData> view)
        {
            if (!calledInit)
            {
                Debug.LogError("Forgot to call init: " + GetType());
            }
            if (view == null)
            {
                Debug.LogError("View must not be null! Field:" + GetType().Name + " DataType:" + typeof(TViewData).FullName);
                return;
            }
            view.SetField(this);
        }
    }
}
