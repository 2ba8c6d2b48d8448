// Search sets: sets converted from the previous file format (no hierarchy) are put under
// their folders by 044's EvvirelSetSorter, as SearchSetController does on import, and the folder/shared rules the
// set list uses. In the started viewer, on a local project's markers (opened as IssuesTests opens them): a set
// found by a property condition is saved as SearchSetController.TryToSaveSearchSet saves it (the tree model's
// PrepareForSave gives it its proto set, then SSet.DataBridge.AddSearchSets) and read back as the find and
// appearance screens read it (DataBridge.LoadAllSetsAndBuildSetCondition). On a project opened with its scene
// (ViewerProject.OpenScene), the scene's tree model finds by a property condition and again by the saved set.
// Shared: on a cloud project's cache (its issue store opened signed in, the workflow from the cloud stand-in, the
// user's rights as the project sync hands them over), the share mode's Apply shares a folder with its sets and they
// stay shared after reopening; without the right to manage sets nothing is shared, changed or unshared under a shared
// folder. Online (the project loaded in the viewer, its notifier in the project's room) the saved and shared sets are
// uploaded to the project on the cloud stand-in as the issue store sends its logged operations (search-sets/add, edit);
// sets shared before the room is joined wait in the log, then the sync the offline open asked for brings down the sets
// others shared (search-sets/list) and sends them. The search-set pickers' rows: a walk over a folder, the arrow after a
// click in single-select, and a Shift range with a find text in multi-select.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using ralveto.db;
using vim;
using vim.SearchProto;
using Xunit;
using Bridge = viewer::SSet.DataBridge;
using Search = ralveto.Project.Props5.Search;
using Sets = viewer::SSet.MarkerSearchSetExtensions;

namespace Program.Tests.Viewer
{
    public class SearchSetsTests
    {
        private static MarkerSearchSet Set(string name, Guid parent, MarkerSearchSet.NodeRole role = MarkerSearchSet.NodeRole.Node)
            => new MarkerSearchSet(role, name) { ParentGUID = parent };

        [Fact]
        public void Converted_sets_go_under_their_folders_with_new_ids_and_set_references_follow()
        {
            var top = Guid.NewGuid();
            var folder = Set("Walls", Guid.Empty, MarkerSearchSet.NodeRole.Folder);
            var concrete = Set("Concrete walls", folder.GUID);
            var lost = Set("Doors", Guid.NewGuid());
            var notConcrete = Set("Not concrete", Guid.Empty);
            var reference = new SetRef { guid = concrete.GUID.ToString() };
            reference.update_GUID();
            var outside = new SetRef { guid = Guid.NewGuid().ToString() };
            outside.update_GUID();
            notConcrete.proto_set = new vim.SearchProto.Set { expression = new List<vim.SearchProto.Set.Token> {
                new vim.SearchProto.Set.Token { type = vim.SearchProto.Set.Token.TokenType.NOT },
                new vim.SearchProto.Set.Token { type = vim.SearchProto.Set.Token.TokenType.CONDITION, condition = new Condition { set_cond = new SetCondition { set_ref = reference } } },
                new vim.SearchProto.Set.Token { type = vim.SearchProto.Set.Token.TokenType.CONDITION, condition = new Condition { set_cond = new SetCondition { set_ref = outside } } },
            } };
            var oldIds = new[] { folder.GUID, concrete.GUID, lost.GUID, notConcrete.GUID };
            var outsideId = outside.GUID;

            var sets = new List<MarkerSearchSet> { concrete, lost, notConcrete, folder };
            new viewer::SSet.EvvirelSetSorter().RefreshAndSort(sets, top);

            // roots in their order, each followed by its children
            Assert.Equal(new[] { lost, notConcrete, folder, concrete }, sets);
            foreach (var s in sets)
                Assert.DoesNotContain(s.GUID, oldIds);
            Assert.Equal(folder.GUID, concrete.ParentGUID);
            Assert.Equal(top, lost.ParentGUID);
            Assert.Equal(top, folder.ParentGUID);
            Assert.Equal(concrete.GUID, reference.GUID);
            Assert.Equal(concrete.GUID.ToString(), reference.guid);
            Assert.Equal(outsideId, outside.GUID);
        }

