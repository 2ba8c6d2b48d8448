// The viewer's native dialogs, stubs/PCNativeDialogs, on the started viewer ("Viewer" collection), a
// local project's issues opened as IssueTrackerTests opens them:
//  - the issue list's standard export (IssuesExporter.StandardExportAsync, GUIMarkers' export button): the export dialog
//    answers with the folder the process is given and the BCF type picked; the project's issues go to that file; with
//    no folder given the dialog is cancelled and nothing is written.
//  - a file attached to an issue: the issue's chat panel (GUIMarkers.OpenChatPanel), its attachments menu's Files entry
//    (ChatMessageController6.GetAttachment: AttachPictureWindow's select-file dialog answers with the file the process is
//    given): the message the issue's chat sends holds the file. (Its send button sends only on the issue tracker's screen,
//    which the scene screen's issue tracker mode shows.)
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using vim;
using Xunit;
using Markers2 = viewer::Markers2;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class IssueDialogsTests : IAsyncLifetime
    {
        const string SaveFolder = "PCNATIVEDIALOGS_SAVE_FOLDER", SaveType = "PCNATIVEDIALOGS_SAVE_TYPE", OpenFiles = "PCNATIVEDIALOGS_OPEN_FILES";
        readonly StartedViewer viewer;
        readonly string tmp = Path.Combine(Path.GetTempPath(), "issue-dialogs-" + Guid.NewGuid().ToString("N"));
        Project project;
        bool consolidated;

        public IssueDialogsTests(StartedViewer viewer) => this.viewer = viewer;

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(tmp);
            consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true;
            project = Project.OpenOrCreate(ProjectReference.MakeFilePath("P_" + Guid.NewGuid().ToString("N").Substring(0, 12)), null);
            var rev = project.initProjectV4("Tower", null, default);
            project.Prj4_SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            var args = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate)
                res = await Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("IssueDialogsTests"), args);
            Assert.True(res.IsOk, res.ToString());
            viewer::LoadedProject.SetLoaded(project);
        }

        public async Task DisposeAsync()
        {
            Environment.SetEnvironmentVariable(SaveFolder, null);
            Environment.SetEnvironmentVariable(SaveType, null);
            Environment.SetEnvironmentVariable(OpenFiles, null);
            await viewer::LoadedProject.ResetIfLoaded();
            Marker.api.CloseProject();
            var dir = Path.Combine(Path.GetDirectoryName(project.ProjectPath), Path.GetFileNameWithoutExtension(project.ProjectPath));
            project.Dispose();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (File.Exists(project.ProjectPath)) File.Delete(project.ProjectPath);
            Directory.Delete(tmp, true);
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
        }

        [Fact]
        public async Task The_issue_list_is_exported_to_BCF_where_the_dialog_answers_and_a_cancelled_dialog_writes_nothing()
        {
            await IssueTrackerTests.Create(new viewer::IssueTemplateData("Leak"), UnityEngine.Vector3.zero);
            await IssueTrackerTests.Create(new viewer::IssueTemplateData("Crack"), UnityEngine.Vector3.zero);
            var issues = Markers2.Instance.issues.Select(i => i.data).ToList();

            // no folder given: the user cancels the dialog
            Environment.SetEnvironmentVariable(SaveType, viewer::IssuesExporter.Bcf21Ext);
            await viewer::IssuesExporter.StandardExportAsync(issues, false);
            Assert.Empty(Directory.GetFileSystemEntries(tmp));
            Assert.False(viewer::NativeDialogs.IsNativeDialogVisible);

            // the folder given, the BCF type picked: the issues' BCF file, named after the project
            Environment.SetEnvironmentVariable(SaveFolder, tmp);
            ViewerProject.Run(viewer, async () => { await viewer::IssuesExporter.StandardExportAsync(issues, false); return true; });
            var bcf = Assert.Single(Directory.GetFiles(tmp));
            Assert.Equal("Tower_issues.bcf", Path.GetFileName(bcf));
            using (var zip = System.IO.Compression.ZipFile.OpenRead(bcf))
                Assert.Equal(2, zip.Entries.Count(e => e.Name == "markup.bcf"));
        }

        [Fact]
        public async Task A_file_picked_in_the_select_file_dialog_is_attached_to_the_issues_message()
        {
            await IssueTrackerTests.Create(new viewer::IssueTemplateData("Leak"), UnityEngine.Vector3.zero);
            var file = Path.Combine(tmp, "report.pdf");
            File.WriteAllText(file, "%PDF-1.4 report");
            Environment.SetEnvironmentVariable(OpenFiles, file);

            // the list opened the new issue; its chat panel, the Files entry of its attachments menu
            viewer::GUIMarkers.Instance.OpenChatPanel();
            var chat = UnityEngine.Object.FindObjectOfType<viewer::GUIMarkerChat>();
            var input = (viewer::ChatMessageController6)typeof(viewer::GUIMarkerChat).GetField("messageController", All).GetValue(chat);
            typeof(viewer::ChatMessageController6).GetMethod("GetAttachment", All).Invoke(input, null);

            var attached = Assert.Single(input.GetCurrentData().attaches);
            Assert.Equal(viewer::issue.eAttachType.FILE, attached.type);
            Assert.Equal("report.pdf", attached.attach.Filename);
            Assert.Equal(new FileInfo(file).Length, attached.attach.Size);
            Assert.False(viewer::NativeDialogs.IsNativeDialogVisible);
            input.Clear(true);
        }

        const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
    }
}
