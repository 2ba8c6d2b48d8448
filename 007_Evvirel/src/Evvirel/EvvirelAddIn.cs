using System;
using Bentley.MstnPlatformNET;

namespace Evvirel
{
    /// <summary>
    /// The MicroStation add-in ("mdl load Evvirel.Bentley"): MicroStation constructs it and calls Run,
    /// which starts BentleyToEvvirel (it joins the service as the CAD master) and tells it when
    /// another model becomes active.
    /// </summary>
    [AddIn(MdlTaskID = "Evvirel.Bentley")]
    internal sealed class EvvirelAddIn : AddIn
    {
        private EvvirelAddIn(IntPtr mdlDesc) : base(mdlDesc)
        {
        }

        protected override int Run(string[] commandLine)
        {
            var exporter = new BentleyToEvvirel();
            Session.Instance.OnModelRefActivated += exporter.OnModelRefActivated_del;
            return 0;
        }
    }
}
