/*
 * A sheet exporter that reports the category "Sheet" and the extension ".pdf", plus a plain
 * preview record for one sheet whose thumbnail starts empty and unchecked.
 */
namespace Evvirel
{
    using ralveto;
    using vimexp;
    using Project = vimexp.Project;
    using SharedGui.Cads.Sheets.Components;

    public class VSHEETS : PlansExporter
    {
        public SheetContainer m_sheetContainer;

        public VSHEETS(Project vibProject) : base(vibProject)
        {
        }

        public override string SheetCategoryName
        {
            get
            {
                return "Sheet";
            }
        }

        /// <summary>
        /// The setter ignores the assigned value, so the extension stays ".pdf".
        /// </summary>
        public override string SheetExt { get => ".pdf"; protected set { return; } }
    }

    public class PREV_SHEET
    {
        public PREV_SHEET()
        {
            ThumbnailStr = string.Empty;
            IsChecked = false;
        }

        public string ThumbnailStr { get; set; }

        public bool IsChecked { get; set; }

        public string Name { get; set; }
        public string Id { get; set; }
        public string Guid { get; set; }
    }
}
