// Written from its callers: the revision story table a viewer fills and listens to (RevisionsStoryTableBase).
using System;

namespace RevisionStory
{
    public interface IRevisionStoryTable
    {
        event Action<NN<IRevision>> OnRevisionDoubleClicked;
        event Action<NN<IEvvirelSheetRevizion>> OnRevisionMakeCurrent;
        void Refresh(IRevisionsHolder revisionsHolder);
        void SelectRevision(string revisionId);
        void ToggleRevision(string revisionId);
        void ToggleAuxRevision(string revisionId);
    }
}
