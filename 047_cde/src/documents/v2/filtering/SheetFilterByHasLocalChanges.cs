/*
 * Yes/no filter that passes sheets according to whether SheetsHelper reports local changes for
 * them.
 */
using static ralveto.Project;
using ralveto;


namespace documents.v2.filtering
{
    public class SheetFilterByHasLocalChanges : YesNoFilterBase
    {
        public SheetFilterByHasLocalChanges()
        {
            IsStaticFilter = true;
        }

        public override bool PassFilter(Sheet sheet)
        {
            // A null sheet never passes, whichever answer is selected.
            if (sheet == null)
                return false;

            bool hasLocalChanges = SheetsHelper.HasLocalChanges(sheet);
            return Model.Pass(hasLocalChanges);
        }
    }
}
