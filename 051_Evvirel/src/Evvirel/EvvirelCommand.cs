namespace Evvirel
{
    using Rhino;
    using Rhino.Commands;
    using Rhino.UI;
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Show Panel command in the Rhino
    /// </summary>
    [System.Runtime.InteropServices.Guid("6c2f3cc1-50da-4678-b5b4-051d87a95f60")]
    public class EvvirelCommand : Command
    {
        /// <summary>
        /// The command name as it appears on the Rhino command line.
        /// </summary>
        public override string EnglishName => "EvvirelExport5";

        /// <summary>
        /// Opens the export panel
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Opens the panel next to the Layers panel, docked as its sibling.
            Panels.OpenPanelAsSibling(typeof(BeldelinPanelHost).GUID, PanelIds.Layers);

            return Result.Success;
        }
    }
}
