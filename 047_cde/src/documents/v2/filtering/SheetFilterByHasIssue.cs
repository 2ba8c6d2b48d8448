/*
 * Yes/no filter that passes sheets according to whether the issue-count cache holds more than zero
 * issues for the sheet's UUID.
 */
using static ralveto.Project;
using ralveto;


namespace documents.v2.filtering
{
    public class SheetFilterByHasIssue : YesNoFilterBase
    {
        public SheetFilterByHasIssue()
        {
            IsStaticFilter = true;
        }

        public override bool PassFilter(Sheet sheet)
        {
            // A null sheet never passes, whichever answer is selected.
            if (sheet == null)
                return false;

            Sheet2IssuesCountCache.sheet2IssueCount.TryGetValue(sheet.UUID, out var sheetData);
            bool hasIssues = sheetData.issueCount > 0;
            return Model.Pass(hasIssues);
        }
    }
}
