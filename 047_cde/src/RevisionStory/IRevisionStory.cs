// Written from their callers: a revision story's rows (IRevision) and the loader that gathers them (IRevisionsHolder).
using System;
using System.Collections.Generic;
using static ralveto.Project;

namespace RevisionStory
{
    public interface IRevision
    {
        bool IsEvvirelSheetRevizion { get; }
        IEvvirelSheetRevizion GetEvvirelSheetRevizion();
        SheetRowData GetData();
        NN<IRevisionItem> GetRevisionItem();
        void SetSheetAndProjRevision(SheetAndRev sheetRev);
    }

    public interface IRevisionsHolder
    {
        event Action<bool> OnChanged;
        IEnumerable<IRevision> GetRevisions();
        void LoadOnce();
        void Deactivate();
    }
}

namespace RevisionStory
{
    // Written from its callers: what a revision-story row shows.
    public class SheetRowData
    {
        public string guid;
        public string author;
        public ICde cdeLink;
        public System.DateTime dateTimeUtc;
        public string versionLabel;
        public string versionNumber;
        public bool isEvvirelRevizion;
        public bool IsRevit;
    }

    // Written from its callers: a revision of the project's own sheet (EvvirelRevisionObj).
    public interface IEvvirelSheetRevizion
    {
        NN<ralveto.db.ProjectRev> GetProjectRev();
        Sheet GetSheetDocument();
    }
}
