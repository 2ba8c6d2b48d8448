/*
 * Revision story table whose rows are RowView instances.
 */
using RevisionStory;

namespace documents.v2.infoPanel;

public class RevisionsStoryTable : RevisionsStoryTableBase<RowView>
{
}
