/*
 * Sheet exporter that starts with empty viewpoint and sheet lists, names its category "Sheet" and
 * uses a .png extension; Parser.CreateViewPoint fills it and assigns it to the project.
 */
using System.Collections.Generic;

using vim;
using vimexp;
using ralveto;
using SViewPoints = vim.SViewPoints;

namespace ImportGLTF
{
    public class VSHEETS : PlansExporter
    {
        public override string SheetCategoryName
        {
            get
            {
                return "Sheet";
            }
        }
        public override string SheetExt
        {
            get
            {
                return ".png";
            }
            // The setter ignores assignments, so the extension always stays .png.
            protected set { }
        }

        public VSHEETS(vimexp.Project prj)
            : base(prj)
        {

            viewpoints = new SViewPoints();
            viewpoints.viewpoints = new System.Collections.Generic.List<SViewPoint>();
            sheets = new SSheetsImport();
            sheets.Items = new List<SSheetImport>();
            IsSheetBindingOnly = false;

        }

        public string m_tempPath;
        public string thumbDir;

    }

}
