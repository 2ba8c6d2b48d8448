// Issue 12: the AutoCAD plug-in (011 + 036 + 041) over the AutoCAD stand-in, with examples/AutoCADHost's drawing.
// The plug-in is loaded as AutoCAD loads it (IExtensionApplication.Initialize through the example's PluginHost);
// the commands are run by name, the export is entered where the hub enters it (OnExport).
extern alias acad;
using System;
using System.IO;
using AutoCADHost;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Xunit;
using AutocadToBeldelin = acad::Evvirel.AutocadToBeldelin;

namespace Program.Tests.Acad
{
    [Collection("AutoCAD")]
    public class AutoCADPluginTests
    {
        static PluginHost host;
        static readonly string dwg = Path.Combine(Path.GetTempPath(), "acad_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dwg");

        public AutoCADPluginTests()
        {
            if (host != null) return;
            Application.DocumentManager.AddDocument(dwg, ExampleDrawing.Build());
            vim.HostApp.Restart(); // other hosts' tests may have set HostApp in this process
            host = new PluginHost(typeof(AutocadToBeldelin).Assembly);
            host.Initialize();
        }

        [Fact]
        public void Job4_TheCommandsRunFromTheExample()
        {
            foreach (var command in new[] { "ProjectLink5", "CreateIssue5", "SHOWISSUESTRACKER5", "UNDOISOLATE5" })
                host.Run(command);
            // EvvirelExport5 and NightSchedule5 are registered but wait on the hub (no hub runs in the tests).
            Assert.Contains("EvvirelExport5", host.Commands);
            Assert.Contains("NightSchedule5", host.Commands);
            Assert.NotNull(AutocadToBeldelin.Instance);
        }
    }
}
