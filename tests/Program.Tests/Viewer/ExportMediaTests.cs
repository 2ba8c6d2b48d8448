// Export and media, on the started viewer ("Viewer" collection) with a local project loaded
// (LoadedLocalProject, SheetsTests.cs):
//  - screenshot: the issue screens' picture (ScreenBaker.CreateScreenShot, at the end of the frame) and the project's
//    preview from the 3D view (ScreenshotMaker.UpdatePreview, as the viewpoints tree's home view sets it), rendered
//    from the scene's main camera (the engine stand-in draws nothing: the pictures have the view's size).
//  - QR export (QrExportTests, a cloud project's cache loaded: codes link to its pages): the QR popup's export of issues
//    (QrCodesPdfExportHandler.Export with the links it makes) asks the native save dialog (its stand-in answers with the
//    folder the test gives) and writes a PDF through the PDFRenderPlugin stand-in: a page per issue, its title, id and
//    QR code drawn; one issue's sticker is a square page in a file named after it; a cancelled dialog writes nothing.
//    Objects (QrExportOfObjectsTests, a project with its scene opened as a cloud project's cache): the QR popup opened
//    for an object and its save pressed: a page with the object's name, the project, its attributes and code.
//  - project settings (SettingsExportImportTests, signed in to the cloud stand-in, no started viewer needed): the
//    transfer screens' steps, the targets' rights loaded for the source (OptionRightsLoader's TransferSettings.Show)
//    and matched to them by uuid (OptionsPicker.ApplyRightsData), then one request per target built from the checked
//    options (TransferRequestHandler.GetRequestsForTargets) sent for the source (TransferSettings.Request, which
//    TransferRequestHandler sends); the export picks the opened project as the source, the import as the target.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using amazon.lib;
using Newtonsoft.Json.Linq;
using vim;
using UnityEngine;
using Xunit;
using V = viewer::aux;
using Options = viewer::settings.transfer.Options;
using OptionType = viewer::settings.transfer.OptionType;
using ProjectWrapper = viewer::settings.transfer.ProjectWrapper;
using TransferRequestHandler = viewer::settings.transfer.TransferRequestHandler;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ExportMediaTests : IAsyncLifetime
    {
        readonly StartedViewer viewer;
        LoadedLocalProject opened;

        public ExportMediaTests(StartedViewer viewer) => this.viewer = viewer;

        public async Task InitializeAsync() => opened = await LoadedLocalProject.OpenAsync();

        public Task DisposeAsync() => opened.CloseAsync();

        Texture2D Shot(bool makeCameraFullscreen)
        {
            Texture2D shot = null;
            V.Singleton<viewer::ScreenBaker>.Instance.CreateScreenShot(makeCameraFullscreen, t => shot = t);
            for (int i = 0; i < 10 && shot == null; i++)
                viewer.Frames(1);
            Assert.NotNull(shot);
            return shot;
        }

        [Fact]
        public void A_screenshot_of_the_3D_view_is_taken_and_becomes_the_projects_preview()
        {
            var shot = Shot(true);
            Assert.Equal((Screen.width, Screen.height), (shot.width, shot.height));

            var project = opened.Project;
            Assert.True(string.IsNullOrEmpty(project.Prj4_GetTrumbUrlOrFilePath()));
            viewer::ScreenshotMaker.Instance.UpdatePreview();
            var preview = project.Prj4_GetTrumbUrlOrFilePath();
            Assert.True(File.Exists(preview), preview);
            Assert.Equal(shot.EncodeToJPG(), File.ReadAllBytes(preview));
        }

        [Fact]
        public void The_issue_picture_is_the_cameras_area_unless_made_fullscreen()
        {
            var camera = V.UnityHelpersShared.Camera3d;
            var rect = camera.rect;
            try
            {
                camera.rect = new Rect(0.5f, 0, 0.5f, 1); // the 3D view beside a side panel
                var area = Shot(false);
                Assert.Equal(((int)camera.pixelRect.width, (int)camera.pixelRect.height), (area.width, area.height));
                var full = Shot(true);
                Assert.Equal((Screen.width, Screen.height), (full.width, full.height));
                Assert.Equal(new Rect(0.5f, 0, 0.5f, 1), camera.rect);
            }
            finally { camera.rect = rect; }
        }
    }

    [Collection("Viewer")]
    public class QrExportTests : IAsyncLifetime
    {
        const string SaveFolder = "PCNATIVEDIALOGS_SAVE_FOLDER";
        readonly StartedViewer viewer;
        readonly string folder = Path.Combine(Path.GetTempPath(), "qr_" + Guid.NewGuid().ToString("N"));
        LoadedLocalProject opened;

        public QrExportTests(StartedViewer viewer) => this.viewer = viewer;

        /// <summary>A cloud project's local cache (ClouderProject.OpenOrCreate, internal to the core) opened in the viewer.</summary>
        public async Task InitializeAsync()
        {
            var open = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject").GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) });
            opened = await LoadedLocalProject.OpenAsync(openOrCreate: path => (ralveto.Project)open.Invoke(null, new object[] { path, null }));
            Directory.CreateDirectory(folder);
            // the scene's event system and iGUI root, whose input a native dialog blocks while it is open (as AccountTests
            // adds them)
            if (iGUI.iGUIRoot.instance == null)
                new GameObject("iGUIRoot").AddComponent<iGUI.iGUIRoot>().guiSkin = ScriptableObject.CreateInstance<GUISkin>();
            if (UnityEngine.EventSystems.EventSystem.current == null)
                new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        }

        public async Task DisposeAsync()
        {
            Environment.SetEnvironmentVariable(SaveFolder, null);
            await opened.CloseAsync();
            Directory.Delete(folder, true);
        }

        T Frames<T>(Task<T> task)
        {
            for (int i = 0; i < 3000 && !task.IsCompleted; i++, System.Threading.Thread.Sleep(5))
                viewer.Frames(1);
            Assert.True(task.IsCompleted, "the viewer did not finish the export");
            return task.Result;
        }

        /// <summary>Issues as the create mode hands them to the tracker, numbered as the sync leaves them (a cloud
        /// project's issue has no number before), with the links the QR popup makes for them.</summary>
        async Task<List<(Marker, string)>> Issues(params string[] titles)
        {
            var issues = new List<(Marker, string)>();
            foreach (var title in titles)
            {
                var (res, issue) = await viewer::Markers2.Instance.UserFinishedMarkerCreation(System.Threading.CancellationToken.None, new viewer::Markers2.IssueCreateData
                {
                    templateDataNN = viewer::GeneralHelper.CreateNN(new viewer::IssueTemplateData(title)).Value,
                    issueScreenshot = new V.SnapshotAndPreview(new V.LocalTexture(new Texture2D(64, 48))),
                    issuePos = new UnityEngine.Vector3(0, 0, 0),
                });
                Assert.Equal(Result.OK, res);
                var marker = Marker.api.GetLoaded(issue.data.GUID);
                marker.from(new SMarker { id = 101 + issues.Count }, true); // the number the server gives it when it syncs
                issues.Add((marker, viewer::DeepLinksManager.IssueTracker.BuildLinkToIssue(marker, viewer::DeepLinksManager.LinkType.QrA4)));
            }
            return issues;
        }

        /// <summary>The pages' content streams of a written PDF.</summary>
        internal static List<string> Pages(string file)
        {
            var pdf = File.ReadAllText(file, System.Text.Encoding.GetEncoding(28591));
            Assert.StartsWith("%PDF-", pdf);
            var count = int.Parse(System.Text.RegularExpressions.Regex.Match(pdf, @"/Type /Pages /Count (\d+)").Groups[1].Value);
            var pages = System.Text.RegularExpressions.Regex.Matches(pdf, @"stream\n(.*?)\nendstream", System.Text.RegularExpressions.RegexOptions.Singleline)
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(count, pages.Count);
            return pages;
        }

        /// <summary>The QR's modules as a page draws them (its black rects of one module's height), against the code
        /// QRCoder makes for the link: equal outside the icon in its middle.</summary>
        internal static void AssertCode(string page, string url)
        {
            var rects = System.Text.RegularExpressions.Regex.Matches(page, @"([-\d.]+) ([-\d.]+) ([-\d.]+) ([-\d.]+) re f")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();
            var matrix = QRCoder.QRCodeGenerator.GenerateQrCode(new QRCoder.PayloadGenerator.Url(url), QRCoder.QRCodeGenerator.ECCLevel.M).ModuleMatrix;
            int n = matrix.Count - 8;
            var module = rects.GroupBy(r => Math.Round(r[3], 2)).OrderByDescending(g => g.Count()).First().ToList();
            float left = module.Min(r => r[0]), bottom = module.Min(r => r[1]), size = (module.Max(r => r[0] + r[2]) - left) / n;
            Assert.Equal(size, module[0][3], 2);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    if (Math.Abs(x - (n - 1) / 2f) * size < 26 + size && Math.Abs(y - (n - 1) / 2f) * size < 26 + size)
                        continue; // the icon
                    float cx = left + (x + 0.5f) * size, cy = bottom + (n - y - 0.5f) * size;
                    Assert.True(matrix[y + 4][x + 4] == module.Any(r => cx > r[0] && cx < r[0] + r[2] && cy > r[1] && cy < r[1] + r[3]), $"module {x},{y}");
                }
        }

        [Fact]
        public async Task Issues_exported_as_QR_codes_get_a_page_each_with_their_title_id_and_code()
        {
            Assert.True(viewer::QR.QrCodesHelper.IsQrCodesAvailable);
            var issues = await Issues("Door missing", "Leak (roof)");
            Environment.SetEnvironmentVariable(SaveFolder, folder);

            var res = Frames(viewer::QR.QrCodesPdfExportHandler.Export(issues, viewer::QR.QrPdfLayout.IssueA4));

            Assert.True(res.IsOk, res.ToString());
            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.StartsWith("A4_QR_", Path.GetFileName(file)); // several issues: the layout and the time
            var pages = Pages(file);
            Assert.Equal(2, pages.Count);
            for (int i = 0; i < 2; i++)
            {
                var (issue, url) = issues[i];
                Assert.Contains("(" + issue.Title.Replace("(", "\\(").Replace(")", "\\)") + ") Tj", pages[i]);
                Assert.Matches(@"\( +" + issue.Id + @"\) Tj", pages[i]); // its field's value, spaced past the name
                AssertCode(pages[i], url);
            }
        }

        [Fact]
        public async Task A_single_issues_sticker_is_named_after_it_with_its_number_over_its_code_on_a_square_page()
        {
            var issues = await Issues("Door/frame missing");
            Environment.SetEnvironmentVariable(SaveFolder, folder);

            var res = Frames(viewer::QR.QrCodesPdfExportHandler.Export(issues, viewer::QR.QrPdfLayout.IssueSticker));

            Assert.True(res.IsOk, res.ToString());
            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.Equal("Door_frame missing_sticker_QR.pdf", Path.GetFileName(file)); // the name made fit for a file
            Assert.Contains("/MediaBox [0 0 595.276 595.276]", File.ReadAllText(file));
            var page = Assert.Single(Pages(file));
            Assert.Matches(@"\(\S* " + issues[0].Item1.Id + @"\) Tj", page);
            AssertCode(page, issues[0].Item2);
        }

        /// <summary>A field's name and its value, each drawn in a box shrunk to its text, keep the top they
        /// were given: both on the field's line.</summary>
        [Fact]
        public async Task A_fields_name_and_value_are_drawn_on_one_line()
        {
            var issues = await Issues("Gap");
            Environment.SetEnvironmentVariable(SaveFolder, folder);

            var res = Frames(viewer::QR.QrCodesPdfExportHandler.Export(issues, viewer::QR.QrPdfLayout.IssueA4));

            Assert.True(res.IsOk, res.ToString());
            var page = Assert.Single(Pages(Assert.Single(Directory.GetFiles(folder))));
            var texts = System.Text.RegularExpressions.Regex.Matches(page, @"([-\d.]+) Td \((.*?)\) Tj")
                .Cast<System.Text.RegularExpressions.Match>().ToList();
            int value = texts.FindIndex(m => System.Text.RegularExpressions.Regex.IsMatch(m.Groups[2].Value, @"^ +" + issues[0].Item1.Id + "$"));
            Assert.True(value > 0, page);
            Assert.Equal(texts[value - 1].Groups[1].Value, texts[value].Groups[1].Value); // the id's name before it
        }

        [Fact]
        public async Task A_cancelled_save_dialog_writes_nothing_and_an_empty_export_asks_for_no_file()
        {
            var issues = await Issues("Crack");
            Environment.SetEnvironmentVariable(SaveFolder, null); // the user closes the dialog

            var res = Frames(viewer::QR.QrCodesPdfExportHandler.Export(issues, viewer::QR.QrPdfLayout.IssueA4));

            Assert.True(res.IsUserCancel, res.ToString());
            Assert.Empty(Directory.GetFiles(folder));
            Environment.SetEnvironmentVariable(SaveFolder, folder);
            res = Frames(viewer::QR.QrCodesPdfExportHandler.Export(new List<(Marker, string)>(), viewer::QR.QrPdfLayout.IssueA4));
            Assert.True(res.IsOk, res.ToString());
            Assert.Empty(Directory.GetFiles(folder));
        }
    }

    [Collection("Viewer")]
    public class QrExportOfObjectsTests : IDisposable
    {
        const string SaveFolder = "PCNATIVEDIALOGS_SAVE_FOLDER";
        readonly StartedViewer viewer;
        readonly string folder = Path.Combine(Path.GetTempPath(), "qr_" + Guid.NewGuid().ToString("N"));
        readonly Program.Tests.Importers.ImporterProject prj;

        /// <summary>A project with its scene (ViewerProject.OpenFully: Wall at x 0..1, Slab at x 2..3) opened as a cloud
        /// project's cache (QR codes link to a cloud project's pages).</summary>
        public QrExportOfObjectsTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            prj = ViewerProject.Write();
            var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath, bucket: "qr-objects");
            if (!res.IsOk)
            {
                ViewerProject.CloseFully(viewer);
                prj.Dispose();
                Assert.True(res.IsOk, res.ToString());
            }
            Directory.CreateDirectory(folder);
            if (iGUI.iGUIRoot.instance == null)
                new GameObject("iGUIRoot").AddComponent<iGUI.iGUIRoot>().guiSkin = ScriptableObject.CreateInstance<GUISkin>();
            if (UnityEngine.EventSystems.EventSystem.current == null)
                new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SaveFolder, null);
            ViewerProject.CloseFully(viewer);
            prj.Dispose();
            Directory.Delete(folder, true);
        }

        static ralveto.Project.Props5.EntityID Picked(float x)
        {
            Assert.True(viewer::Clicks3DHelperShared.GetHitByRay(new Ray(new UnityEngine.Vector3(x, 0.5f, -5), UnityEngine.Vector3.forward), out var hit));
            return viewer::SceneBuilder.Instance.TreeModel.EntityIDbyObj((viewer::SceneBuilder.Obj)hit.sceneObj, viewer::SelectionResolver.SelectionResolutionType.LastObject);
        }

        /// <summary>The objects' context menu opens the QR popup for them (its view has a toggle per camera option, as
        /// the scene's); its save button exports (A4 is its default); the popup after it.</summary>
        bool SaveFromPopup(params ralveto.Project.Props5.EntityID[] objects)
        {
            var popup = viewer::QR.LinkToObjectPopup.Instance;
            var view = (viewer::QR.LinkToObjectPopupView)typeof(viewer::QR.LinkToObjectPopup).GetField("view", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup);
            var options = view.objectViewOptions;
            view.objectViewOptions = ((viewer::DeepLinksManager.ObjectCommand.CameraType[])Enum.GetValues(typeof(viewer::DeepLinksManager.ObjectCommand.CameraType)))
                .Select(type => new viewer::QR.LinkToObjectPopupView.ObjectViewOption { type = type, toggle = new GameObject(type.ToString()).AddComponent<viewer::ui6.ToggleButton6>() }).ToArray();
            try
            {
                popup.Open(objects.ToList());
                if (!popup.IsActive)
                    return false;
                view.ButtonOk.onClick.Invoke();
                // until the file is written whole, and the export's last steps after it
                for (int i = 0; i < 3000 && !Directory.GetFiles(folder).Any(f => File.ReadAllText(f).EndsWith("%%EOF\n")); i++, System.Threading.Thread.Sleep(5))
                    viewer.Frames(1);
                viewer.Frames(10);
                return true;
            }
            finally
            {
                foreach (var option in view.objectViewOptions)
                    UnityEngine.Object.Destroy(option.toggle.gameObject);
                view.objectViewOptions = options;
            }
        }

        [Fact]
        public void Objects_exported_as_QR_codes_get_a_page_each_with_their_name_the_project_and_their_code()
        {
            var wall = Picked(0.5f);
            var camera = V.UnityHelpersShared.CameraTransform;
            // the link the popup makes for one object seen from the current view (its default then)
            var link = viewer::DeepLinksManager.Object.BuildLinkToEntity(wall, new viewer::DeepLinksManager.ObjectCommand.LinkData(viewer::DeepLinksManager.LinkType.QrA4,
                viewer::DeepLinksManager.ObjectCommand.CameraType.CurrentView, true, false, new viewer::DeepLinksManager.ObjectCommand.CameraData(viewer::SceneBuilder.Handle.project, camera)));
            Environment.SetEnvironmentVariable(SaveFolder, folder);

            Assert.True(SaveFromPopup(wall));

            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.Equal("Wall_A4_QR.pdf", Path.GetFileName(file));
            var page = Assert.Single(QrExportTests.Pages(file));
            Assert.Contains("(Wall) Tj", page);
            Assert.Matches(@"\( +" + viewer::LoadedProject.Instance.Title + @"\) Tj", page); // its field's value, spaced past the name
            QrExportTests.AssertCode(page, link);
        }

        [Fact]
        public void Several_objects_get_a_page_each_linked_to_a_view_focused_on_each_and_too_many_are_refused()
        {
            var objects = new[] { Picked(0.5f), Picked(2.5f) };
            var model = viewer::SceneBuilder.Instance.TreeModel;
            // several objects: each link shows its object focused (the popup's default for several)
            var links = objects.Select(o =>
            {
                var focused = viewer::CameraFocusOnObjectShared.GetBestCameraPosition(model, o);
                return viewer::DeepLinksManager.Object.BuildLinkToEntity(o, new viewer::DeepLinksManager.ObjectCommand.LinkData(viewer::DeepLinksManager.LinkType.QrA4,
                    viewer::DeepLinksManager.ObjectCommand.CameraType.FocusOnObject, true, false, new viewer::DeepLinksManager.ObjectCommand.CameraData(viewer::SceneBuilder.Handle.project, focused.cameraPos, focused.cameraDir)));
            }).ToList();
            Environment.SetEnvironmentVariable(SaveFolder, folder);

            Assert.True(SaveFromPopup(objects));

            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.StartsWith("A4_QR_", Path.GetFileName(file)); // the layout and the time
            var pages = QrExportTests.Pages(file);
            Assert.Equal(2, pages.Count);
            Assert.Contains("(Wall) Tj", pages[0]);
            Assert.Contains("(Slab) Tj", pages[1]);
            for (int i = 0; i < 2; i++)
                QrExportTests.AssertCode(pages[i], links[i]);

            // more than the popup takes: it does not open, the user is told the limit, nothing is written
            File.Delete(file);
            var features = viewer::application.logic.FeaturesController.Instance;
            var state = features.CurrentState;
            Assert.False(SaveFromPopup(Enumerable.Repeat(objects[0], 1001).ToArray()));
            var box = V.SingletonShared<viewer::IMessageBoxPopup>.Instance;
            try
            {
                Assert.Equal(viewer::application.logic.ScreensEnum.MEASSAGE_BOX, features.CurrentState);
                Assert.Contains("TooMuchObjects", ((viewer::EventedProperty<string>)box.GetType().GetField("Message", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box)).Value);
            }
            finally { box.ApplyDecision(viewer::@async.UserDecisionEnum.USER_DECISION_1); } // its OK
            Assert.Equal(state, features.CurrentState);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }

    [Collection(Program.Tests.Core.SignedInUserCollection.Name)]
    public class SettingsExportImportTests : IDisposable
    {
        const string User = "settings-user@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly ServerNode region;

        public SettingsExportImportTests()
        {
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Settings User");
            server.AddUser("other@example.com", Password, "Other User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
            region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
        }

        public void Dispose()
        {
            // only a signed-in user: signed out, the request goes to the last server the core used (a dead one), and its
            // retries outlive the wait and sign out a later test's user
            if (UserInfo.IsLogin)
                RevisionControl.RequestLogoutAsync(Ctx()).Wait(5000);
            server.Dispose();
        }

        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("SettingsExportImportTests");

        /// <summary>A cloud project the user made, as the project list gives it to the screens (CloudProjectsLoader).</summary>
        ProjectWrapper CloudProject(string title, string owner = User)
        {
            using (var web = new WebClient())
            {
                JToken Post(string route, NameValueCollection form) =>
                    JObject.Parse(System.Text.Encoding.UTF8.GetString(web.UploadValues(server.BaseUrl + CloudServer.CloudServer.ApiPrefix + route, form)))["data"];
                var ticket = (string)Post("auth/issue", new NameValueCollection { ["login"] = owner, ["password"] = Password })["token"]["key"];
                var uuid = (string)Post("project/create", new NameValueCollection { ["title"] = title, ["ticket"] = ticket })["uuid"];
                var item = (RevisionControl.ProjectItem)FormatterServices.GetUninitializedObject(typeof(RevisionControl.ProjectItem));
                foreach (var (name, value) in new (string, object)[] { ("Title", title), ("CloudUUID", uuid), ("Reference", new ralveto.ProjectReference(uuid, null)) })
                    typeof(RevisionControl.ProjectItem).GetProperty(name).SetValue(item, value);
                return new ProjectWrapper(item);
            }
        }

        /// <summary>The transfer screen's run: rights loaded for the targets, then the checked options sent.</summary>
        static async Task<(ResultInfo, List<TransferSettings.Responce>)> Transfer(ProjectWrapper source, ProjectWrapper[] targets, bool replace, params OptionType[] checkedOptions)
        {
            var options = new Options(false) { replaceExistingValuesInGeneralConflicts = replace };
            foreach (var option in checkedOptions)
                options.SetOption(option, true);
            options.SetSourceProject(source);
            options.SetTargetProjects(targets.ToList());
            var (shown, rights) = await TransferSettings.ShowAsync(Ctx(), source.Reference, options.targetProjects.ConvertAll(x => x.Uuid));
            Assert.True(shown.IsOk, shown.ToString());
            foreach (var target in options.targetProjects)
                target.Rights = rights.FirstOrDefault(r => r.UUID == target.Uuid) ?? target.Rights;
            return await TransferSettings.RequestAsync(Ctx(), source.Reference, TransferRequestHandler.GetRequestsForTargets(options));
        }

        [Fact]
        public async Task Project_settings_are_exported_to_another_project_and_imported_back()
        {
            var (signedIn, _, _, _) = await RevisionControl.LoginCommonAsync(Ctx(), User, Password.ToCharArray(), region, false);
            Assert.True(signedIn.IsOk, signedIn.ToString());
            ProjectWrapper tower = CloudProject("Tower"), hall = CloudProject("Hall");
            server.SetProjectSettings(tower.Uuid, "tags", "Fire", "Leak");
            server.SetProjectSettings(tower.Uuid, "stampsTemplates", "FS");
            server.SetProjectSettings(tower.Uuid, "viewpoints", "Entrance");
            server.SetProjectSettings(hall.Uuid, "tags", "Crack");

            // export from the opened Tower: its tags and stamps, kept beside the Hall's own
            var (exported, answers) = await Transfer(tower, new[] { hall }, false, OptionType.Tags, OptionType.StampTemplates);
            Assert.True(exported.IsOk, exported.ToString());
            Assert.Equal(hall.Uuid, answers.Single().UUID);
            Assert.Equal(new[] { "Crack", "Fire", "Leak" }, server.ProjectSettings(hall.Uuid, "tags"));
            Assert.Equal(new[] { "FS" }, server.ProjectSettings(hall.Uuid, "stampsTemplates"));
            Assert.Empty(server.ProjectSettings(hall.Uuid, "viewpoints")); // not checked

            // import into the opened Tower from the Hall, existing values replaced: its viewpoints replace the Tower's,
            // tags (no conflict setting) join them
            server.SetProjectSettings(hall.Uuid, "viewpoints", "Lobby");
            var (imported, _) = await Transfer(hall, new[] { tower }, true, OptionType.Tags, OptionType.Viewpoints);
            Assert.True(imported.IsOk, imported.ToString());
            Assert.Equal(new[] { "Lobby" }, server.ProjectSettings(tower.Uuid, "viewpoints"));
            Assert.Equal(new[] { "Fire", "Leak", "Crack" }, server.ProjectSettings(tower.Uuid, "tags"));
        }

        [Fact]
        public async Task A_project_the_user_may_not_change_gets_nothing()
        {
            var (signedIn, _, _, _) = await RevisionControl.LoginCommonAsync(Ctx(), User, Password.ToCharArray(), region, false);
            Assert.True(signedIn.IsOk, signedIn.ToString());
            ProjectWrapper tower = CloudProject("Tower"), others = CloudProject("Others'", "other@example.com");
            server.SetProjectSettings(tower.Uuid, "tags", "Fire");

            var (res, answers) = await Transfer(tower, new[] { others }, false, OptionType.Tags);

            Assert.True(res.IsOk, res.ToString());
            Assert.Equal(TransferSettings.Responce.Right.DENY, answers.Single().Tags);
            Assert.Equal(TransferSettings.Request.Act.NONE, TransferRequestHandler.GetRequestsForTargets(OptionsFor(tower, others)).Single().Tags);
            Assert.Empty(server.ProjectSettings(others.Uuid, "tags"));
        }

        static Options OptionsFor(ProjectWrapper source, ProjectWrapper target)
        {
            var options = new Options(true);
            options.SetSourceProject(source);
            options.SetTargetProjects(new List<ProjectWrapper> { target });
            return options;
        }
    }
}
