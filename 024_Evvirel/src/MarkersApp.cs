using Autodesk.Navisworks.Api.Automation;
using Autodesk.Navisworks.Api.Plugins;


namespace Evvirel
{
    /// <summary>
    /// Registers a plug-in that inherits all its behaviour from NavisToEvvirel and is allowed to
    /// run on a read-only document.
    /// </summary>
    [Plugin("MarkersDoc", "DS",
        DisplayName = "Markers app",
        ToolTip     = "Markers app",
        Documentation = "UI=REV_NAV_CLASH",
        ProductVersion = "1.0.0",
        Options = AutomationPluginOptions.RunReadOnly)]
    public class MarkersApp : NavisToEvvirel
    {
    }
}
