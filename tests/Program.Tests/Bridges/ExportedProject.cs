// What a bridge's export left in the project, read back as the viewer reads it (its sheets, whose thumbnails
// the share GUI the hub starts makes, and its viewpoints), and the sheet PDF a CAD prints.
using System;
using System.IO;
using Xunit;

namespace Program.Tests.Bridges
{
    static class ExportedProject
    {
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
