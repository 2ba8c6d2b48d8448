/*
 * Represents one sheet as a leaf row in the document tree table. Display values such as date
 * captions, authors, CDE date and overlay viewport count come from DataContainer instances: each
 * runs its lambda on the first read and again only after SetDirty. RefreshData copies name,
 * descriptions and revision from the sheet and marks most containers dirty, so the next property
 * read recomputes them. RecalculateFilesPath does the reverse: it rewrites the sheet's stored path
 * from the node's position under its parent folders and saves the sheet if it changed.
 */
using System;
using System.Collections.Generic;
using aux;
using services;
using ui6.tableView;
using UnityEngine;
using ralveto;
using static ralveto.Project;

namespace documents.v2
{
    public class DocumentFileNode : DocumentNode
    {
        private Sheet doc;

        private Dictionary<string, string> descriptions;

        public override bool IsFolder => false;

        public override Sheet Sheet => doc;

        /// <summary>
        /// Each of these reads goes through its container, so the value is cached until
        /// RefreshData, RefreshDateData or CdeDataChanged marks it dirty.
        /// </summary>
        public override DateViewData DateFieldModel => dateContainer.GetData();
        public override string LastUpdateAuthor => lastUpdateAuthorContainer.GetData();
        public override string FirstAuthor => firstAuthorContainer.GetData();
        public override string SyncDateFieldCaption => syncDateFieldCaptionContainer.GetData();
        public override SheetCDEDate.Date? CDEDate => cdeDateContainer.GetData();
        public override int ViewportsCount => viewportsCount.GetData();


        private DataContainer<DateViewData> dateContainer;
        private DataContainer<string> syncDateFieldCaptionContainer;
        private DataContainer<string> lastUpdateAuthorContainer;
        private DataContainer<string> firstAuthorContainer;
        private DataContainer<SheetCDEDate.Date?> cdeDateContainer;
        private DataContainer<int> viewportsCount;

        /// <summary>
        /// All containers start dirty, so nothing is computed here; each lambda runs on the first
        /// read of its property and reads the sheet at that moment.
        /// </summary>
        public DocumentFileNode(Sheet doc, DocumentNodeView prefab) : base (prefab)
        {
            this.doc = doc;
            
            dateContainer = new DataContainer<DateViewData>(GetDateData);
            syncDateFieldCaptionContainer = new DataContainer<string>(() => SheetsHelper.GetLastBodySyncDateString_LocalOrEmpty(Sheet));
            lastUpdateAuthorContainer = new DataContainer<string>(() => Singleton<AccountController>.Instance.GetUserName(doc.Revision().author));
            firstAuthorContainer = new DataContainer<string>(GetFirstAuthor);
            cdeDateContainer = new DataContainer<SheetCDEDate.Date?>(() => LSingleton<SheetCDEDate.Loader>.Instance.GetCdeDate_UTC(doc));
            viewportsCount = new DataContainer<int>(GetOverlayViewportsCount);
        }

        public override void RefreshData()
        {
            // The node name is the last segment of the sheet's path, e.g. path [A, B, plan] gives
            // "plan".
            Name = doc.path[^1];
            Description = doc.GetDescription();
            Descriptions = doc.GetDescriptions();
            // The revision shown is the description entry stored under the key "Revision Number".
            Revision = doc.GetDescription("Revision Number");
            // firstAuthorContainer is not marked dirty here, so FirstAuthor keeps the value from
            // its first read.
            lastUpdateAuthorContainer.SetDirty();

            RefreshDateData();
            syncDateFieldCaptionContainer.SetDirty();
        }

        public override DocumentFileNode FindByUUID(Document doc)
        {
            // Matching is by UUID only; a null document or a different UUID gives null, which lets
            // the folder search move on to the next child.
            return doc == null || this.doc.UUID != doc.UUID ? null : this;
        }

        public override void UpdateNotifications(IReadOnlyDictionary<string, Sheet2IssuesCountCache.SheetData> sheet2IssueCount)
        {
            // The return value of TryGetValue is ignored; the fields below are read from whatever
            // sheetData holds afterwards.
            sheet2IssueCount.TryGetValue(Sheet.UUID, out Sheet2IssuesCountCache.SheetData sheetData);

            IssuesCount = sheetData.issueCount;
            HasNew = sheetData.newNotifications;
            CurrentUserIssuesCount = sheetData.curUserIssueCount;
            DoesCurrentUserHasNewIssues = sheetData.curUserIssueNewNotification;
        }

        public override void RecalculateFilesPath()
        {
            // Names are collected leaf first, up to and including the root folder.
            var path = new List<string>() { Name };
            var node = Parent;
            while (node != null)
            {
                path.Add(node.Name);
                node = node.Parent;
            }

            Sheet.path.Clear();

            // Starting at Count - 2 drops the root's name and reverses the rest, e.g. collected
            // [plan, B, A, Root] is written as [A, B, plan], matching GetPath.
            for (int i = path.Count - 2; i >= 0; i--)
            {
                Sheet.path.Add(path[i]);
            }

            // The sheet is saved only when it reports a change, so an unchanged path causes no
            // save.
            if (Sheet.IsChanged())
                Sheet.SaveChanges();
        }

        protected override void RefreshDateData()
        {
            base.RefreshDateData();
            dateContainer.SetDirty();
            cdeDateContainer.SetDirty();
            viewportsCount.SetDirty();
        }

        private DateViewData GetDateData()
        {
            // With no sheet the default DateViewData is returned.
            if(Sheet == null) { return default; }

            var (type, _, regularCaption, warningCaption) = SheetsHelper.GetCompleteDateInfoViewData(SheetsHelper.GetCompleteDateInfo_UTC(Sheet));
            return new DateViewData() { DateInfoType = type, RegularCaption = regularCaption, ErrorCaption = warningCaption };
        }

        private string GetFirstAuthor()
        {
            var authors = doc.Revisions();

            if (authors.IsNullOrEmpty())
            {
                return string.Empty;
            }

            // The list is sorted with SheetsHelper.RevisionsCompare, and the author of the last
            // element after sorting is the one returned.
            authors.Sort(SheetsHelper.RevisionsCompare);

            return Singleton<AccountController>.Instance.GetUserName(authors[authors.Count - 1].author);
        }

        private int GetOverlayViewportsCount()
        {
            // A sheet without a body reports zero overlay viewports.
            return SheetsHelper.IsExistBody(doc) ? SheetsHelper.GetOverlayViewportsCount(doc) : 0;
        }
    }
}
