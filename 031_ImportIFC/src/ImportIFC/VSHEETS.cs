/*
 * Plans exporter that starts with empty viewpoint and sheet lists and names its sheets "Sheet"
 * with a .pdf extension.
 */
using System.Numerics;

using ralveto;

using vimexp;

namespace ImportIFC;
public class VSHEETS : PlansExporter
{
    public VSHEETS(vimexp.Project vibProject) : base(vibProject)
    {
        viewpoints = new vim.SViewPoints();
        viewpoints.viewpoints = new List<vim.SViewPoint>();
        sheets = new vim.SSheetsImport() { Items = new List<vim.SSheetImport>() };
    }

    public override string SheetCategoryName => "Sheet";

    /// <summary>
    /// The setter ignores assignments, so the extension stays .pdf.
    /// </summary>
    public override string SheetExt { get => ".pdf"; protected set { } }
}
