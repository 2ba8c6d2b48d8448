// Written from its callers: one row of a revision story, backed by the project or by a CDE.
using ralveto.db;

public interface IRevisionItem
{
    ProjectRev TryGetCorrespondingEvvirelRevision();
    SheetAndRev GetSheetRevision();
    ICdeFile TryCreateCdeFile();
}