        [Fact]
        public void Only_a_folder_shared_with_everyone_is_a_shared_folder()
        {
            var folder = Set("Walls", Guid.Empty, MarkerSearchSet.NodeRole.Folder);
            var set = Set("Concrete walls", folder.GUID);
            Assert.True(Sets.IsFolder(folder));
            Assert.False(Sets.IsFolder(set));
            Assert.False(Sets.IsSharedFolder(folder));

            folder.share = MarkerSearchSet.ShareEnum.Everyone;
            set.share = MarkerSearchSet.ShareEnum.Everyone;
            Assert.True(Sets.IsShared(set));
            Assert.True(Sets.IsSharedFolder(folder));
            Assert.False(Sets.IsSharedFolder(set));
        }

        // the find screen's condition row (PropertyConditionPresenter): a property picked with its "defined" operation,
        // which takes no value, so no value list was ever filled in
        [Fact]
        public void A_property_condition_whose_operation_takes_no_value_is_made_without_values()
        {
            var property = new viewer::PropertyData(new Attrib { category_name = "evvirel", category_display_name = "Evvirel",
                name = "evvirel_name", display_name = "Evvirel Name", value_type = (int)AttribBase.ValueType.DisplayString });
            var defined = viewer::OpData.SupportedOperations[viewer::OpSet.String].First(op => !op.SupportsValue);
            var condition = viewer::HelperV5.CreatePropertyCondition(new viewer::PropertyConditionData { Category = property.Category, Property = property, Operation = defined },
                Search.PropertyCondition.FlagsEnum.IgnoreStringValueCase);
            Assert.Equal("evvirel_name", condition.Property.Internal);
            Assert.Equal(defined.Test, condition.Test);
        }

        // the search-set pickers' rows (SearchSetPicker's and the picker component's): a walk over a folder runs the action once on each row
        [Fact]
        public void A_walk_over_a_picker_folder_runs_the_action_once_on_each_row()
        {
            var folder = Set("Walls", Guid.Empty, MarkerSearchSet.NodeRole.Folder);
            var data = new viewer::SearchSetPickerData(folder, default, default, true, true);
            data.children.Add(new viewer::SearchSetPickerData(Set("Concrete walls", folder.GUID), default, default, true, true));
            var presenter = new viewer::SearchSetPickerComponent.SearchSetPresenter(folder, default);
            presenter.children.Add(new viewer::SearchSetPickerComponent.SearchSetPresenter(Set("Concrete walls", folder.GUID), default));
            var visits = new List<string>();
            data.RunActionRecursive(r => visits.Add(r.Name));
            presenter.RunActionRecursive(r => visits.Add(r.Name));
            Assert.Equal(new[] { "Walls", "Concrete walls", "Walls", "Concrete walls" }, visits);
        }

        // the picker component in single-select mode: a set clicked, then the down arrow (its mode's arrow handler) selects the set below it
        [Fact]
        public void In_single_select_the_down_arrow_moves_from_the_clicked_set_to_the_next()
        {
            var rows = new[] { "Doors", "Roofs", "Walls" }.Select(n => new viewer::SearchSetPickerComponent.SearchSetPresenter(Set(n, Guid.Empty), default)).ToList();
            var selection = new viewer::SearchSetPickerComponent.SelectionController(rows);
            selection.EnterToSingleSelectMode();
            selection.ClickOnPresenter(rows[1]);
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var mode = selection.GetType().GetField("currentMode", flags).GetValue(selection);
            mode.GetType().GetMethod("VerticalArrowHandler", flags).Invoke(mode, new object[] { true, null });
            Assert.Equal(new[] { false, false, true }, rows.Select(r => r.IsSelected));
        }

