/*
 * Exports sheets as PDF files under the category "Sheet" and prepares the sheet folders during
 * construction; assigning SheetExt has no effect.
 */
using vim;
using ralveto;
using vimexp;

namespace Evvirel
{
    public class VSHEETS : PlansExporter
    {
        public VSHEETS(vimexp.Project prj)
            : base(prj)
        {
            PrepareSheetsFolders();
        }

        public override string SheetCategoryName => "Sheet";

        public override string SheetExt
        {
            get => ".pdf";
            protected set { }
        }
    }
}
