// Through 018's program: its console mode started as README says (mono ExportToIFC.exe
// <from> <to> [--ifc 2x3|4] ...) and its RPC handler (Program.OnExport, what AppExportIFCMaster.rpcExport runs
// on the main thread for an export request from the hub) answering the request.
// The project is made as the scheduler makes it: 048's OBJ import writes two named objects through 002 into
// an import branch, the scene processor (040) gives them their viewer scene, and the import is moved to the
// viewer revision the export reads.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExportToIFC.Common.Mapping;
using Program.Tests.Importers;
using Xunit;

namespace Program.Tests.Ifc
{
    [Collection(ImportersCollection.Name)]
    public class IfcProgramTests
    {
        /// <summary>An OBJ box: its eight corners (after the file's first vertices) and six faces.</summary>
        internal static string Box(string name, int firstVertex, (double x, double y, double z) min, (double x, double y, double z) max) =>
            $"o {name}\n" + string.Concat(new[] { (0, 0, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0), (0, 0, 1), (1, 0, 1), (1, 1, 1), (0, 1, 1) }.Select(c =>
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "v {0} {1} {2}\n", c.Item1 == 0 ? min.x : max.x, c.Item2 == 0 ? min.y : max.y, c.Item3 == 0 ? min.z : max.z))) +
            string.Concat(new[] { "1 4 3 2", "5 6 7 8", "1 2 6 5", "2 3 7 6", "3 4 8 7", "4 1 5 8" }.Select(f => "f " + string.Join(" ", f.Split(' ').Select(i => int.Parse(i) + firstVertex)) + "\n"));

        /// <summary>Wall, a unit box at the viewer's origin, and Slab, one at x = 2 (the viewer's axes are the model's
        /// x mirrored, z up as y, y as -z).</summary>
        static readonly string Model = Box("Wall", 0, (-1, -1, 0), (0, 0, 1)) + Box("Slab", 8, (-3, -1, 0), (-2, 0, 1));

        /// <summary>A local project holding the imported Wall and Slab objects (of a red material), and any more objects given,
        /// in its viewer revision.</summary>
        internal static ImporterProject ProjectWithElements(string file, string more = "")
        {
            var materials = Path.ChangeExtension(file, ".mtl");
            File.WriteAllText(materials, "newmtl red\nKd 0.8 0.2 0.2\n");
            File.WriteAllText(file, "mtllib " + Path.GetFileName(materials) + "\n" + Model + more);
            var prj = new ImporterProject(file);
            var (result, _, _) = ImportObjTests.Export(file, prj);
            File.Delete(materials);
            Assert.True(result.IsOk, result.ToString());
            prj.ProcessAndMoveToViewer();
            return prj;
        }

        static (int code, string output) Run(params string[] args) => RunIn(null, args);

