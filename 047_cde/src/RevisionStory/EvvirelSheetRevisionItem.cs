/*
 * Wraps one sheet and one of its project revisions as a revision item that returns no CDE file, so
 * it is handled as a sheet revision; GetSheetRevision pairs the stored sheet with that revision.
 */
using ralveto.db;
using static ralveto.Project;
using ralveto;

namespace RevisionStory
{
    public class EvvirelSheetRevisionItem : IRevisionItem
    {
        private NN<ProjectRev> rev;
        private Sheet sheet;

        public EvvirelSheetRevisionItem(Sheet sheet, NN<ProjectRev> rev)
        {
            this.rev = rev;
            this.sheet = sheet;
        }

        ProjectRev IRevisionItem.TryGetCorrespondingEvvirelRevision()
        {
            return rev.nn;
        }
        
        ICdeFile IRevisionItem.TryCreateCdeFile()
        {
            return null; // null, because this file will be treated as evvirel, not cde
        }

        public SheetAndRev GetSheetRevision()
        {
            return new SheetAndRev(sheet, rev.nn);
        }
    }
}
