/*
 * Plans exporter whose viewpoint and sheet lists start empty, with the category Sheet and the
 * fixed extension .pdf; the extension setter ignores any value.
 */
using vim;
using vimexp;
using SViewPoints = vim.SViewPoints;

namespace Import12d;

public class VSHEETS : ralveto.PlansExporter
{
	public VSHEETS(Project vibProject) : base(vibProject)
	{
		viewpoints = new SViewPoints();
		viewpoints.viewpoints = new System.Collections.Generic.List<SViewPoint>();
		sheets = new SSheetsImport() { Items = new System.Collections.Generic.List<SSheetImport>() };
	}
	public override string SheetCategoryName => "Sheet";
	public override string SheetExt
	{
		get => ".pdf";
		protected set { }
	}
}
