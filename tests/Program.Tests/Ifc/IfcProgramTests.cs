// Issue 10, jobs 1 and 2 through 018's program: its console mode started as README says (mono ExportToIFC.exe
// <from> <to> [--ifc 2x3|4] ...) and its RPC handler (Program.OnExport, what AppExportIFCMaster.rpcExport runs
// on the main thread for an export request from the hub) answering the request.
// The project here is a local project without models: the models an export writes come from the scene
// processor's output in the project (cad link roots, cad-part scene storage), which no part in the build writes.
using System;
using System.Diagnostics;
using System.IO;
using Program.Tests.Importers;
using Xunit;

namespace Program.Tests.Ifc
{
    [Collection(ImportersCollection.Name)]
    public class IfcProgramTests
    {
        static (int code, string output) Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportToIFC.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath(),
            };
            using var p = Process.Start(start);
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(120000));
            // Mono can abort at exit while the thread pool still runs the start-up statistics request
            // (mono/mono#20181, "is_ok (error)" on ThreadAbortException): that run says nothing of the program.
            if (p.ExitCode == 134 && error.Contains("Native Crash Reporting") && error.Contains("ThreadAbortException"))
                return Run(args);
            return (p.ExitCode, output.Result + error);
        }

        [Fact]
        public void ConsoleExportsTheProjectIntoTheOutputFolder()
        {
            var file = Path.Combine(Path.GetTempPath(), "model_" + Guid.NewGuid().ToString("N") + ".obj");
            var output = Path.Combine(Path.GetTempPath(), "ifc_cli_" + Guid.NewGuid().ToString("N"));
            using var prj = new ImporterProject(file);
            prj.Project.Prj4_selectViewerRevision();
            var projectPath = prj.Project.GetProjectReference().FilePath;
            var (code, text) = Run("\"" + projectPath + "\"", "\"" + output + "\"", "--ifc", "2x3", "--first-name", "Ann");
            Assert.True(code == 0, code + ": " + text);
            Assert.True(Directory.Exists(output), text);
            Assert.DoesNotContain("ERROR at 'Export'", text);
        }

        [Fact]
        public void BadArgumentsPrintTheCommandsError()
        {
            var (_, text) = Run("--ifc", "4");
            Assert.Contains("Required argument missing for command: 'ExportToIFC'.", text);
            Assert.Contains("Usage:", text);
        }

        [Fact]
        public void ExportRequestIsAnsweredAccepted()
        {
            var file = Path.Combine(Path.GetTempPath(), "model_" + Guid.NewGuid().ToString("N") + ".obj");
            var output = Path.Combine(Path.GetTempPath(), "ifc_rpc_" + Guid.NewGuid().ToString("N"));
            using var prj = new ImporterProject(file);
            prj.Project.Prj4_selectViewerRevision();
            var request = new vim.ArgsExportIFC { project_path = prj.Project.GetProjectReference().FilePath, ifc_path = output, ifc_type = (int)vim.ArgsExportIFC.IFCType.IFC4, user_info = new vim.ArgsExportIFC.UserInfo() };
            vim.ArgsExportIFC answer = null;
            ExportToIFC.Program.OnExport(vim.ArgsExportIFC.SerializeToBytes(request), bytes => answer = vim.ArgsExportIFC.Deserialize(bytes), new ralveto.ProgressAsyncBase());
            Assert.Equal((int)amazon.lib.Result.ACCEPTED, answer.res);
            Assert.True(Directory.Exists(output));
        }

        [Fact]
        public void RequestThatCantBeReadIsAnsweredWithTheError()
        {
            vim.ArgsExportIFC answer = null;
            ExportToIFC.Program.OnExport(new byte[] { 0x0A, 0x7F }, bytes => answer = vim.ArgsExportIFC.Deserialize(bytes), new ralveto.ProgressAsyncBase());
            Assert.Equal((int)amazon.lib.Result.ERROR_UNKNOWN, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));
        }
    }
}
