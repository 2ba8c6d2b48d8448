/*
 * Sheet exporter for the project: it reports its category as "Sheet" and its file extension as
 * ".pdf" to the base plans exporter.
 */
using System.Windows.Forms;
using amazon;
using amazon.lib;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using vim;
using vimexp;
using ralveto;


namespace Evvirel
{
    public class VSHEETS : ralveto.PlansExporter
    {
        /// <summary>
        ///  Конструктор.
        /// </summary>
        public VSHEETS(vimexp.Project vibProject) : base(vibProject)
        {
        }

        public override string SheetCategoryName { get { return "Sheet"; } }
        /// <summary>
        /// The setter does nothing, so the extension always reads ".pdf".
        /// </summary>
        public override string SheetExt { get { return ".pdf"; } protected set { } }


    }
}