        // SearchSetPicker in multi-select mode with a find text: a set's toggle clicked, then another's with Shift, selects
        // the range between them without the row the find hides
        [Fact]
        public void A_range_picked_in_multi_select_leaves_out_the_rows_the_find_hides()
        {
            var rows = new[] { "Doors", "Roofs", "Walls" }.Select(n => new viewer::SearchSetPickerData(Set(n, Guid.Empty), default, default, true, true)).ToList();
            var selection = new viewer::SearchSetPickerSelection(rows);
            selection.SetIsMultiselectMode(true);
            rows[1].isFiltered = true;
            selection.ToggleIsPresenterSelected(rows[0], true);
            selection.SetPivot(rows[0]);
            selection.SelectPresentersBetweenPivotAndTarget(rows[2]);
            Assert.Equal(new[] { true, false, true }, rows.Select(r => r.IsSelected));
        }
    }

    [Collection("Viewer")]
    public class SavedSearchSetsTests : IAsyncLifetime
    {
        Project project;
        string path;

        public SavedSearchSetsTests(StartedViewer viewer) { }

        public async Task InitializeAsync()
        {
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true; // markers open with nobody signed in (IssuesTests)
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(ralveto.Utils.GlobalConfig.GetWorkingFolder());
            path = ProjectReference.MakeFilePath("P_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            project = Project.OpenOrCreate(path, null);
            var rev = project.initProjectV4("Search sets", null, default);
            project.SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            await OpenMarkers();
        }

        public Task DisposeAsync()
        {
            Marker.api.CloseProject();
            project.Dispose();
            var dir = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (File.Exists(path)) File.Delete(path);
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = false;
            return Task.CompletedTask;
        }

        async Task OpenMarkers()
        {
            var args = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate) // a fresh cache has no workflow yet
                res = await Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("SearchSets"), args);
            Assert.True(res.IsOk, res.ToString());
        }

        // Evvirel > Evvirel Name equals "wall", case ignored: the condition the find screen builds from the properties panel
        internal static Search.PropertyCondition NameIs(string name) => new Search.PropertyCondition(Search.PropertyCondition.FlagsEnum.IgnoreStringValueCase,
            new Search.PropertyCondition.NameType("evvirel", "Evvirel"), new Search.PropertyCondition.NameType("evvirel_name", "Evvirel Name"),
            new Search.PropertyCondition.DataType(Search.PropertyCondition.DataType.TypeEnum.DisplayString,
                new List<ralveto.Project.Props5.Value> { new ralveto.Project.Props5.Value(AttribBase.ValueType.DisplayString, name) }),
            Search.PropertyCondition.TestEnum.equals);

        // what SearchSetController.TryToSaveSearchSet saves: a Query set the tree model's PrepareForSave gave its proto set
        internal static MarkerSearchSet Saved(string name, Guid parent, params Search.Condition[] conditions)
        {
            var tokens = new List<Search.Set.Token>();
            foreach (var c in conditions)
            {
                if (tokens.Count > 0) tokens.Add(new Search.Set.Token(Search.Set.TokenEnum.OR));
                tokens.Add(new Search.Set.Token(Search.Set.TokenEnum.Condition, c));
            }
            return new MarkerSearchSet(MarkerSearchSet.NodeRole.Query, name) { ParentGUID = parent,
                proto_set = viewer::HelperV5.GetSearchSetFromTokens(tokens, false, Search.Set.ResolutionEnum.Any).create(true) };
        }

        static Search.SetCondition RefTo(MarkerSearchSet set) => new Search.SetCondition(Marker.api.SearchSets.GetSetRef(set), null);

