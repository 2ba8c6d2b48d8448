// Shared helper: a local project written through 002 (048's OBJ import, then the scene
// processor 040 and the move to the viewer revision as the scheduler runs them, and two levels as 002 stores
// an exporter's levels), the open's scene step
// (OpenScene), and the whole open with its 3D load (OpenFully, closed by CloseFully). Ray picks read the file's
// triangles.
extern alias viewer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Program.Tests.Importers;
using UnityEngine;
using Xunit;

namespace Program.Tests.Viewer
{
    static class ViewerProject
    {
        /// <summary>Opens the project and its scene as OpenLocalProcess does (RevisionControl.OpenProject, the viewer
        /// revision as SelectRevisonAndLock picks it, ProjectOpener.openScene); the scene's result.</summary>
        public static amazon.lib.ResultInfo OpenScene(string path, out ralveto.Project project)
        {
            Consolidated();
            project = amazon.lib.RevisionControl.OpenProject(new ralveto.ProjectReference(path));
            project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Viewer), true);
            return viewer::ProjectOpener.Instance.openScene(project);
        }

        /// <summary>Two objects, Wall (a unit box at the origin) and Slab (one at x = 2), in a new local project.</summary>
        public static ImporterProject Write()
        {
            var file = Path.Combine(Path.GetTempPath(), "viewer_" + Guid.NewGuid().ToString("N") + ".obj");
            try
            {
                var prj = Program.Tests.Ifc.IfcProgramTests.ProjectWithElements(file);
                Consolidated();
                AddLevels(prj.Project.GetProjectReference().FilePath);
                WithIssueStore(prj);
                return prj;
            }
            finally { File.Delete(file); }
        }

        /// <summary>Four unit boxes in a new local project, written as Write writes two: Wall1 at the viewer's origin, Pipe1
        /// at x = 0.5 (through Wall1), Wall2 at x = 4 and Pipe2 at x = 6 (apart from it); the sets given saved in its issue
        /// store as the search set screen saves them (their references).</summary>
        public static ImporterProject WriteFour(vim.MarkerSearchSet[] sets, out ralveto.Project.Props5.Search.SetRef[] refs)
        {
            var file = Path.Combine(Path.GetTempPath(), "viewer_" + Guid.NewGuid().ToString("N") + ".obj");
            try
            {
                // the viewer's x is the model's mirrored, its z the model's -y
                File.WriteAllText(file, string.Concat(new[] { ("Wall1", 0.0), ("Pipe1", 0.5), ("Wall2", 4.0), ("Pipe2", 6.0) }.Select((o, i) =>
                    Program.Tests.Ifc.IfcProgramTests.Box(o.Item1, 8 * i, (-o.Item2 - 1, -1, 0), (-o.Item2, 0, 1)))));
                var prj = new ImporterProject(file);
                var (result, _, _) = ImportObjTests.Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                prj.ProcessAndMoveToViewer();
                ralveto.Project.Props5.Search.SetRef[] saved = null;
                WithIssueStore(prj, () =>
                {
                    var added = viewer::SSet.DataBridge.AddSearchSets(sets.ToList());
                    Assert.True(added.IsOk, added.ToString());
                    saved = sets.Select(vim.Marker.api.SearchSets.GetSetRef).ToArray();
                });
                refs = saved;
                return prj;
            }
            finally { File.Delete(file); }
        }

        /// <summary>The sheet screen's own view (its presenter's vector view), as the start's scene holds it.</summary>
        public static viewer::PDVFSheetView5 SheetView =>
            ((viewer::AnySheetPresenterUI)typeof(viewer::SheetFullViewScreen).GetField("presenterView", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(viewer::aux.Singleton<viewer::SheetFullViewScreen>.Instance)).pdvfView;

        /// <summary>PDF sheets of the given sizes (in points) added to the project's viewer revision under Plans, as
        /// SheetRenderTests adds them (Project.AddSheet), written as another app writes them (no document events of the
        /// viewer's); their UUIDs by name.</summary>
        public static Dictionary<string, string> AddSheets(string path, params (string name, int width, int height)[] sheets)
        {
            var files = Path.Combine(Path.GetTempPath(), "sheets_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(files);
            try
            {
                using var project = amazon.lib.RevisionControl.OpenProject(new ralveto.ProjectReference(path));
                project.DisableDocumentCache();
                project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Viewer), true);
                return sheets.ToDictionary(s => s.name, s =>
                {
                    var pdf = Path.Combine(files, s.name + ".pdf");
                    File.WriteAllText(pdf, $"%PDF-1.4\n1 0 obj << /Type /Page /MediaBox [0 0 {s.width} {s.height}] >> endobj\n%%EOF\n");
                    var thumb = Path.Combine(files, s.name + ".png");
                    File.WriteAllText(thumb, s.name);
                    var sheet = project.AddSheet(new List<string> { "Plans", s.name }, thumb, pdf, Path.Combine(files, s.name + "M.tmp"), ralveto.db.DocumentContentSubType.sheet_pdf, 0, 0, null, false);
                    Assert.NotNull(sheet);
                    return sheet.UUID;
                });
            }
            finally { Directory.Delete(files, true); }
        }

        /// <summary>The project's issue store given the local workflow, as the command line's open does (026
        /// ProjectManager), for the viewer without the hub; what is given is done while it is open.</summary>
        internal static void WithIssueStore(ImporterProject prj, Action opened = null)
        {
            Consolidated();
            var args = new vim.MarkerAPI.OpenProjectArgs { project = prj.Project };
            var res = vim.Marker.api.OpenProject(args);
            if (res.res == amazon.lib.Result.NeedsUpdate)
                res = vim.Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("UpdateAndOpenProject"), args).Result;
            Assert.True(res.IsOk, res.ToString());
            opened?.Invoke();
            vim.Marker.api.CloseProject();
        }

        /// <summary>The levels the test project's scene parts hold (given highest first, as an exporter may hand them).</summary>
        public static readonly vim.LevelDef[] Levels =
        {
            new vim.LevelDef { id = "L2", name = "Level 2", elevation = 3 },
            new vim.LevelDef { id = "L1", name = "Level 1", elevation = 0 },
        };

        /// <summary>The levels of each scene part of the viewer revision as an exporter hands them to 002
        /// (Scene.Add -> EntityStorage.AddLevelsGrids: one LevelGridData row in the part's property database).</summary>
        static void AddLevels(string path)
        {
            using var project = amazon.lib.RevisionControl.OpenProject(new ralveto.ProjectReference(path));
            project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Viewer), true);
            foreach (var part in project.Prj5_GetCadParts())
                using (var db = new SQLite.SQLiteConnection(part.scene_props.FullLocalPathByIndex(0)))
                    db.Insert(new ralveto.db.LevelGridData { grid_system_name = "Grid", levels = new vim.LevelDefCollection { levels = Levels.ToList() } });
        }

        /// <summary>The viewer without the hub, as StartupSettingsManager leaves it with no viewer.config: a
        /// consolidated binary (an open does not wait for the service; markers open read-only), handed to the core
        /// as AppEntryPointBase hands it.</summary>
        static void Consolidated()
        {
            viewer::config.StartupSettings.IsBinaryConsolidated = true;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true;
        }

        /// <summary>Runs a viewer operation to its end on this thread as the engine's main thread: its continuations
        /// come back here (as Unity's synchronization context brings them back) between the engine's frames.</summary>
        public static T Run<T>(StartedViewer viewer, Func<Task<T>> operation, int seconds = 120, Action eachFrame = null)
        {
            var previous = SynchronizationContext.Current;
            var main = Main;
            SynchronizationContext.SetSynchronizationContext(main);
            try
            {
                var task = operation();
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (!task.IsCompleted && DateTime.UtcNow < until)
                {
                    main.RunPending();
                    eachFrame?.Invoke();
                    viewer.Frames(1);
                }
                Assert.True(task.IsCompleted, "the viewer's operation did not end" + ClashSync(out _));
                return task.Result;
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>One main thread for every run: a continuation posted during one run (a task the viewer left going)
        /// runs in the next.</summary>
        static readonly MainThread Main = new MainThread();

        sealed class MainThread : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));
            /// <summary>One frame's continuations, as the engine runs them: those posted before it (what they post runs
            /// in the next frame, after the objects made meanwhile have started).</summary>
            public void RunPending()
            {
                for (int n = queue.Count; n > 0 && queue.TryTake(out var item); n--)
                    item.Item1(item.Item2);
            }
        }

        /// <summary>Opens the project as the open flow's local step does (ProjectOpener.OpenLocalAsync runs OpenLocalProcess
        /// as a project operation: the scene, the markers, LoadedProject.SetLoaded), then loads its 3D scene as the
        /// scene screen's loading does (Scene3DHelper: LoadSceneAsync under the project's guard); the first failing
        /// result.</summary>
        /// <param name="answer">the messages the open shows the user on its progress screen, each answered with its
        /// first button (none expected when null)</param>
        /// <param name="bucket">a cloud project's bucket: the project is opened as that project's local cache</param>
        /// <param name="hubRun">the hub-run viewer's open (not consolidated: it waits for the hub and takes the project's
        /// lock there), its 3D scene left for its caller to load</param>
        public static amazon.lib.ResultInfo OpenFully(StartedViewer viewer, string path, Action<string> answer = null, string bucket = null, bool hubRun = false)
        {
            if (!hubRun)
                Consolidated();
            // the properties inspector's first header is the scene's main column (kept, not pooled, when the
            // columns are rebuilt for another project)
            viewer::aux.Singleton<viewer::SelectionInspectorViewer>.Instance.ColumnBuilder.mainColumn.MainColumn = true;
            var opener = viewer::ProjectOpener.Instance;
            var reference = bucket == null ? new ralveto.ProjectReference(path) : new ralveto.ProjectReference(bucket, path);
            var opened = InProgress(viewer, "OpenLocal", vim.AppOp.ResourceGuard.App,
                (ctx, pr) => opener.OpenLocalProcess(ctx, pr, Path.GetFileNameWithoutExtension(path), reference), answer);
            return opened.IsOk && !hubRun ? InProgress(viewer, "OpeningScene", vim.UserInfo.Project.Guard, (ctx, pr) => opener.LoadSceneAsync(ctx, false, pr, true), answer) : opened;
        }

        /// <summary>The clash store's background sync (ClashesAPI's update, which holds its web semaphore and ends on the
        /// main thread) ends in the viewer's frames, also one cut off by a project opened over it; its semaphore is left
        /// free (else every later clash operation waits on it).</summary>
        public static void ClashSyncEnded(StartedViewer viewer)
        {
            var busy = Run(viewer, async () =>
            {
                var until = DateTime.UtcNow.AddSeconds(30);
                while (ClashSync(out var running) != null && running && DateTime.UtcNow < until)
                    await Task.Delay(10);
                return ClashSync(out var left) != null && left;
            });
            Assert.False(busy, "the clash sync did not end" + ClashSync(out _));
        }

        /// <summary>The clash store's sync state, said as a failure's message ends.</summary>
        static string ClashSync(out bool busy)
        {
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            var api = viewer::Evvirel.Clashes.ClashesAPI.Instance;
            var running = typeof(viewer::Evvirel.Clashes.ClashesAPI).GetField("UpdateCancellation", field).GetValue(api) != null;
            var free = ((SemaphoreSlim)typeof(viewer::Evvirel.Clashes.ClashesAPI).GetField("semaphoreWeb", field).GetValue(api)).CurrentCount > 0;
            busy = running || !free;
            return $" (clash sync running: {running}, its web semaphore free: {free})";
        }

        /// <summary>The camera's rig as it stands (the pivot, the head, the camera on it); the action puts it back.</summary>
        internal static Action CameraRig()
        {
            var camera = Camera.main.transform;
            var (head, pivot) = (camera.parent, camera.parent.parent);
            var was = (pivot.position, pivot.rotation, head.localPosition, head.localRotation, camera.localPosition, camera.localRotation);
            return () => (pivot.position, pivot.rotation, head.localPosition, head.localRotation, camera.localPosition, camera.localRotation) = was;
        }

        /// <summary>The camera put at a point looking along forward, flown there at once as the code flies it (its rig moved).</summary>
        internal static void PlaceCamera(Vector3 position, Vector3 forward, Vector3 up) =>
            viewer::FlyCameraShared.Instance.FlyCamera(position, forward, up, true);

        /// <summary>Closes the project OpenFully opened, as the viewer closes the loaded project (its scene, markers and
        /// files).</summary>
        public static void CloseFully(StartedViewer viewer) =>
            Run(viewer, async () => { await viewer::LoadedProject.ResetIfLoaded(); return true; });

        /// <summary>A project operation on the progress screen, as the open and the scene screen run theirs: the
        /// progress state opened, the operation run, the screen before it restored.</summary>
        static amazon.lib.ResultInfo InProgress(StartedViewer viewer, string name, vim.AppOp.ResourceGuard guard,
            Func<vim.AppOp.Context, vim.AppOp.IInteractableProgressReporter, Task<amazon.lib.ResultInfo>> operation, Action<string> answer)
        {
            // the progress screen's prompt (its interaction controller), answered as the user presses its first button
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            var controller = (viewer::ui.common.UserInteractionController)typeof(viewer::ui.ui3TaskProgressController)
                .GetField("interactionController", field).GetValue(viewer::ui.ui3TaskProgressController.Instance);
            T part<T>(string name) => (T)typeof(viewer::ui.common.UserInteractionController).GetField(name, field).GetValue(controller);
            void prompt()
            {
                if (answer == null || controller.InterruptionType.Value == null)
                    return;
                answer(part<string>("message"));
                part<viewer::ui.common.Element>("decision1Element").FireOnClick();
            }
            Assert.True(Run(viewer, () => viewer::aux.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync(name)));
            try { return Run(viewer, () => viewer::ProgressHelperShared.RunProjectOperationInteractable(guard, name, operation), eachFrame: prompt).Item2; }
            finally { viewer::application.logic.FeaturesController.Instance.RevertState(true); }
        }
    }
}
