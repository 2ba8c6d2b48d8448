/*
 * Plans exporter that writes sheets as ".png" files under the "Sheet" category. It starts with
 * empty viewpoint and sheet collections, which callers then fill.
 */
using System.Collections.Generic;
using amazon.lib;
using Project = vimexp.Project;

namespace MellaLor
{
  public class VSHEETS : ralveto.PlansExporter
  {
    public override string SheetExt
    {
      get { return ".png"; }
      // The setter is empty, so assignments leave the extension unchanged.
      protected set { }
    }

    public override string SheetCategoryName
    {
      get { return "Sheet"; }
    }

    /// <summary>
    /// The lists are created here so that Add calls can append to them right away.
    /// </summary>
    public VSHEETS(Project prj) : base(prj) 
    { 
      this.viewpoints = new vim.SViewPoints();
      this.viewpoints.viewpoints = new System.Collections.Generic.List<vim.SViewPoint>();
      this.sheets = new vim.SSheetsImport { Items = new System.Collections.Generic.List<vim.SSheetImport>() };
    }
  }
}
