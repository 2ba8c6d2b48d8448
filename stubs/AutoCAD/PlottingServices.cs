// Stand-in for Autodesk.AutoCAD.PlottingServices (AutoCAD .NET API): plot info/validation, the publish
// engine and DSD batch data. Plotting writes one output file per document: a PDF or DWF of one page, the plot
// paper's size (the media name's) with the layout's name as its text (PNG/JPG/BMP devices write an image; other
// files a small record of the layout's name and source drawing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1, BackgroundPlotting = 2 }
    public enum MatchingPolicy { MatchDisabled = 1, MatchEnabled = 2, MatchEnabledCustom = 3, MatchEnabledTmpCustom = 4 }
    public enum SheetType { SingleDwf = 0, MultiDwf = 1, OriginalDevice = 2, SinglePdf = 5, MultiPdf = 6 }
    public enum PlotConfigManagerState { }

    internal static class PlotOutput
    {
        /// <summary>Writes the plotted sheet: an image for raster devices, a page of the paper's size (the canonical media
        /// name's "(W_x_H_MM)" or "_Inches)"; ISO A3 when it names none) for PDF and DWF, else a text record.</summary>
        public static void Write(string file, string drawing, string layout, PlotSettings paper)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".png" || ext == ".jpg" || ext == ".bmp")
            {
                using (var bmp = new System.Drawing.Bitmap(64, 64))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
                    bmp.Save(file, ext == ".png" ? System.Drawing.Imaging.ImageFormat.Png : ext == ".jpg" ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Bmp);
                }
                return;
            }
            var media = Regex.Match(paper?.CanonicalMediaName ?? "", @"([\d.]+)_x_([\d.]+)_(MM|Inches)");
            double Size(int i) => double.Parse(media.Groups[i].Value, CultureInfo.InvariantCulture) * (media.Groups[3].Value == "Inches" ? 25.4 : 1);
            if (ext == ".pdf" || ext == ".dwf") StandIn.SheetFiles.Write(file, new[] { (layout, media.Success ? Size(1) : 420, media.Success ? Size(2) : 297) });
            else File.WriteAllText(file, "PLOT\nDrawing=" + drawing + "\nLayout=" + layout + "\n");
        }
    }

    public sealed class PlotInfo : IDisposable
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public PlotSettings ValidatedSettings { get; internal set; }
        public string DeviceOverride { get; set; }
        public bool IsValidated { get; internal set; }
        public void Dispose() { }
    }

    public sealed class PlotInfoValidator : IDisposable
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; } = MatchingPolicy.MatchDisabled;
        /// <summary>Validates against the layout: the layout id must name a layout.</summary>
        public void Validate(PlotInfo info)
        {
            if (info.Layout.IsNull || !(info.Layout.GetObject(OpenMode.ForRead) is Layout l)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "PlotInfo.Layout is not a layout");
            info.ValidatedSettings = info.OverrideSettings ?? l;
            info.IsValidated = true;
        }
        public void Dispose() { }
    }

    public sealed class PlotPageInfo : IDisposable
    {
        public int EntityCount { get; internal set; }
        public void Dispose() { }
    }

    public sealed class PlotProgressDialog : IDisposable
    {
        public PlotProgressDialog(bool isPreview, int sheets, bool showCancelSheetButton) { Sheets = sheets; }
        public int Sheets { get; }
        public bool IsPlotCancelled { get; set; }
        public bool IsSheetCancelled { get; set; }
        public int LowerPlotProgressRange { get; set; }
        public int UpperPlotProgressRange { get; set; }
        public int PlotProgressPos { get; set; }
        public void OnBeginPlot() { }
        public void OnEndPlot() { }
        public void OnBeginSheet() { }
        public void OnEndSheet() { }
        public void set_PlotMsgString(PlotMessageIndex index, string message) { }
        public void Dispose() { }
    }
    public enum PlotMessageIndex { DialogTitle = 0, CancelJobButtonMessage = 1, CancelSheetButtonMessage = 2, SheetSetProgressCaption = 3, SheetProgressCaption = 4 }

    /// <summary>One plot job: BeginDocument names the output file, EndDocument writes it.</summary>
    public sealed class PlotEngine : IDisposable
    {
        private string m_file, m_drawing, m_layout;
        private PlotSettings m_paper;
        private bool m_inPlot;
        public bool IsBackgroundPackaging => false;
        public void BeginPlot(PlotProgressDialog dialog, object parameters)
        {
            if (m_inPlot) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "plot already started");
            m_inPlot = true; PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;
        }
        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (!plotInfo.IsValidated) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "plot info not validated");
            m_drawing = documentName; m_file = plotToFile ? fileName : null;
            m_layout = ((Layout)plotInfo.Layout.GetObject(OpenMode.ForRead)).LayoutName;
            m_paper = plotInfo.ValidatedSettings;
        }
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) { }
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }
        public void EndDocument(object parameters)
        {
            if (m_file != null) { PlotOutput.Write(m_file, m_drawing, m_layout, m_paper); PlotFactory.Plotted.Add(m_file); }
        }
        public void EndPlot(object parameters) { m_inPlot = false; PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting; }
        public void Dispose() { if (m_inPlot) EndPlot(null); }
    }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; } = ProcessPlotState.NotPlotting;
        public static PlotEngine CreatePublishEngine() => new PlotEngine();
        public static PlotEngine CreatePreviewEngine(int flags) => new PlotEngine();
        /// <summary>Files written by plot engines in this process.</summary>
        public static List<string> Plotted { get; } = new List<string>();
    }

    public sealed class PlotConfig : IDisposable
    {
        internal PlotConfig(string name) { DeviceName = name; FullPath = name; }
        public string DeviceName { get; }
        public string FullPath { get; }
        public string DefaultFileExtension => DeviceName.IndexOf("PNG", StringComparison.OrdinalIgnoreCase) >= 0 ? ".png" : DeviceName.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0 ? ".pdf" : ".dwf";
        public bool IsPlotToFile => true;
        public void Dispose() { }
    }

    public static class PlotConfigManager
    {
        public static PlotConfig CurrentConfig { get; private set; } = new PlotConfig("DWF6 ePlot.pc3");
        public static PlotConfig SetCurrentConfig(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName)) throw new Runtime.Exception(Runtime.ErrorStatus.eNullFileName);
            return CurrentConfig = new PlotConfig(deviceName);
        }
        public static void RefreshList(RefreshCode code) { }
    }
    public enum RefreshCode { All = 0, AllDevices = 1 }

    public sealed class DsdEntry
    {
        public string DwgName { get; set; } = "";
        public string Layout { get; set; } = "";
        public string Title { get; set; } = "";
        public string Nps { get; set; } = "";
        public string NpsSourceDwg { get; set; } = "";
        public string OrgIndex { get; set; } = "";
    }

    public sealed class DsdEntryCollection : IEnumerable<DsdEntry>, IDisposable
    {
        private readonly List<DsdEntry> m_entries = new List<DsdEntry>();
        public int Add(DsdEntry entry) { m_entries.Add(entry); return m_entries.Count - 1; }
        public int Count => m_entries.Count;
        public DsdEntry this[int index] => m_entries[index];
        public IEnumerator<DsdEntry> GetEnumerator() => m_entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public sealed class DsdData : IDisposable
    {
        private DsdEntryCollection m_entries = new DsdEntryCollection();
        public string ProjectPath { get; set; } = "";
        public string DestinationName { get; set; } = "";
        public SheetType SheetType { get; set; } = SheetType.MultiDwf;
        public bool IsHomogeneous { get; set; }
        public bool PromptForDwfName { get; set; }
        public bool NoOfCopies { get; set; }
        public string SheetSetName { get; set; } = "";
        public string LogFilePath { get; set; } = "";
        public int MajorVersion { get; set; } = 1;
        public int MinorVersion { get; set; } = 1;
        public bool PlotStampOn { get; set; }
        public void SetDsdEntryCollection(DsdEntryCollection entries) { m_entries = entries; }
        public DsdEntryCollection GetDsdEntryCollection() => m_entries;
        public void WriteDsd(string path) { File.WriteAllLines(path, System.Linq.Enumerable.Select(m_entries, e => e.DwgName + "|" + e.Layout)); }
        public void Dispose() { }
    }
}
