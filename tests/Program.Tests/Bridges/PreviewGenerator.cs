// Issue 15 job 2: a CAD's sheet is kept by the project only with its thumbnail, which the preview generator makes.
// The CAD asks the hub for one (rpcRequestPreviewGenerator, answered by the hub's CAD mirror): the hub starts the
// share GUI (its location in the registry, as the installer writes it), which joins the hub as the share GUI and
// serves the preview calls (042's AppShareGUIMaster: rpcPreviewInit, rpcMakePreview, rpcWaitPreview,
// rpcClosePreview; it leaves when its CAD leaves). 042's GUI doesn't build yet: this is the test's GUI, which
// draws a blank page of the real thumbnail's size (224 x 175) for each sheet file that exists.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests.Bridges
{
    static class PreviewGenerator
    {
        const string Source = @"
using System;
using System.IO;
using System.Threading;
using DorviLin;
public class PreviewMaster : AppMasterClient
{
    AppClient cad;
    public PreviewMaster() : base(new AppConfig(""PreviewGenerator"") { type = AppType.ShareGUI }) { }
    public void rpcPreviewInit(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        int cadId = data == null ? -1 : MsgArgInt.Deserialize(data).val;
        if (cadId >= 0) cad = ServiceClient.Singleton.GetApp(cadId);
        answer(null);
    }
    // the sheet's document, its thumbnail and its text (meta) file
    public void rpcMakePreview(AppCommon from, byte[] data)
    {
        var files = MsgArg.Deserialize(data).asStrings.list;
        if (!File.Exists(files[0])) return;
        Directory.CreateDirectory(Path.GetDirectoryName(files[1]));
        using (var bitmap = new System.Drawing.Bitmap(224, 175))
        {
            using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.Clear(System.Drawing.Color.White);
            bitmap.Save(files[1], System.Drawing.Imaging.ImageFormat.Png);
        }
    }
    public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
    public void rpcClosePreview(AppCommon from, byte[] data) { Environment.Exit(0); }
    public void rpcCancelPreview(AppCommon from, byte[] data) { }
    public override void OnDisconnected(AppClient app)
    {
        base.OnDisconnected(app);
        if (app == cad || app == this) Environment.Exit(0);
    }
}
static class PreviewGenerator
{
    static int Main()
    {
        ServiceClient.Singleton.Init(new PreviewMaster());
        ServiceClient.Singleton.Begin(10, false, r => { });
        Thread.Sleep(120000); // never left running by a failed test
        Environment.Exit(0);
        return 0;
    }
}";

        static readonly object built = new object();

        /// <summary>Installs the generator as the share GUI the hub starts (...\Service LocationGUI, under the
        /// machine's key, which each test run has of its own: Setup/TestRunFolder.cs) until disposed, when the earlier
        /// value comes back.</summary>
        public static IDisposable Installed()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var exe = Path.Combine(dir, "TestPreviewGenerator.exe");
            lock (built)
                if (!File.Exists(exe))
                {
                    var options = new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
                    options.ReferencedAssemblies.Add("System.dll");
                    options.ReferencedAssemblies.Add("System.Drawing.dll");
                    options.ReferencedAssemblies.Add(Path.Combine(dir, "vim.dll"));
                    var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, Source);
                    Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                }
            string previous;
            using (var service = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Evvirel SA\Beldelin\Service"))
            {
                previous = service.GetValue("LocationGUI") as string;
                service.SetValue("LocationGUI", exe);
            }
            return new Restore(previous);
        }

        sealed class Restore : IDisposable
        {
            readonly string previous;
            public Restore(string previous) { this.previous = previous; }
            public void Dispose()
            {
                using var service = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Evvirel SA\Beldelin\Service");
                if (previous == null) service.DeleteValue("LocationGUI", false); else service.SetValue("LocationGUI", previous);
            }
        }

        /// <summary>A one-page PDF (A3 landscape) as a CAD prints a sheet.</summary>
        public static void WritePdf(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n" +
                "2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n" +
                "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 1190.55 841.89] >> endobj\n" +
                "trailer << /Root 1 0 R >>\n%%EOF\n");
        }

        /// <summary>The sheet the export saved in the project (read back as the viewer reads it), with its thumbnail.</summary>
        public static void AssertSheetKept(Program.Tests.Importers.ImporterProject prj, string guid)
        {
            Assert.True(HasSheet(prj, guid), "the project has no sheet " + guid);
            var thumbs = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.png", SearchOption.AllDirectories);
            Assert.Contains(thumbs, t => t.Contains(".thumbnails"));
        }

        public static bool HasSheet(Program.Tests.Importers.ImporterProject prj, string guid) => Saved(prj, p => p.GetSheet(guid) != null);

        /// <summary>Whether the export saved the host's view (by its id) as a viewpoint of the project.</summary>
        public static bool HasViewPoint(Program.Tests.Importers.ImporterProject prj, string guid) => Saved(prj, p => p.GetViewPoint(guid) != null);

        // the project as the viewer reads it after the export
        static bool Saved(Program.Tests.Importers.ImporterProject prj, Func<ralveto.Project, bool> has)
        {
            var folder = prj.Project.GetProjectReference().FolderName;
            using var p = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folder), null);
            p.SelectRevisonById(prj.Project.currentProjectRev.id, false);
            return has(p);
        }
    }
}
