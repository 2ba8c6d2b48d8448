// Rhino plug-in (051, EvvirelExport5 : PlugIn): Rhino loads the plug-in assembly (its PlugIn class and its
// EvvirelExport5 command) over the RhinoCommon stand-in, with a small document (a layer holding a mesh wall and a
// one-face brep slab, a perspective view); the hub's export (OnExport), the view list and a switchback come as the hub
// sends them. Each Rhino runs in its own process (an AppDomain here) and links to the Hub fixture's hub at start-up.
extern alias rhino;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Hub;
using Program.Tests.Importers;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using PlugInClass = rhino::Evvirel.EvvirelExport5;
using RhinoToBeldelin = rhino::Evvirel.RhinoToBeldelin;

namespace Program.Tests.Bridges
{
    [Collection("Hub")]
    public class RhinoPlugInTests : BridgeTests<RhinoPlugInTests.RhinoHost>
    {
        public RhinoPlugInTests(HubFixture hub) : base(hub) { }

        public sealed class RhinoHost : BridgeHost
        {
            RhinoDoc doc;
            Guid wallId, slabId;

            static Mesh Quad(double x0, double y0, double z0, double x1, double y1, double z1)
            {
                var m = new Mesh();
                m.Vertices.Add(x0, y0, z0);
                m.Vertices.Add(x1, y0, z0);
                m.Vertices.Add(x1, y1, z1);
                m.Vertices.Add(x0, y1, z1);
                m.Faces.AddFace(0, 1, 2, 3);
                return m;
            }

            // Rhino opens the model, then loads the plug-in (OnLoad: the panel, the start-up and its hub link).
            void Start()
            {
                doc = RhinoDoc.Open(Path.Combine(Path.GetTempPath(), "rh_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".3dm"), out _);
                var walls = doc.Layers.Add("Walls", System.Drawing.Color.FromArgb(200, 80, 60));
                wallId = doc.Objects.AddMesh(Quad(0, 0, 0, 4000, 0, 3000), new ObjectAttributes { LayerIndex = walls, Name = "Wall 1" });
                slabId = doc.Objects.AddBrep(Brep.CreateFromMesh(Quad(0, 0, 0, 4000, 5000, 0), true), new ObjectAttributes { LayerIndex = walls, Name = "Slab" });
                doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new System.Drawing.Rectangle(0, 0, 800, 600), false);
                Assert.Equal(Rhino.PlugIns.LoadPlugInResult.Success, Rhino.PlugIns.PlugIn.LoadPlugIn(typeof(PlugInClass).Assembly.Location, out _));
            }

            public void ModelIsExported()
            {
                Start();
                Assert.True(LinkedToHub(), "Rhino did not link to the hub");
                using var prj = new ImporterProject(doc.Path);
                vim.ExportArgs answer = null;
                RhinoToBeldelin.Instance.OnExport(null, vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), b => answer = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
                Assert.True(PumpUntil(() => answer != null), "no answer to the export");
                Assert.Equal(0, answer.res);
                ImporterProject.AssertSceneWritten(prj);
                Assert.Null(RhinoToBeldelin.Instance.exportProgress);
                // each Rhino view is the project's viewpoint
                Assert.True(ExportedProject.HasViewPoint(prj, doc.Views.ActiveView.ActiveViewport.Id.ToString()));
            }

            public void SecondExportIsRefused()
            {
                Start();
                RhinoToBeldelin.Instance.exportProgress = new Evvirel.ProgressBar(RhinoToBeldelin.Instance, b => { }, new ralveto.ProgressAsyncBase());
                vim.ExportArgs answer = null;
                RhinoToBeldelin.Instance.OnExport(null, new byte[0], b => answer = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
                Assert.Equal(-3, answer.res);
                Assert.Equal("Protocol conflict", answer.error_message);
            }

            public void ViewsAreListedAndTheCommandOpensThePanel()
            {
                Start();
                vim.ExportNightViewsAndWorksets views = null;
                RhinoToBeldelin.Instance.OnGetViews(null, null, b => views = vim.ExportNightViewsAndWorksets.Deserialize(b));
                Assert.Equal(new[] { "Perspective" }, views.views.Select(v => v.name));

                Assert.True(RhinoApp.RunScript("_EvvirelExport5", false));
                Assert.True(Rhino.UI.Panels.IsPanelVisible(rhino::Evvirel.BeldelinPanelHost.PanelId));
            }

            public void SwitchbackSelectsAndIsolatesTheWall()
            {
                Start();
                var wall = new vim.Switchback.Entity { AuthoringToolId = wallId.ToString() };
                var response = RhinoToBeldelin.Instance.From3d(new vim.Switchback.From3d_Request
                {
                    Guid = "issue-1",
                    Selected = new List<vim.Switchback.Entity> { wall },
                    Isolated = new List<vim.Switchback.Entity> { wall },
                    CommonArgs = new vim.Switchback.CommonArgs
                    {
                        Camera = new vim.Switchback.CameraSwitchback
                        {
                            Position = new vim.Vector3d { x = -2, y = 1.5, z = 10 },
                            Forward = new vim.Vector3 { x = 0, y = 0, z = -1 },
                            Up = new vim.Vector3 { x = 0, y = 1, z = 0 },
                        },
                        SectionCuts = new List<vim.SPlane5>(),
                    },
                });
                Assert.Equal(vim.Switchback.Result.Ok, response.Result);
                Assert.Equal(wallId, doc.Objects.GetSelectedObjects(false, false).Single().Id);
                Assert.True(doc.Objects.Find(slabId).IsHidden);
                // the camera back in Rhino's z-up axes: (-x, -z, y) of the platform's y-up position, to the model's scale
                var camera = doc.Views.ActiveView.ActiveViewport.CameraLocation;
                Assert.True(camera.X > 0);
                Assert.Equal(-5.0, camera.Y / camera.X, 6);
                Assert.Equal(0.75, camera.Z / camera.X, 6);
            }
        }

        [Fact]
        public void ModelIsExportedAnsweringTheHubsOnExport() => InHost(nameof(RhinoHost.ModelIsExported));

        [Fact]
        public void SecondExportWhileOneRunsIsRefused() => InHost(nameof(RhinoHost.SecondExportIsRefused));

        [Fact]
        public void ViewsAreListedToTheHubAndTheCommandOpensThePanel() => InHost(nameof(RhinoHost.ViewsAreListedAndTheCommandOpensThePanel));

        [Fact]
        public void SwitchbackSelectsAndIsolatesTheNamedObject() => InHost(nameof(RhinoHost.SwitchbackSelectsAndIsolatesTheWall));
    }
}
