/*
 * Sets up the sheet exporter used to collect viewpoints. It starts with empty viewpoint and sheet
 * lists, and places its working and thumbnail folders under the system temp path. Sheets use the
 * category "Sheet" and always have the ".png" extension.
 */
using System.Collections.Generic;
using ralveto;
using vimexp;
using Project = vimexp.Project;
using vim;
using System.Dynamic;
using System.IO;

namespace ImportFBX
{
    public class VSHEETS:PlansExporter
    {
        public string m_tempPath;
        public string thumbDir;
        public VSHEETS(Project prj):base(prj)
        {
            viewpoints = new vim.SViewPoints();
            viewpoints.viewpoints = new List<SViewPoint>();

            sheets = new SSheetsImport() { Items = new List<SSheetImport>() };
            // The folder name is appended directly to the temp path, which ends in a separator,
            // and it keeps its own trailing backslash.
            m_tempPath = Path.GetTempPath() + @"EvvirelPlans\";
            thumbDir = Path.Combine(m_tempPath, ".thumbnails");
            IsSheetBindingOnly = false;
        }

        public override string SheetCategoryName => "Sheet";

        /// <summary>
        /// The setter discards its value, so the extension stays ".png" whatever is assigned.
        /// </summary>
        public override string SheetExt { 
            get { return ".png"; } 
            protected set { } 
        }
    }

}
