// Issue tracker, on the started viewer ("Viewer" collection):
//  - project: a local project opened as ProjectControl opens it (Marker.api.OpenProject with events, then
//    UpdateAndOpenProject for a fresh cache, then LoadedProject.SetLoaded, which hands the markers to
//    Markers2.OpenedProject and the stamps to Stamps). Markers need a signed-in user or the consolidated build
//    (MarkerAPI.IsEnable); these tests run as the consolidated build does, as Core/IssuesTests do.
//  - create: the create mode's result as SceneScreenLogic.CreateIssue_Done hands it to
//    Markers2.UserFinishedMarkerCreation (the stamp's template, the markups over the screenshot, the camera and
//    place). Its 3D place and bound object are taken only with a 3D scene loaded (SceneBuilder.Instance), which
//    a project without a scene has not; IssueTrackerSceneTests makes one at an object of a fully opened project
//    (ViewerProject.OpenFully), the object clicked and the pin placed as the create mode places it.
//  - filter and sort: the list's IssueFilteringHost (Markers2 refilters on its change) and its MarkerComparerBase.
//  - edit: the issue card's fields (IssueTitleSingleInfo, IssuePrioritySingleEditableInfo, IssueStatusSingleInfo)
//    with an editor that answers as the user does; a stamp's abbreviation (StampTemplateAbrSingleEditableInfo)
//    is required and unique.
//  - export: IssuesExporter.Export to the viewer's own issue file and to BCF.
//  - RFI: the create-RFI dialog's model (CreateNewRFIModel) refuses an empty subject or question; off line the
//    RFI dialogs get no rights. (On a cloud project connected to Procore: IssueRfiTests.)
//  - status mapping: the custom status mapping popup opens for an entry of no known issue type.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using vim;
using Xunit;
using V = viewer::aux;
using Markers2 = viewer::Markers2;
using MarkerComponent = viewer::MarkerComponent;
using Filtering = viewer::issue.filter.IssueFilteringHost;
using RuleType = viewer::issue.filter.IssueFilterRuleType;
using SortingType = viewer::issue.sorting.SortingType;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public partial class IssueTrackerTests : IAsyncLifetime
    {
        readonly StartedViewer viewer;
        readonly string tmp = Path.Combine(Path.GetTempPath(), "issue-tracker-" + Guid.NewGuid().ToString("N"));
        Project project;
        bool consolidated;

        public IssueTrackerTests(StartedViewer viewer) => this.viewer = viewer;

        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("IssueTrackerTests");

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(tmp);
            consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true;
            project = Project.OpenOrCreate(ProjectReference.MakeFilePath("P_" + Guid.NewGuid().ToString("N").Substring(0, 12)), null);
            var rev = project.initProjectV4("Tower", null, default);
            project.Prj4_SelectRevisonById(rev.id, false); // as the viewer's open selects it (the project is the user's open one)
            project.GetRevisionParamsLocal(null);
            var args = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate)
                res = await Marker.api.UpdateAndOpenProject(Ctx(), args);
            Assert.True(res.IsOk, res.ToString());
            Assert.True(Marker.api.Presets.Add(new List<MarkerPreset> { new MarkerPreset(MarkerPreset.NodeRole.Node, "Fire stop missing") { StampAbbr = "FS" },
                new MarkerPreset(MarkerPreset.NodeRole.Node, "Wall damaged") { StampAbbr = "WD" } }));
            viewer::LoadedProject.SetLoaded(project);
        }

        public async Task DisposeAsync()
        {
            await viewer::LoadedProject.ResetIfLoaded();
            Marker.api.CloseProject();
            var dir = Path.Combine(Path.GetDirectoryName(project.ProjectPath), Path.GetFileNameWithoutExtension(project.ProjectPath));
            project.Dispose();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (File.Exists(project.ProjectPath)) File.Delete(project.ProjectPath);
            Directory.Delete(tmp, true);
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
        }

        internal static Task<(Result, MarkerComponent)> Create(viewer::IssueTemplateData template, UnityEngine.Vector3 at, params vim.Marker.Markup[] markups)
        {
            var camera = new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective,
                new vim.Vector3(at.x, at.y, at.z - 8), new vim.Vector3(0, 0, 1), new vim.Vector3(0, 1, 0), 60, 3);
            return Markers2.Instance.UserFinishedMarkerCreation(CancellationToken.None, new Markers2.IssueCreateData
            {
                templateDataNN = viewer::GeneralHelper.CreateNN(template).Value,
                issueScreenshot = new V.SnapshotAndPreview(new V.LocalTexture(new UnityEngine.Texture2D(64, 48))),
                issuePos = at,
                markups = V.MarkupHelper.ConvertMarkupsForIssueSave(markups.Select(m => (viewer::markup.IRawData)new viewer::markup.RawArrowMarkupData(m)).ToList()),
                sceneCameraTransform = camera,
            });
        }

        internal static vim.Marker.Markup Arrow() => new vim.Marker.Markup(vim.Marker.MarkupType.Arrow, null, null, new vim.Marker.MarkupStroke(0xff0000, 2, 0), null,
            new vim.Marker.MarkupArrow(new vim.Marker.Vector2(new vim.Vector2(0.2f, 0.2f)), new vim.Marker.Vector2(new vim.Vector2(0.5f, 0.6f)), 1, 0, 1), null);

        /// <summary>The card's field editor: it takes what the field hands it; the user answers later.</summary>
        sealed class Editor<T> : viewer::info.IFieldEditorController<T>
        {
            public T Data;
            public bool IsOpen { get; private set; }
            public void Hide() => IsOpen = false;
            public void OpenEdit(string title, T data, UnityEngine.RectTransform sourceTransform) { Data = data; IsOpen = true; }
        }

        static Editor<TEdit> Edit<TView, TEdit, TResult>(viewer::info.BaseEditInfoField<TView, TEdit, TResult> field) where TView : viewer::info.IssueInfoData.IHasBaseView
        {
            var editor = new Editor<TEdit>();
            field.AttachEditor(editor);
            field.GetData().baseData.EditHandler(null); // the field's edit button
            Assert.True(editor.IsOpen);
            return editor;
        }

        static MarkerComponent[] Sorted(Filtering host) => Markers2.Instance.issues.OrderBy(i => i, host.markerComparer).ToArray();

        [Fact]
        public async Task An_issue_created_with_a_stamp_and_a_markup_is_stored_and_listed()
        {
            var template = V.LSingleton<viewer::Stamps>.Instance.GetStampByABR("FS").CreateIssueTemplate().nn;
            var (res, issue) = await Create(template, new UnityEngine.Vector3(4, 1, 2), Arrow());

            Assert.Equal(Result.OK, res);
            Assert.Contains(issue, Markers2.Instance.issues);
            Assert.True(issue.IsPassedFilter.Value);
            Assert.Same(issue, UnityEngine.Object.FindObjectOfType<viewer::GUIMarkers>().markersList.selectedIssue); // the list opens it
            var stored = Marker.api.GetLoaded(issue.data.GUID);
            Assert.Equal("Fire stop missing", stored.Title);
            Assert.Equal("FS", stored.StampAbbr);
            Assert.Equal(vim.Marker.MarkupType.Arrow, Assert.Single(stored.Markups).type);
            Assert.Contains(stored.Reporter, stored.Watchers);
        }

        [Fact]
        public void A_stamps_abbreviation_must_be_filled_and_free_and_is_kept_upper_case()
        {
            var stamps = V.LSingleton<viewer::Stamps>.Instance;
            var stamp = stamps.GetStampByABR("FS").vimStampData;
            var field = new viewer::info.StampTemplateAbrSingleEditableInfo(stamp, null, stamps);

            Edit(field).Data.OnReturn(" : "); // nothing left once trimmed
            Edit(field).Data.OnReturn("wd"); // another stamp's
            Assert.Equal("FS", Marker.api.Presets.GetLoaded(stamp.GUID).StampAbbr);
            Edit(field).Data.OnReturn(" fsm:");
            Assert.Equal("FSM", Marker.api.Presets.GetLoaded(stamp.GUID).StampAbbr);
        }

        [Fact]
        public void The_tags_editor_offers_no_new_tag_row_to_a_user_without_the_right_to_add()
        {
            var tags = new viewer::info.GUIMarkerEditTags6.Model(null);
            tags.Refresh(new viewer::info.IssueInfoData.TagsEdit { allTags = new[] { "Roof" }, selected = new string[0] }, "New");

            Assert.False(tags.IsNewTagVisible);
            Assert.Equal(1, tags.VisiblePresenterCount);
        }

        [Fact]
        public async Task The_list_is_filtered_by_status_type_and_date_and_sorted_by_title_and_status()
        {
            foreach (var title in new[] { "Leak 10", "Crack", "Leak 2" })
                await Create(new viewer::IssueTemplateData(title), UnityEngine.Vector3.zero);
            var crack = Markers2.Instance.issues.Single(i => i.data.Title == "Crack");
            var statuses = viewer::CustomStatusHelper.GetCustomStatuses((vim.Marker.CustomWorkflow?)viewer::CustomStatusHelper.GetStandardCustomWorkflow()).Select(st => st.Name).ToList();
            var host = Filtering.Instance;
            try
            {
                // the list opens on the current (not done) issues: a closed one leaves it
                Assert.Equal(3, Markers2.Instance.CountIssuesPassedFilter());
                var leak = Markers2.Instance.issues.Single(i => i.data.Title == "Leak 2");
                viewer::MarkersHelperShared.ChangeStatus(leak.data, statuses.Last());
                viewer.Frames(2);
                Assert.False(leak.IsPassedFilter.Value);
                viewer::MarkersHelperShared.ChangeStatus(crack.data, statuses[1]);
                host.ToggleListFilterSingleElement(RuleType.ByCustomStatus, statuses[1]);
                Assert.Equal(new[] { crack }, Markers2.Instance.issues.Where(i => i.IsPassedFilter.Value));
                host.ClearFilter(RuleType.ByCustomStatus);
                Assert.Equal(2, Markers2.Instance.CountIssuesPassedFilter());

                // by the workflow's issue type: Crack made a clash, the standard issues' filter leaves it out
                viewer::MarkersHelperShared.ChangeType(crack.data, Marker.api.Custom.TypeNavisworksClash.Name);
                host.ToggleListFilterSingleElement(RuleType.ByCustomType, viewer::CustomStatusHelper.StandardCustomType.Name);
                Assert.Equal(new[] { "Leak 10" }, Markers2.Instance.issues.Where(i => i.IsPassedFilter.Value).Select(i => i.data.Title));
                host.ToggleListFilterSingleElement(RuleType.ByCustomType, Marker.api.Custom.TypeNavisworksClash.Name);
                Assert.Equal(2, Markers2.Instance.CountIssuesPassedFilter());
                host.ClearFilter(RuleType.ByCustomType);
                viewer::MarkersHelperShared.ChangeType(crack.data, viewer::CustomStatusHelper.StandardCustomType.Name);

                // created after today: none; on or before today: all
                host.SetFilterByDate(RuleType.ByCreatedDate, new viewer::Date.Filter.MoreCustomRule(new viewer::Date.AbsoluteDateData(DateTime.Today)));
                Assert.Equal(0, Markers2.Instance.CountIssuesPassedFilter());
                host.SetFilterByDate(RuleType.ByCreatedDate, new viewer::Date.Filter.LessOrEqualCustomRule(new viewer::Date.AbsoluteDateData(DateTime.Today)));
                Assert.Equal(2, Markers2.Instance.CountIssuesPassedFilter());
                host.ClearFilter(RuleType.ByCreatedDate);

                host.SetPrimarySortingType(SortingType.Title);
                host.SetPrimarySortingAscending(true);
                Assert.Equal(new[] { "Crack", "Leak 2", "Leak 10" }, Sorted(host).Select(i => i.data.Title));
                host.SetPrimarySortingType(SortingType.Status);
                host.SetPrimarySortingAscending(false);
                Assert.Equal(new[] { "Leak 2", "Crack", "Leak 10" }, Sorted(host).Select(i => i.data.Title));
            }
            finally
            {
                host.ResetToALLIssues();
            }
        }

        [Fact]
        public void A_saved_type_filter_migrates_to_the_issue_types_it_chose()
        {
            // a preset saved before the type filter split: its type rule (ByType2) in OR mode
            static Dictionary<RuleType, viewer::issue.filter.FilteringRule> Migrate(params string[] ids) => viewer::issue.filter.IssueFiltersHelper.CreateLocalRulesFromApi(
                new List<vim.MarkerFilterPreset.Rule> { new vim.MarkerFilterPreset.Rule { RuleType = (int)RuleType.ByType2, FilterSet = 1, Items = ids.ToList() } });

            Assert.Equal(new[] { "Regular" }, Migrate("Regular", "Stamp")[RuleType.ByType3].ids);
            Assert.False(Migrate().ContainsKey(RuleType.ByType3)); // an empty one keeps clashes listed
        }

        [Fact]
        public async Task The_cards_fields_change_the_stored_issue()
        {
            var (_, issue) = await Create(new viewer::IssueTemplateData("Leak"), UnityEngine.Vector3.zero);

            Edit(new viewer::info.IssueTitleSingleInfo(issue)).Data.OnReturn("Leak at riser 3");
            Edit(new viewer::info.IssuePrioritySingleEditableInfo(issue)).Data.OnReturn(new viewer::RefNullable<vim.Marker.PriorityEnum>(vim.Marker.PriorityEnum.Critical));
            var status = Edit(new viewer::info.IssueStatusSingleInfo(issue));
            var closing = status.Data.availableStatuses.Last().Name;
            status.Data.OnReturn(closing);
            // a cancelled edit changes nothing
            Edit(new viewer::info.IssuePrioritySingleEditableInfo(issue)).Data.OnCancel();

            var stored = Marker.api.GetLoaded(issue.data.GUID);
            Assert.Equal("Leak at riser 3", stored.Title);
            Assert.Equal(vim.Marker.PriorityEnum.Critical, stored.Priority);
            Assert.Equal(closing, stored.CustomStatusName);
        }

        [Fact]
        public async Task A_clash_issues_level_list_follows_a_new_level_of_its_clash()
        {
            var (_, issue) = await Create(new viewer::IssueTemplateData("Pipe through beam"), UnityEngine.Vector3.zero);
            vim.Marker.RClash Clash(string level) => new vim.Marker.RClash(new vim.SMarker.RClash { Name = "Pipe through beam", test = "Pipes vs beams",
                GUID = Guid.Empty, testGUID = Guid.Empty, items = new List<vim.SMarker.RClashItem> { new vim.SMarker.RClashItem { Level = level } } });
            issue.data.rclash = Clash("Level 1");
            Marker.api.Change(issue.data);
            viewer.Frames(2);
            var field = new viewer::info.IssueLevelListSingleInfo(issue, null, null);
            Assert.Equal(new[] { "Level 1" }, field.GetData().Elements);
            // the open card hands every issue change to its fields, as SingleIssueInfoContainer does
            viewer::Markers2.MarkersChanged toCard = (changes, _) => ((viewer::info.IRespondToIssueFieldChange)field).HandleFieldChanged(changes);
            Markers2.Instance.OnMarkersChanged += toCard;
            try
            {
                issue.data.rclash = Clash("Level 2"); // the clash test run again finds the pair a level up
                Marker.api.Change(issue.data);
                viewer.Frames(2);
                Assert.Equal("Level 2", Marker.api.GetLoaded(issue.data.GUID).rclash.Items[0].Level); // stored
                Assert.Equal(new[] { "Level 2" }, field.GetData().Elements);
            }
            finally { Markers2.Instance.OnMarkersChanged -= toCard; }
        }

        [Fact]
        public async Task The_list_is_exported_to_the_viewers_issue_file_and_to_BCF()
        {
            await Create(new viewer::IssueTemplateData("Leak"), UnityEngine.Vector3.zero);
            await Create(new viewer::IssueTemplateData("Crack"), UnityEngine.Vector3.zero);
            var markers = Markers2.Instance.issues.Select(i => i.data).ToList();
            var file = Path.Combine(tmp, "issues." + viewer::IssuesExporter.EvvirelExt);
            var bcf = Path.Combine(tmp, "issues." + viewer::IssuesExporter.Bcf21Ext);

            await viewer::IssuesExporter.Export(file, markers, false);
            // a project without a 3D scene writes BCF without asking to load one
            await viewer::IssuesExporter.Export(bcf, markers, false);

            using (var back = MarkerAPI.vimmrk.Open(file))
                Assert.Equal(new[] { "Crack", "Leak" }, back.Load().Select(m => m.title).OrderBy(t => t));
            using (var zip = System.IO.Compression.ZipFile.OpenRead(bcf))
                Assert.Equal(2, zip.Entries.Count(e => e.Name == "markup.bcf"));
        }

        [Fact]
        public void Generating_QR_codes_opened_a_second_time_ends_once_on_Done()
        {
            var issues = UnityEngine.Object.FindObjectOfType<viewer::GUIMarkers>();
            var list = issues.markersList;
            var panels = IssueTrackerModesTests.Part<UnityEngine.Component>(issues, "panelsToolbar").gameObject;
            var panelsWas = panels.activeSelf;
            var bar = IssueTrackerModesTests.Part<object>(list, "generateQrCodesSelectBar");
            UnityEngine.UI.Button Button(string name) => (UnityEngine.UI.Button)bar.GetType().GetField(name).GetValue(bar);
            // the toolbar's Generate QR codes entry, as GUIMarkers handles it
            void Open() => typeof(viewer::GUIMarkers).GetMethod("ShowGenerateQrCodesView", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(issues, null);
            int done = 0;
            Action count = () => done++;
            list.OnGenerateQrCodesDone += count;
            try
            {
                Open();
                Button("cancelButton").onClick.Invoke();
                Open();
                Button("doneButton").onClick.Invoke();
                Assert.Equal(2, done); // once for Cancel, once for Done
                Assert.False(list.IsInGenerateQrCodesMode());
            }
            finally
            {
                list.OnGenerateQrCodesDone -= count;
                list.HideCurrentMode();
                panels.SetActive(panelsWas);
            }
        }

        [Fact]
        public async Task Issues_without_a_deadline_sort_after_dated_ones_and_first_when_descending()
        {
            foreach (var title in new[] { "Leak", "Crack", "Gap" })
                await Create(new viewer::IssueTemplateData(title), UnityEngine.Vector3.zero);
            viewer::MarkersHelperShared.ChangeDeadline(Markers2.Instance.issues.Single(i => i.data.Title == "Crack").data, DateTime.UtcNow.Date.AddDays(9));
            viewer::MarkersHelperShared.ChangeDeadline(Markers2.Instance.issues.Single(i => i.data.Title == "Gap").data, DateTime.UtcNow.Date.AddDays(2));
            var host = Filtering.Instance;
            try
            {
                host.SetPrimarySortingType(SortingType.Deadline);
                host.SetPrimarySortingAscending(true);
                Assert.Equal(new[] { "Gap", "Crack", "Leak" }, Sorted(host).Select(i => i.data.Title));
                host.SetPrimarySortingAscending(false);
                Assert.Equal(new[] { "Leak", "Crack", "Gap" }, Sorted(host).Select(i => i.data.Title));
            }
            finally
            {
                host.ResetToALLIssues();
            }
        }

        [Fact]
        public async Task A_deleted_issue_no_longer_lists_against_the_document_it_linked()
        {
            var tracker = viewer::cde.DocIssuesTracker.Instance;
            var (_, issue) = await Create(new viewer::IssueTemplateData("Leak"), UnityEngine.Vector3.zero);
            // a document linked as the attach from the gallery links it (MarkersHelper.UserRequestedMarkerCDELinksAttach)
            issue.data.AddCDELink(project, "procore", "42", "Plan.pdf", "https://example.com/42");
            Marker.api.Change(issue.data, SMarkerOperation.Src.Regular);
            var doc = new viewer::cde.CDEId { provider = "procore", fileId = "42" };
            for (int i = 0; i < 200 && !tracker.Doc2Issues.ContainsKey(doc); i++, Thread.Sleep(5))
                viewer.Frames(1);
            Assert.True(tracker.Doc2Issues.ContainsKey(doc));

            Markers2.Instance.DeleteMarkers(new List<MarkerComponent> { issue });
            viewer.Frames(2);
            Assert.False(tracker.Doc2Issues.ContainsKey(doc));
        }

        [Fact]
        public async Task An_RFI_without_a_subject_or_question_is_refused_and_nothing_is_sent()
        {
            var (_, issue) = await Create(new viewer::IssueTemplateData("Leak"), UnityEngine.Vector3.zero);
            var model = new viewer::CreateNewRFIModel(new List<vim.Marker> { issue.data });
            var done = false;

            model.SendCreationRequest("", "Which sleeve?", () => done = true);
            Assert.True(model.IsAnErrorOccured.Value);
            Assert.Contains("subject", model.Message.Value);
            model.SendCreationRequest("Sleeve at riser 3", null, () => done = true);
            Assert.Contains("question", model.Message.Value);
            Assert.False(model.IsCreationRequestActive.Value);
            Assert.False(done);
        }

        async Task Settle(viewer::IGetEventedProperty<bool> busy)
        {
            for (int i = 0; i < 300 && busy.Value; i++)
            {
                viewer.Frames(1);
                await Task.Delay(50);
            }
            Assert.False(busy.Value);
        }

        [Fact]
        public async Task Without_the_cloud_the_RFI_dialogs_get_no_rights_and_creating_one_fails()
        {
            var (_, issue) = await Create(new viewer::IssueTemplateData("Leak"), UnityEngine.Vector3.zero);
            var issues = new List<vim.Marker> { issue.data };
            // off line: the viewer's last connection check failed
            var connected = typeof(amazon.lib.Web).GetProperty("IsConnected").GetSetMethod(true);
            var was = amazon.lib.Web.IsConnected;
            connected.Invoke(null, new object[] { (bool?)false });
            try
            {
                var create = new viewer::CreateNewRFIModel(issues);
                var elevate = new viewer::ElevateToRFIModel(issues, null);

                create.SendRightRequest();
                elevate.SendRightRequest();
                await Settle(create.IsBackgroundProcessActive);
                await Settle(elevate.IsBackgroundProcessActive);
                Assert.False(create.IsAccessAllowed.Value);
                Assert.False(elevate.IsAccessAllowed.Value);
                Assert.StartsWith("Failed to retreive Procore rights", create.Message.Value);
                Assert.StartsWith("Failed to retreive Procore rights", elevate.Message.Value);
                Assert.Null(create.Managers.Value);

                // a filled request of a local project's issue is answered with the failure, and the dialog stays open
                var done = false;
                create.SendCreationRequest("Sleeve at riser 3", "Which sleeve size?", () => done = true);
                await Settle(create.IsCreationRequestActive);
                Assert.True(create.IsAnErrorOccured.Value);
                Assert.StartsWith("Failed to create RFI", create.Message.Value);
                Assert.False(done);
            }
            finally
            {
                connected.Invoke(null, new object[] { was });
            }
        }

        [Fact]
        public async Task A_Procore_detach_error_lists_only_the_issues_still_loaded()
        {
            var (_, issue) = await Create(new viewer::IssueTemplateData("Leak"), UnityEngine.Vector3.zero);
            MarkerError Error(Guid id) => new MarkerError(null, new ralveto.db.Notification { uuid = Guid.NewGuid().ToString() },
                new SMarkerOperation { code = SMarkerOperation.Code.Change, in_marker = new SMarker { GUID = id } });
            // the first error's issue is no longer loaded (deleted since)
            var errors = new viewer::messagesqueue.ProcoreDetachErrorAggregate(Error(Guid.NewGuid()));
            errors.AddError(Error(issue.data.GUID));
            Assert.Equal(new List<int> { issue.data.Id }, errors.GetAffectedIssueIds());
        }

        [Fact]
        public void The_status_mapping_popup_opens_for_an_entry_without_an_issue_type()
        {
            var popup = viewer::issue.status.CustomStatusMappingPopup.Instance;
            var cancel = (UnityEngine.UI.Button)typeof(viewer::issue.status.CustomStatusMappingPopup)
                .GetField("cancelButton", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(popup);
            var shown = 0;
            // an imported issue whose type the project doesn't know
            var entries = new[]
            {
                new viewer::IPlatformSpecific.CustomStatusMapping(null, null, string.Empty, new[] { "Open" }),
            };
            var result = ViewerProject.Run(viewer, () => popup.ShowAsync(Ctx(), "Map", "Statuses", string.Empty, entries), 30,
                () => { if (popup.IsVisible && ++shown == 2) cancel.onClick.Invoke(); });
            Assert.Equal(2, shown);
            Assert.Null(result);
            Assert.False(popup.IsVisible);
        }
    }
}

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class IssueTrackerSceneTests : IDisposable
    {
        readonly StartedViewer viewer;
        readonly Program.Tests.Importers.ImporterProject prj;
        readonly Action cameraWas;

        public IssueTrackerSceneTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            prj = ViewerProject.Write();
            var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
            if (!res.IsOk)
            {
                ViewerProject.CloseFully(viewer);
                prj.Dispose();
                Assert.True(res.IsOk, res.ToString());
            }
            cameraWas = ViewerProject.CameraRig();
            // the scene's pin containers are live (the issues' and the stamps')
            var field = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            T part<T>(object owner, string name) => (T)owner.GetType().GetField(name, field).GetValue(owner);
            var stamps = part<viewer::SceneStamps>(Markers2.Instance, "stampsContainer");
            containers = new[] { part<UnityEngine.Transform>(Markers2.Instance, "issuesContainer"), stamps.transform, part<UnityEngine.Transform>(stamps, "stampContainerTransform") }
                .Where(c => !c.gameObject.activeSelf).ToArray();
            foreach (var c in containers)
                c.gameObject.SetActive(true);
            Assert.True(Marker.api.Presets.Add(new List<MarkerPreset> { new MarkerPreset(MarkerPreset.NodeRole.Node, "Fire stop missing") { StampAbbr = "FS" } }));
        }
        readonly UnityEngine.Transform[] containers;

        public void Dispose()
        {
            foreach (var c in containers)
                c.gameObject.SetActive(false);
            cameraWas();
            ViewerProject.CloseFully(viewer);
            prj.Dispose();
        }

        static void AssertNear(UnityEngine.Vector3 expected, UnityEngine.Vector3 actual) =>
            Assert.True(UnityEngine.Vector3.Distance(expected, actual) < 1e-3f, $"{expected} != {actual}");
        static void AssertNear(UnityEngine.Vector3 expected, vim.Vector3 actual) => AssertNear(expected, new UnityEngine.Vector3(actual.x, actual.y, actual.z));

        /// <summary>The create mode on the current view: its camera taken as it opens, the pin placed where the view's
        /// centre meets the scene (Position3DIssueMode), off the face met towards the camera; then done, as
        /// CreateIssue_Done hands it to the tracker, with the scene's selection and visual state.</summary>
        (Result, MarkerComponent) CreateInView()
        {
            var view = viewer::MarkersHelperShared.RaycastAndGetVimCameraTransform();
            var pin = viewer::MarkersHelperShared.GetIssuePositionByRay(V.UnityHelpersShared.GetCameraForwardRay().Value, 10);
            var template = V.LSingleton<viewer::Stamps>.Instance.GetStampByABR("FS").CreateIssueTemplate().nn;
            return ViewerProject.Run(viewer, async () =>
            {
                var selection = (await viewer::MarkersHelperShared.GetCurrentVisualOpsAndSelectionData(CancellationToken.None)).Value;
                return await Markers2.Instance.UserFinishedMarkerCreation(CancellationToken.None, new Markers2.IssueCreateData
                {
                    templateDataNN = viewer::GeneralHelper.CreateNN(template).Value,
                    issueScreenshot = new V.SnapshotAndPreview(new V.LocalTexture(new UnityEngine.Texture2D(64, 48))),
                    issuePos = pin,
                    markups = V.MarkupHelper.ConvertMarkupsForIssueSave(new List<viewer::markup.IRawData> { new viewer::markup.RawArrowMarkupData(IssueTrackerTests.Arrow()) }),
                    sceneCameraTransform = view,
                    visual_operations = selection.Item1,
                    selectionNames = selection.Item2,
                });
            });
        }

        [Fact]
        public void An_issue_made_at_a_picked_object_holds_its_element_and_the_view_with_its_stamp_and_markup()
        {
            var camera = UnityEngine.Camera.main.transform;
            ViewerProject.PlaceCamera(new UnityEngine.Vector3(0.5f, 0.5f, -5), UnityEngine.Vector3.forward, UnityEngine.Vector3.up);
            var model = viewer::SceneBuilder.Instance.TreeModel;
            // the user clicks the Wall, then makes an issue where the view's centre meets it
            Assert.True(viewer::Clicks3DHelperShared.GetHitByRay(new UnityEngine.Ray(camera.position, camera.forward), out var hit));
            var wall = model.EntityIDbyObj((viewer::SceneBuilder.Obj)hit.sceneObj, viewer::SelectionResolver.SelectionResolutionType.LastObject);
            viewer::Clicks3DHelper.Click(hit);
            var (res, issue) = CreateInView();
            Assert.Equal(Result.OK, res);
            var stored = Marker.api.GetLoaded(issue.data.GUID);
            Assert.Equal("FS", stored.StampAbbr);
            Assert.Equal(vim.Marker.MarkupType.Arrow, Assert.Single(stored.Markups).type);
            var element = Assert.Single(stored.selectionNames.Items);
            Assert.Equal("Wall", element.Name);
            Assert.Equal(new[] { wall }, element.Entities);
            Assert.NotNull(stored.bind3d); // the model part it lies in
            AssertNear(new UnityEngine.Vector3(0.5f, 0.5f, -5), stored.Camera.Position);
            AssertNear(new UnityEngine.Vector3(0.5f, 0.5f, -0.7f), stored.Camera.Target);

            // opened later from another place with nothing selected: the issue's camera (placed at once, before the
            // engine's frames go on from there) and its object come back
            var far = new UnityEngine.Vector3(9, 9, 9);
            ViewerProject.PlaceCamera(far, camera.forward, camera.up);
            viewer::Clicks3DHelperShared.ClickObjectOrUnselectAll(null);
            Assert.Equal(0, model.CountSelected);
            UnityEngine.Vector3? placed = null;
            var applied = ViewerProject.Run(viewer, () => viewer::MarkersHelperShared.SetViewFromMarkerAsync(CancellationToken.None, new viewer::issue.SetViewFromMarkerData
            {
                viewOptions = new viewer::issue.ApplyIssueView(viewer::issue.IssueCameraOptions.IMMEDIATELY, viewer::issue.IssueViewOptions.APPLY_ONLY_SELECTION),
            }, issue), eachFrame: () => placed ??= camera.position == far ? (UnityEngine.Vector3?)null : camera.position);
            Assert.Equal(Result.Ok, applied);
            AssertNear(new UnityEngine.Vector3(0.5f, 0.5f, -5), placed ?? camera.position);
            Assert.True(model.GetIsSelected(wall));
        }

        [Fact]
        public void An_issue_made_where_the_view_meets_nothing_and_nothing_is_selected_holds_no_element()
        {
            ViewerProject.PlaceCamera(new UnityEngine.Vector3(0.5f, 5, -5), UnityEngine.Vector3.forward, UnityEngine.Vector3.up); // above both objects

            var (res, issue) = CreateInView();

            Assert.Equal(Result.OK, res);
            var stored = Marker.api.GetLoaded(issue.data.GUID);
            Assert.Null(stored.bind3d); // no object around its pin nor in the camera's cone
            Assert.Empty(stored.selectionNames.Items);
            // its pin where the create mode puts it in empty space: 10 along the view
            AssertNear(new UnityEngine.Vector3(0.5f, 5, 5), stored.Camera.Target);
        }
    }
}
