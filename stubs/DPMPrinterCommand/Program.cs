// Stand-in for Tekla's DPMPrinterCommand.exe: the command-line printer that prints Tekla's active drawing.
// Arguments as the Tekla plug-in passes them: printActive:true printer:pdf paper:<name|Auto> out:"<file.pdf>"
// settingsFile:"<options.xml>". It writes a one-page PDF of the paper to the out file (the drawing's content
// is Tekla's and not drawn here: the page holds the sheet frame). Paper names are the ISO A sizes in landscape;
// Auto, which lets Tekla fit the paper to the drawing, gives A3 here. Exit code 0 when the file was written,
// 1 on bad arguments or a missing settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DPMPrinterCommand
{
    public static class Program
    {
        static readonly Dictionary<string, (double w, double h)> Papers = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase)
        {
            ["A0"] = (1189, 841), ["A1"] = (841, 594), ["A2"] = (594, 420), ["A3"] = (420, 297), ["A4"] = (297, 210),
        };

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args)
            {
                int colon = arg.IndexOf(':');
                if (colon > 0) options[arg.Substring(0, colon)] = arg.Substring(colon + 1).Trim('"');
            }
            if (!options.TryGetValue("out", out var output) || string.IsNullOrEmpty(output))
            {
                Console.Error.WriteLine("DPMPrinterCommand: no out:<file>");
                return 1;
            }
            if (options.TryGetValue("settingsFile", out var settings) && !File.Exists(settings))
            {
                Console.Error.WriteLine("DPMPrinterCommand: settings file not found: " + settings);
                return 1;
            }
            options.TryGetValue("paper", out var paperName);
            if (!Papers.TryGetValue(paperName ?? "", out var paper)) paper = Papers["A3"];

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
            File.WriteAllBytes(output, Pdf(paper.w * 72 / 25.4, paper.h * 72 / 25.4));
            Console.WriteLine($"DPMPrinterCommand: printed to {output} ({paper.w} x {paper.h} mm)");
            return 0;
        }

        /// <summary>A one-page PDF of the given size in points, with a frame 10 mm inside the edge.</summary>
        static byte[] Pdf(double w, double h)
        {
            string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
            double m = 10 * 72 / 25.4;
            var content = $"{F(m)} {F(m)} {F(w - 2 * m)} {F(h - 2 * m)} re S";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(w)} {F(h)}] /Contents 4 0 R >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
