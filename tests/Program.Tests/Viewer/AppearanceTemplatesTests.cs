// Appearance templates, in the started viewer on a local project written through 002
// (IfcProgramTests.ProjectWithElements: Wall and Slab): the scene opened as ProjectOpener.openScene opens it and the project's markers as
// IssuesTests opens them. config.StartupSettings.IsBinaryConsolidated keeps the scene's open from asking the hub's
// viewer master, which the in-process viewer has not started. A rule colouring the objects whose Evvirel Name is
// "wall" is saved as a template the way AppearanceProfilerController.AddCurrentOperationsToAppSet saves it (the
// scene's VisualOperationsPrepareForSaveToAppearSet, then AppearSets.Add), and read back after reopening the way
// AppearanceTemplatesManager.ApplyAppearanceSet reads it (the scene's GetVisualOpsFromAppearSet).
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto.db;
using vim;
using Xunit;
using Scene = viewer::SceneBuilder;
using Search = ralveto.Project.Props5.Search;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class AppearanceTemplatesTests : IAsyncLifetime
    {
        readonly StartedViewer viewer;
        Program.Tests.Importers.ImporterProject prj;

        public AppearanceTemplatesTests(StartedViewer viewer) => this.viewer = viewer;

        public async Task InitializeAsync()
        {
            viewer::config.StartupSettings.IsBinaryConsolidated = true;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true; // markers open with nobody signed in (IssuesTests)
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(ralveto.Utils.GlobalConfig.GetWorkingFolder());
            var file = Path.Combine(Path.GetTempPath(), "templates_" + Guid.NewGuid().ToString("N") + ".obj");
            try { prj = Program.Tests.Ifc.IfcProgramTests.ProjectWithElements(file); }
            finally { File.Delete(file); }
            Assert.True(viewer::ProjectOpener.Instance.openScene(prj.Project).IsOk);
            await OpenMarkers();
        }

        public Task DisposeAsync()
        {
            Marker.api.CloseProject();
            Scene.Handle?.Close();
            prj.Dispose();
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = false;
            viewer::config.StartupSettings.IsBinaryConsolidated = false;
            return Task.CompletedTask;
        }

        async Task OpenMarkers()
        {
            var args = new MarkerAPI.OpenProjectArgs { project = prj.Project, enable_events = true };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate) // a fresh cache has no workflow yet
                res = await Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("Templates"), args);
            Assert.True(res.IsOk, res.ToString());
        }

        static Search.PropertyCondition NameIs(string name) => new Search.PropertyCondition(Search.PropertyCondition.FlagsEnum.IgnoreStringValueCase,
            new Search.PropertyCondition.NameType("evvirel", "Evvirel"), new Search.PropertyCondition.NameType("evvirel_name", "Evvirel Name"),
            new Search.PropertyCondition.DataType(Search.PropertyCondition.DataType.TypeEnum.DisplayString,
                new List<ralveto.Project.Props5.Value> { new ralveto.Project.Props5.Value(AttribBase.ValueType.DisplayString, name) }),
            Search.PropertyCondition.TestEnum.equals);

        // the profile's rule as its property condition presenter gives it: colour what the condition selects
        static Scene.VisualOperation Colour(string name, UnityEngine.Color32 colour) => Scene.VisualOperation.SafeCreate(
            new Scene.SmartSelection(Search.SmartSelectionCondition.ModeEnum.Selected, new List<Search.Condition> { NameIs(name) }),
            Scene.VisualOpData.CreateColor(colour));

        async Task<AppearSet> SaveTemplate(string name, params Scene.VisualOperation[] rules)
        {
            var template = new AppearSet(name);
            var prepared = await Scene.Handle.VisualOperationsPrepareForSaveToAppearSet(rules.ToList(), CancellationToken.None);
            Assert.True(prepared.resInfo.IsOk, prepared.resInfo.ToString());
            template.refs = prepared.refs;
            template.visual_operations = prepared.visual_operations;
            Assert.True(Marker.api.AppearSets.Add(new List<AppearSet> { template }).IsOk);
            return template;
        }

        [Fact]
        public async Task A_template_colouring_objects_by_a_property_is_saved_and_read_back_to_apply_after_reopening()
        {
            var red = new UnityEngine.Color32(255, 0, 0, 255);
            var template = await SaveTemplate("Walls in red", Colour("wall", red));

            Marker.api.CloseProject();
            await OpenMarkers();
            var stored = Marker.api.AppearSets.GetLoaded(template.GUID);
            Assert.Equal("Walls in red", stored?.Name);
            var read = await Scene.Handle.GetVisualOpsFromAppearSet(CancellationToken.None, stored);
            Assert.True(read.resInfo.IsOk, read.resInfo.ToString());
            var rule = Assert.Single(read.visual_operations);
            Assert.Equal(viewer::SceneBuilder.VisualOperationEnum.Color, rule.Op);
            Assert.Equal(red, rule.Color);
            var condition = Assert.IsType<Search.PropertyCondition>(Assert.Single(rule.Selection.Items));
            Assert.Equal("wall", Assert.Single(condition.Value.Values).String);
        }

        [Fact]
        public async Task The_home_template_stays_with_the_project_and_a_deleted_last_used_one_is_forgotten()
        {
            var manager = viewer::AppearanceTemplatesManager.Instance;
            var walls = await SaveTemplate("Walls in red", Colour("wall", new UnityEngine.Color32(255, 0, 0, 255)));
            var slabs = await SaveTemplate("Slabs in blue", Colour("slab", new UnityEngine.Color32(0, 0, 255, 255)));

            manager.SetAppearSetAsLastUsed(slabs);
            Assert.True(Marker.api.AppearSets.Delete(new List<AppearSet> { slabs }).IsOk);
            viewer.Frames(2); // the API's events reach the viewer on its main thread
            Assert.Null(manager.LastUsedSet);

            manager.SetAppearSetAsHomeSet(walls);
            Marker.api.CloseProject();
            await OpenMarkers();
            Assert.Equal(walls.GUID, Marker.api.AppearSets.GetHomeGuid());
            // a home that is not one of the project's templates is refused
            Assert.Equal(Result.WrongParameters, Marker.api.AppearSets.SetHome(Guid.NewGuid()).res);
            manager.SetAppearSetAsHomeSet(null);
        }
    }
}