        internal static (int code, string output) RunIn(string workingFolder, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportToIFC.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath(),
            };
            if (workingFolder != null)
                start.EnvironmentVariables["VIM_WORKING_FOLDER"] = workingFolder;
            using var p = Process.Start(start);
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(120000));
            // Mono can abort at exit while the thread pool still runs the start-up statistics request
            // (mono/mono#20181, "is_ok (error)" on ThreadAbortException): that run says nothing of the program.
            if (p.ExitCode == 134 && error.Contains("Native Crash Reporting") && error.Contains("ThreadAbortException"))
                return RunIn(workingFolder, args);
            return (p.ExitCode, output.Result + error);
        }

        [Fact]
        public void ConsoleExportsTheProjectsElementsToIfc2x3AndIfc4WithTheTypeMapping()
        {
            var file = Path.Combine(Path.GetTempPath(), "model_" + Guid.NewGuid().ToString("N") + ".obj");
            var settings = Path.Combine(Path.GetTempPath(), "ifc_wf_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(settings);
            // the type-mapping file as the settings window saves it in the exporter's working folder
            File.WriteAllText(Path.Combine(settings, "ifc_type_mapping.txt"),
                "{\"AssignTypes\": true, \"TypeMappings\": [{\"IfcType\": \"IfcCovering\", \"Conditions\": [{\"Property\": \"Evvirel > Evvirel Name\", \"Value\": \"Slab\"}]}]}");
            try
            {
                // Box matches no rule: its type falls to the default part (BaseIfcTypeDeducer.DefaultLeafObjectIfcEntityType)
                using var prj = ProjectWithElements(file, Box("Box", 16, (-5, -1, 0), (-4, 0, 1)));
                var projectPath = prj.Project.GetProjectReference().FilePath;
                foreach (var (option, schema) in new[] { ("2x3", "IFC2X3"), ("4", "IFC4") })
                {
                    var output = Path.Combine(Path.GetTempPath(), "ifc_cli_" + Guid.NewGuid().ToString("N"));
                    var (code, text) = RunIn(settings, "\"" + projectPath + "\"", "\"" + output + "\"", "--ifc", option, "--first-name", "Ann");
                    Assert.True(code == 0, code + ": " + text);
                    var ifc = File.ReadAllText(Assert.Single(Directory.GetFiles(output, "*.ifc")));
                    Assert.Contains("FILE_SCHEMA(('" + schema + "'));", ifc);
                    Assert.Matches(@"=IFCWALL\('[^']+',#\d+,'Wall'", ifc);
                    Assert.Matches(@"=IFCCOVERING\('[^']+',#\d+,'Slab'", ifc);
                    Assert.Matches(@"=IFCBUILDINGELEMENTPART\('[^']+',#\d+,'Box'", ifc);
                    Assert.DoesNotContain("IFCSLAB(", ifc);
                    Assert.Equal(3, Regex.Matches(ifc, "=IFCPRODUCTDEFINITIONSHAPE\\(").Count);
                    Assert.Contains("IFCPROPERTYSET(", ifc);
                    Assert.DoesNotContain("NaN", ifc);
                    Directory.Delete(output, true);
                }
            }
            finally { File.Delete(file); Directory.Delete(settings, true); }
        }

        // The settings window saves the mapping file with "Assign types" unchecked
        // (MainWindow.SaveSettings: AssignTypes, then IfcTypeMappingFile.ToFile), and the export types nothing:
        // its mappings and its own deduction are skipped, the elements are written as proxies.
        [Fact]
        public void MappingSavedWithTypeAssignmentOffIsNotUsedByTheExport()
        {
            var file = Path.Combine(Path.GetTempPath(), "model_" + Guid.NewGuid().ToString("N") + ".obj");
            var settings = Path.Combine(Path.GetTempPath(), "ifc_wf_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(settings);
            var mapping = new IfcTypeMappingFile { AssignTypes = false };
            mapping.TypeMappings.Add(new TypeMapping { IfcType = "IfcCovering", Conditions = new() { new PropertyCondition { Property = "Evvirel > Evvirel Name", Value = "Slab" } } });
            File.WriteAllText(Path.Combine(settings, "ifc_type_mapping.txt"), Newtonsoft.Json.JsonConvert.SerializeObject(mapping, Newtonsoft.Json.Formatting.Indented));
            var output = Path.Combine(Path.GetTempPath(), "ifc_off_" + Guid.NewGuid().ToString("N"));
            try
            {
                using var prj = ProjectWithElements(file);
                var (code, text) = RunIn(settings, "\"" + prj.Project.GetProjectReference().FilePath + "\"", "\"" + output + "\"", "--ifc", "4");
                Assert.True(code == 0, code + ": " + text);
                var ifc = File.ReadAllText(Assert.Single(Directory.GetFiles(output, "*.ifc")));
                Assert.Matches(@"=IFCBUILDINGELEMENTPROXY\('[^']+',#\d+,'Slab'", ifc);
                Assert.Matches(@"=IFCBUILDINGELEMENTPROXY\('[^']+',#\d+,'Wall'", ifc);
                Assert.DoesNotContain("IFCCOVERING(", ifc);
                Assert.DoesNotContain("IFCWALL(", ifc);
            }
            finally { File.Delete(file); Directory.Delete(settings, true); if (Directory.Exists(output)) Directory.Delete(output, true); }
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
            // no elements here: 018's type deduction reads the mapping file once per process (IfcTypeMappingTests)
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