        [Fact]
        public async Task A_set_found_by_a_property_is_saved_in_its_folder_and_read_back_after_reopening()
        {
            var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Walls");
            var walls = Saved("Walls by name", folder.GUID, NameIs("wall"));
            var added = new List<MarkerSearchSet>();
            Action<List<MarkerSearchSet>> onAdded = list => added.AddRange(list);
            Marker.api.SearchSets.OnAdded += onAdded;
            try { Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { folder, walls }).IsOk); }
            finally { Marker.api.SearchSets.OnAdded -= onAdded; }
            Assert.Equal(new[] { "Walls", "Walls by name" }, added.Select(s => s.Name));

            Marker.api.CloseProject();
            await OpenMarkers();
            var sets = new List<MarkerSearchSet>();
            Bridge.LoadSearchSets(sets);
            var stored = sets.Single(s => s.Name == "Walls by name");
            Assert.Equal(folder.GUID, stored.ParentGUID);

            var built = await Bridge.LoadAllSetsAndBuildSetCondition(new List<MarkerSearchSet> { stored }, CancellationToken.None, Search.Set.ResolutionEnum.Any);
            Assert.Empty(built.Errors);
            Assert.Equal(walls.GUID, built.Condition.Ref.GUID);
            var condition = Assert.IsType<Search.PropertyCondition>(Assert.Single(built.Condition.set.Expression).condition);
            Assert.Equal(Search.PropertyCondition.TestEnum.equals, condition.Test);
            Assert.Equal("Evvirel Name", condition.Property.Value);
            Assert.Equal("wall", Assert.Single(condition.Value.Values).String);
        }

        [Fact]
        public async Task A_set_whose_linked_set_is_gone_or_loops_is_left_out_with_its_name_and_the_others_still_build()
        {
            var walls = Saved("Walls", Guid.Empty, NameIs("wall"));
            var gone = Saved("Gone", Guid.Empty, NameIs("slab"));
            Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { walls, gone }).IsOk);
            var broken = Saved("Walls or gone", Guid.Empty, RefTo(walls), RefTo(gone));
            var a = Saved("Loop A", Guid.Empty, NameIs("a"));
            var b = Saved("Loop B", Guid.Empty, RefTo(a));
            Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { broken, a, b }).IsOk);
            a.proto_set = Saved("Loop A", Guid.Empty, RefTo(b)).proto_set;
            Assert.True(Bridge.UpdateSearchSets(new List<MarkerSearchSet> { a }).IsOk);
            Bridge.RemoveSearchSets(new List<MarkerSearchSet> { gone });

            var built = await Bridge.LoadAllSetsAndBuildSetCondition(new List<MarkerSearchSet> { walls, broken, b }, CancellationToken.None, Search.Set.ResolutionEnum.Any);
            Assert.Equal(2, built.Errors.Count);
            Assert.Contains("Walls or gone", built.Errors[0]);
            Assert.Contains("Loop B", built.Errors[1]);
            // the set that loaded is the whole condition
            Assert.Equal(walls.GUID, built.Condition.Ref.GUID);
        }

        [Fact]
        public void A_set_linking_a_good_set_is_not_reported_changed_when_another_set_is_saved()
        {
            var walls = Saved("Walls", Guid.Empty, NameIs("wall"));
            Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { walls }).IsOk);
            var linked = Saved("Walls again", Guid.Empty, RefTo(walls));
            Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { linked }).IsOk);

            var changed = new List<MarkerSearchSet>();
            Action<List<MarkerSearchSet>> onChanged = list => changed.AddRange(list);
            Marker.api.SearchSets.OnChanged += onChanged;
            try { Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { Saved("Doors", Guid.Empty, NameIs("door")) }).IsOk); }
            finally { Marker.api.SearchSets.OnChanged -= onChanged; }
            Assert.Equal(MarkerSearchSet.SearchSetStatus.Ok, linked.Status);
            Assert.Empty(changed);
        }

        [Fact]
        public void On_a_local_project_a_folder_shared_with_everyone_is_not_saved()
        {
            var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Walls");
            var walls = Saved("Walls", folder.GUID, NameIs("wall"));
            Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { folder, walls }).IsOk);

            // SearchSetController.SetIsFolderShared marks the folder's sets shared, then updates them
            walls.share = MarkerSearchSet.ShareEnum.Workset;
            folder.share = MarkerSearchSet.ShareEnum.Workset;
            Assert.Equal(Result.AccessDenied, Bridge.UpdateSearchSets(new List<MarkerSearchSet> { folder, walls }).res);
            Assert.Equal(Result.AccessDenied, Bridge.AddSearchSets(new List<MarkerSearchSet> { Saved("Doors", folder.GUID, NameIs("door")) }).res);
        }

        [Fact]
        public async Task A_Navisworks_search_set_file_with_its_viewpoints_imports_each_set_once_under_its_folder()
        {
            // a search sets file saved by Navisworks (SearchSetController imports it): a folder with a set, and the viewpoints beside them
            var file = Path.Combine(Path.GetTempPath(), "sets-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, @"<?xml version=""1.0"" encoding=""UTF-8""?>
<exchange filename=""tower.nwd"">
  <selectionsets>
    <viewfolder name=""Walls"">
      <selectionset name=""Concrete walls"">
        <findspec mode=""all"" disjoint=""0"">
          <conditions>
            <condition test=""equals"" flags=""10"">
              <category><name internal=""LcOaNode"">Item</name></category>
              <property><name internal=""LcOaSceneBaseUserName"">Name</name></property>
              <value><data type=""wstring"">Concrete wall</data></value>
            </condition>
          </conditions>
        </findspec>
      </selectionset>
    </viewfolder>
  </selectionsets>
  <viewpoints />
</exchange>");
            try
            {
                var imported = await Marker.api.SearchSets.ImportNwExchange(new[] { file });
                Assert.NotNull(imported);
                Assert.Equal(new[] { "Walls", "Concrete walls" }, imported.Select(s => s.Name));
                Assert.Equal(imported[0].GUID, imported[1].ParentGUID);
            }
            finally { File.Delete(file); }
        }
    }

    [Collection("Viewer")]
    public class FindBySearchSetTests
    {
        readonly StartedViewer viewer;
        public FindBySearchSetTests(StartedViewer viewer) => this.viewer = viewer;

        // Evvirel > Evvirel Name matches a wildcard, case ignored
        static Search.PropertyCondition NameLike(string pattern) => new Search.PropertyCondition(Search.PropertyCondition.FlagsEnum.IgnoreStringValueCase,
            new Search.PropertyCondition.NameType("evvirel", "Evvirel"), new Search.PropertyCondition.NameType("evvirel_name", "Evvirel Name"),
            new Search.PropertyCondition.DataType(Search.PropertyCondition.DataType.TypeEnum.DisplayString,
                new List<ralveto.Project.Props5.Value> { new ralveto.Project.Props5.Value(AttribBase.ValueType.DisplayString, pattern) }),
            Search.PropertyCondition.TestEnum.wildcard);

        List<string> Selected(viewer::SceneBuilder.ITreeModel tree)
        {
            var found = new List<ralveto.Project.Props5.EntityID>();
            tree.GetAllSelected(found);
            return found.Select(e => viewer::SceneProps.Instance.GetEvvirelName(e)).ToList();
        }

        // The scene as ViewerProject.OpenScene opens it holds the cad's own entities (its head, named by its model
        // file); its parts' elements are searched once the scene's load has loaded them.
        [Fact]
        public async Task The_scene_finds_the_model_by_its_name_and_again_by_the_set_saved_from_that_search()
        {
            using var prj = ViewerProject.Write();
            var res = ViewerProject.OpenScene(prj.Project.GetProjectReference().FilePath, out var project);
            try
            {
                Assert.True(res.IsOk, res.ToString());
                Assert.True(Marker.api.OpenProject(new MarkerAPI.OpenProjectArgs { project = project, enable_events = true }).IsOk);
                var tree = viewer::SceneBuilder.Handle.TreeModel;

                // the find screen's search (HelperV5.ApplySearchToScene: the tree model selects what the condition finds)
                Assert.Equal(viewer::SceneBuilder.TreeModelResult.OK, await tree.SetIsSelectedAsync(NameLike("VIEWER_*.OBJ")));
                // the cad's head and the node of its scene part, both named by the model file
                var models = Selected(tree);
                Assert.Equal(2, models.Count);
                Assert.All(models, m => Assert.Matches("^viewer_[0-9a-f]{32}\\.obj$", m));
                Assert.Equal(viewer::SceneBuilder.TreeModelResult.OK, await tree.SetIsSelectedAsync(NameLike("viewer_?.obj")));
                Assert.Empty(Selected(tree));

                // saved as a set, then found through it as the search sets panel's Find All does
                var set = SavedSearchSetsTests.Saved("Models", Guid.Empty, NameLike("VIEWER_*.OBJ"));
                Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { set }).IsOk);
                var built = await Bridge.LoadAllSetsAndBuildSetCondition(new List<MarkerSearchSet> { set }, CancellationToken.None, Search.Set.ResolutionEnum.Any);
                Assert.Equal(viewer::SceneBuilder.TreeModelResult.OK, await tree.SetIsSelectedAsync(built.Condition));
                Assert.Equal(models, Selected(tree));
            }
            finally
            {
                Marker.api.CloseProject();
                viewer::SceneBuilder.Handle?.Close();
                project.Dispose();
            }
        }
    }

    [Collection("Viewer")]
    public class SharedSearchSetsTests : IAsyncLifetime
    {
        const string User = "sets-user@example.com", Other = "sets-other@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly StartedViewer viewer;
        readonly bool consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated, viewerConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated;
        ralveto.Project project;
        string file;

        public SharedSearchSetsTests(StartedViewer viewer) => this.viewer = viewer;

        /// <summary>Runs the viewer's frames (its main-thread actions) until the task ends.</summary>
        T Frames<T>(Task<T> task)
        {
            for (int i = 0; i < 3000 && !task.IsCompleted; i++, Thread.Sleep(5))
                viewer.Frames(1);
            Assert.True(task.IsCompleted, "the viewer did not finish the call");
            return task.Result;
        }

        // signed in as ClashTests signs in; a cloud project made on the server, its cache where the viewer keeps it
        public Task InitializeAsync()
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (amazon.lib.Web.IsConnected != true)
                typeof(amazon.lib.Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Sets User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
            // the core signs in to this server (not consolidated); the viewer's screens stay as a consolidated viewer's
            // (its toolbar sends nobody signed in to the project gallery)
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = false;
            viewer::config.StartupSettings.IsBinaryConsolidated = true;
            var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = Frames(RevisionControl.LoginCommonAsync(new vim.AppOp.Context("SharedSets"), User, Password.ToCharArray(), region, false));
            Assert.True(ok.IsOk, ok.ToString());
            var uuid = (string)Post("project/create", new System.Collections.Specialized.NameValueCollection { ["title"] = "Sets", ["ticket"] = Ticket(User) })["uuid"];
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(ralveto.Utils.GlobalConfig.GetWorkingFolder());
            file = ralveto.ProjectReference.MakeFilePath("shared_sets_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.ChangeExtension(file, null));
            var clouder = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject");
            project = (ralveto.Project)clouder.GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { file, uuid });
            project.Params.uuid = uuid;
            Open();
            return Task.CompletedTask;
        }

        /// <summary>A form posted to the server's API (as another client would), the answer's data.</summary>
        Newtonsoft.Json.Linq.JToken Post(string route, System.Collections.Specialized.NameValueCollection form)
        {
            using (var web = new System.Net.WebClient())
                return Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(web.UploadValues(server.BaseUrl + CloudServer.CloudServer.ApiPrefix + route, form)))["data"];
        }

        string Ticket(string login) => (string)Post("auth/issue", new System.Collections.Specialized.NameValueCollection { ["login"] = login, ["password"] = Password })["token"]["key"];

        void Open()
        {
            var args = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate)
                res = Frames(Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("SharedSets"), args));
            Assert.True(res.IsOk, res.ToString());
        }

        public Task DisposeAsync()
        {
            Frames(viewer::LoadedProject.ResetIfLoaded().ContinueWith(_ => true));
            Marker.api.CloseProject();
            project?.Dispose();
            if (UserInfo.IsLogin)
                Frames(RevisionControl.RequestLogoutAsync(new vim.AppOp.Context("SharedSets")));
            server.Dispose();
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
            viewer::config.StartupSettings.IsBinaryConsolidated = viewerConsolidated;
            try { File.Delete(file); Directory.Delete(Path.ChangeExtension(file, null), true); } catch (IOException) { }
            return Task.CompletedTask;
        }

        void Until(Func<bool> done, string what)
        {
            for (int i = 0; i < 600 && !done(); i++, Thread.Sleep(20))
                viewer.Frames(1);
            Assert.True(done(), what);
        }

        /// <summary>The user's rights as the project sync hands them to the open issue store (RevisionControl's
        /// project params refresh: MarkerAPI.SetPermissions).</summary>
        void Rights(bool manageSearchSets)
        {
            var rights = new SPermissions { ops = Enumerable.Range(0, 91).Select(op => new SPermission { user = manageSearchSets || op != (int)Marker.OP.ManageSearchSets }).ToList() };
            Marker.api.SetPermissions(project.GetProjectReference(), rights, false);
        }

        // the share mode's Apply (SearchSetController.SetIsFolderShared, then DataBridge.UpdateSearchSets): the folder
        // and every set under it
        static ResultInfo Share(bool share, params MarkerSearchSet[] folderAndSets)
        {
            foreach (var s in folderAndSets)
                s.share = share ? MarkerSearchSet.ShareEnum.Workset : MarkerSearchSet.ShareEnum.None;
            return Bridge.UpdateSearchSets(folderAndSets.ToList());
        }

        [Fact]
        public void A_folder_shared_by_a_user_who_manages_sets_stays_shared_after_reopening()
        {
            Rights(true);
            var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Walls");
            var walls = SavedSearchSetsTests.Saved("Walls", folder.GUID, SavedSearchSetsTests.NameIs("wall"));
            var added = Bridge.AddSearchSets(new List<MarkerSearchSet> { folder, walls });
            Assert.True(added.IsOk, added.ToString());
            var shared = Share(true, folder, walls);
            Assert.True(shared.IsOk, shared.ToString());

            Marker.api.CloseProject();
            Open();
            var sets = new List<MarkerSearchSet>();
            Bridge.LoadSearchSets(sets);
            Assert.True(Sets.IsSharedFolder(sets.Single(s => s.GUID == folder.GUID)));
            Assert.True(Sets.IsShared(sets.Single(s => s.GUID == walls.GUID)));
        }

        /// <summary>The project loaded in the viewer: its notifier joins the project's room, so set operations are sent as made.</summary>
        void Online()
        {
            project.Prj4_SelectRevisonById(project.initProjectV4("Sets", null, default).id, false);
            viewer::LoadedProject.SetLoaded(project);
            Until(() => amazon.lib.Notifier.NetworkBaseClient.Instance?.IsReady == true, "the project's room was not joined");
        }

        MarkerSearchSet Uploaded(MarkerSearchSet set) => server.SearchSets(project.Params.uuid).Select(j => MarkerSearchSet.FromJsonString(j.ToString()))
            .FirstOrDefault(s => s.GUID == set.GUID && s.share == MarkerSearchSet.ShareEnum.Everyone);

        [Fact]
        public void Online_a_saved_set_and_its_folder_shared_by_a_user_who_manages_sets_are_uploaded_to_the_project()
        {
            Rights(true);
            Online();
            var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Walls");
            var walls = SavedSearchSetsTests.Saved("Walls", folder.GUID, SavedSearchSetsTests.NameIs("wall"));
            Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { folder, walls }).IsOk);
            Assert.True(Share(true, folder, walls).IsOk);

            Until(() => Uploaded(folder) != null && Uploaded(walls) != null && !Marker.api.SearchSets.IsUploading(), "the shared sets were not uploaded");
            Assert.Equal(MarkerSearchSet.NodeRole.Folder, Uploaded(folder).Role);
            var set = Uploaded(walls);
            Assert.Equal(("Walls", folder.GUID), (set.Name, set.ParentGUID));
            var condition = Assert.IsType<Search.PropertyCondition>(Assert.Single(new Search.Set(set.proto_set).Expression).condition);
            Assert.Equal("wall", Assert.Single(condition.Value.Values).String);
        }

        [Fact]
        public void Sets_shared_offline_stay_local_until_the_room_is_joined_then_the_sync_brings_the_servers_sets_and_sends_them()
        {
            Rights(true);
            // opened offline: the lists are marked to sync once online (ProjectOpener's offline open)
            Marker.api.SearchSets.SetFlagIsSyncListRequestExecutе();
            var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Walls");
            var walls = SavedSearchSetsTests.Saved("Walls", folder.GUID, SavedSearchSetsTests.NameIs("wall"));
            Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { folder, walls }).IsOk);
            Assert.True(Share(true, folder, walls).IsOk);
            // another user has shared a set of the project meanwhile
            var doors = SavedSearchSetsTests.Saved("Doors", Guid.Empty, SavedSearchSetsTests.NameIs("door"));
            doors.share = MarkerSearchSet.ShareEnum.Everyone;
            server.AddUser(Other, Password, "Other User");
            Post("project/" + project.Params.uuid + "/search-sets/add", new System.Collections.Specialized.NameValueCollection
                { ["entities"] = MarkerSearchSet.ListToJson(new List<MarkerSearchSet> { doors }), ["ticket"] = Ticket(Other) });
            Assert.Null(Uploaded(walls));

            Online();
            Until(() => Uploaded(folder) != null && Uploaded(walls) != null && !Marker.api.SearchSets.IsUploading(), "the shared sets were not uploaded");
            Assert.Equal("Doors", Marker.api.SearchSets.GetLoaded(doors.GUID)?.Name);
            // the sets made offline were not taken for sets deleted on the server
            Assert.NotNull(Marker.api.SearchSets.GetLoaded(walls.GUID));
            Assert.Equal(3, server.SearchSets(project.Params.uuid).Length);
        }

        [Fact]
        public void A_set_saved_while_a_failed_storage_download_asks_to_skip_leaves_the_download_going()
        {
            Rights(true);
            Marker.api.SearchSets.SetFlagIsSyncListRequestExecutе();
            // another user's set whose storage is kept on the server, not fetched yet
            var doors = SavedSearchSetsTests.Saved("Doors", Guid.Empty, SavedSearchSetsTests.NameIs("door"));
            (doors.share, doors.name_storages) = (MarkerSearchSet.ShareEnum.Everyone, "searchsets/missing");
            server.AddUser(Other, Password, "Other User");
            Post("project/" + project.Params.uuid + "/search-sets/add", new System.Collections.Specialized.NameValueCollection
                { ["entities"] = MarkerSearchSet.ListToJson(new List<MarkerSearchSet> { doors }), ["ticket"] = Ticket(Other) });
            Online();
            Until(() => Marker.api.SearchSets.GetLoaded(doors.GUID) != null, "the server's set was not brought");
            // the user saves a folder while the skip prompt is open, then skips the set
            var res = Frames(Marker.api.SearchSets.DownloadAllStoragesAsync((api, error, skip) =>
            {
                Assert.True(Bridge.AddSearchSets(new List<MarkerSearchSet> { new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Mine") }).IsOk);
                skip(true);
            }, null));
            Assert.True(res.IsOk, res.ToString());
        }

        [Fact]
        public void Without_the_right_to_manage_sets_a_shared_folder_is_neither_shared_nor_changed_nor_unshared()
        {
            Rights(true);
            var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Walls");
            var walls = SavedSearchSetsTests.Saved("Walls", folder.GUID, SavedSearchSetsTests.NameIs("wall"));
            var mine = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Mine");
            var added = Bridge.AddSearchSets(new List<MarkerSearchSet> { folder, walls, mine });
            Assert.True(added.IsOk, added.ToString());
            var shared = Share(true, folder, walls);
            Assert.True(shared.IsOk, shared.ToString());

            Rights(false);
            // a personal folder stays the user's own
            mine.Name = "My walls";
            Assert.True(Bridge.UpdateSearchSets(new List<MarkerSearchSet> { mine }).IsOk);
            Assert.Equal(Result.AccessDenied, Share(true, mine).res);
            walls.Name = "Concrete walls";
            Assert.Equal(Result.AccessDenied, Bridge.UpdateSearchSets(new List<MarkerSearchSet> { walls }).res);
            // switching the folder to personal first does not open it: its stored share is checked
            Assert.Equal(Result.AccessDenied, Share(false, folder, walls).res);
        }
    }
}
