// Part of the Revit API, AutoCAD and MicroStation stand-ins (linked into stubs/AutoCAD and stubs/MicroStation): the
// sheet files their exports, plots and publishes write, one page per sheet at its paper size (millimetres) with its
// text, in the plainest form of the format the file's extension names: PDF (uncompressed), DWFx (the XPS package:
// content types, relationships, fixed document sequence, fixed document, a FixedPage per sheet with its text as
// Glyphs; no font part) or DWF 6 (its header, then the zip of its manifest and each sheet's section: the descriptor
// stating the paper, the W2D stream of its text).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace StandIn
{
    internal static class SheetFiles
    {
        static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        public static void Write(string path, IList<(string text, double width, double height)> sheets)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".pdf") { File.WriteAllText(path, Pdf(sheets), Encoding.GetEncoding(28591)); return; }
            using (var file = File.Create(path))
            {
                if (ext == ".dwf") file.Write(Encoding.ASCII.GetBytes("(DWF V06.00)"), 0, 12);
                using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
                    foreach (var part in ext == ".dwf" ? Dwf(sheets) : Dwfx(sheets))
                        using (var w = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                            w.Write(part.Value);
            }
        }

        /// <summary>Each page's text in Helvetica 18 pt, half an inch in and three quarters down.</summary>
        static string Pdf(IList<(string text, double width, double height)> sheets)
        {
            var objs = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", sheets.Select((_, i) => $"{4 + i * 2} 0 R")) + $"] /Count {sheets.Count} >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            };
            foreach (var s in sheets)
            {
                double w = s.width * 72 / 25.4, h = s.height * 72 / 25.4;
                var text = $"BT /F1 18 Tf 36 {F(h - 54)} Td ({s.text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")}) Tj ET";
                objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(w)} {F(h)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count + 2} 0 R >>");
                objs.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
            }
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            int xref = sb.Length;
            sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) sb.Append($"{o:0000000000} 00000 n \n");
            sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return sb.ToString();
        }

        const string Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n", Xps = "http://schemas.microsoft.com/xps/2005/06";

        /// <summary>The XPS parts, sizes in 1/96 inch: the text 24 px high, its baseline 72 px down.</summary>
        static Dictionary<string, string> Dwfx(IList<(string text, double width, double height)> sheets)
        {
            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = Xml + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/>" +
                    "<Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/>" +
                    "<Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/></Types>",
                ["_rels/.rels"] = Xml + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    $"<Relationship Id=\"R0\" Type=\"{Xps}/fixedrepresentation\" Target=\"/FixedDocumentSequence.fdseq\"/></Relationships>",
                ["FixedDocumentSequence.fdseq"] = Xml + $"<FixedDocumentSequence xmlns=\"{Xps}\"><DocumentReference Source=\"/Documents/1/FixedDocument.fdoc\"/></FixedDocumentSequence>",
                ["Documents/1/FixedDocument.fdoc"] = Xml + $"<FixedDocument xmlns=\"{Xps}\">" +
                    string.Concat(sheets.Select((_, i) => $"<PageContent Source=\"Pages/{i + 1}.fpage\"/>")) + "</FixedDocument>",
            };
            for (int i = 0; i < sheets.Count; i++)
                parts[$"Documents/1/Pages/{i + 1}.fpage"] = Xml + $"<FixedPage xmlns=\"{Xps}\" Width=\"{F(sheets[i].width * 96 / 25.4)}\" Height=\"{F(sheets[i].height * 96 / 25.4)}\" xml:lang=\"und\">" +
                    $"<Glyphs Fill=\"#FF000000\" FontUri=\"/Resources/Helvetica.ttf\" FontRenderingEmSize=\"24\" OriginX=\"48\" OriginY=\"72\" UnicodeString=\"{SecurityElement.Escape(sheets[i].text)}\"/></FixedPage>";
            return parts;
        }

        /// <summary>The DWF 6 parts: each section's W2D stream in points (its transform to the paper's millimetres).</summary>
        static Dictionary<string, string> Dwf(IList<(string text, double width, double height)> sheets)
        {
            string Name(int i) => $"com.autodesk.dwf.ePlot_{i + 1}";
            var mm = (25.4 / 72).ToString(CultureInfo.InvariantCulture);
            var parts = new Dictionary<string, string>
            {
                ["manifest.xml"] = Xml + "<dwf:Manifest xmlns:dwf=\"DWF-Manifest:6.0\" version=\"6.0\"><dwf:Interfaces><dwf:Interface name=\"ePlot\" href=\"\"/></dwf:Interfaces><dwf:Sections>" +
                    string.Concat(sheets.Select((s, i) => $"<dwf:Section type=\"com.autodesk.dwf.ePlot\" title=\"{SecurityElement.Escape(s.text)}\" name=\"{Name(i)}\" version=\"1.2\"><dwf:Resources>" +
                        $"<dwf:Resource role=\"descriptor\" mime=\"text/xml\" href=\"{Name(i)}/descriptor.xml\"/>" +
                        $"<dwf:GraphicResource role=\"2d streaming graphics\" mime=\"application/x-w2d\" href=\"{Name(i)}/sheet.w2d\"/></dwf:Resources></dwf:Section>")) +
                    "</dwf:Sections></dwf:Manifest>",
            };
            for (int i = 0; i < sheets.Count; i++)
            {
                var (text, w, h) = sheets[i];
                parts[Name(i) + "/descriptor.xml"] = Xml + $"<ePlot:Page xmlns:ePlot=\"DWF-ePlot:1.2\" version=\"1.2\" name=\"{SecurityElement.Escape(text)}\" plotOrder=\"{i + 1}\">" +
                    $"<ePlot:Paper units=\"mm\" width=\"{F(w)}\" height=\"{F(h)}\" color=\"255 255 255\" clip=\"0 0 {F(w)} {F(h)}\"/><ePlot:Resources>" +
                    $"<ePlot:GraphicResource role=\"2d streaming graphics\" mime=\"application/x-w2d\" href=\"{Name(i)}/sheet.w2d\" transform=\"{mm} 0 0 0 0 {mm} 0 0 0 0 1 0 0 0 0 1\"/>" +
                    "</ePlot:Resources></ePlot:Page>";
                parts[Name(i) + "/sheet.w2d"] = $"(W2D V06.00)(Text 36,{(int)(h * 72 / 25.4 - 54)} '{text.Replace("'", "")}')(EndOfDWF)";
            }
            return parts;
        }
    }
}
