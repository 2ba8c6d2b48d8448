// Stand-in for the Revit API (RevitAPI.dll): the print manager and the PDF/DWF/image export options.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class PaperSize
    {
        public PaperSize(string name) { Name = name; }
        public string Name { get; }
    }
    public partial class PaperSizeSet : IEnumerable
    {
        readonly List<PaperSize> _items;
        internal PaperSizeSet(IEnumerable<PaperSize> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public partial class PrintParameters
    {
        public PaperSize PaperSize { get; set; }
        public PageOrientationType PageOrientation { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public MarginType MarginType { get; set; }
        public ZoomType ZoomType { get; set; }
        public int Zoom { get; set; } = 100;
        public HiddenLineViewsType HiddenLineViews { get; set; }
        public ColorDepthType ColorDepth { get; set; }
        public RasterQualityType RasterQuality { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReforWorkPlanes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool ViewLinksinBlue { get; set; }
    }
    public enum HiddenLineViewsType { VectorProcessing, RasterProcessing }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public interface IPrintSetting { PrintParameters PrintParameters { get; } string Name { get; } }
    public partial class InSessionPrintSetting : IPrintSetting
    {
        public PrintParameters PrintParameters { get; } = new PrintParameters();
        public string Name => "<In-Session>";
    }
    public partial class PrintSetup
    {
        readonly Document _doc;
        internal PrintSetup(Document document) { _doc = document; CurrentPrintSetting = InSession; }
        public IPrintSetting CurrentPrintSetting { get; set; }
        public InSessionPrintSetting InSession { get; } = new InSessionPrintSetting();
        public bool SaveAs(string name)
        {
            var s = new PrintSetting(_doc, name);
            var p = CurrentPrintSetting.PrintParameters;
            s.PrintParameters.PaperSize = p.PaperSize; s.PrintParameters.PageOrientation = p.PageOrientation;
            s.PrintParameters.Zoom = p.Zoom; s.PrintParameters.ZoomType = p.ZoomType;
            CurrentPrintSetting = s;
            return true;
        }
        public bool Save() => true;
        public bool Delete() { if (CurrentPrintSetting is PrintSetting s) _doc.Delete(s.Id); CurrentPrintSetting = InSession; return true; }
        public bool Revert() => true;
    }
    public partial class ViewSheetSet : Element
    {
        public ViewSheetSet(Document document, string name) : base(document) { Name = name; }
        public ViewSet Views { get; set; } = new ViewSet();
    }
    public interface IViewSheetSet { ViewSet Views { get; set; } }
    public partial class InSessionViewSheetSet : IViewSheetSet { public ViewSet Views { get; set; } = new ViewSet(); }
    public partial class ViewSheetSetting
    {
        readonly Document _doc;
        internal ViewSheetSetting(Document document) { _doc = document; }
        public IViewSheetSet CurrentViewSheetSet { get; set; } = new InSessionViewSheetSet();
        public InSessionViewSheetSet InSession => CurrentViewSheetSet as InSessionViewSheetSet ?? new InSessionViewSheetSet();
        public ViewSet AvailableViews => new ViewSet(_doc.Elements.OfType<View>().Where(v => v.CanBePrinted && !v.IsTemplate));
        public bool SaveAs(string name) { var s = new ViewSheetSet(_doc, name) { Views = CurrentViewSheetSet.Views }; return true; }
        public bool Save() => true;
        public bool Delete() => true;
    }
    /// <summary>
    /// Revit's printing: in the stand-in the "driver" is a file writer, so printing to file writes one file per
    /// submitted set naming the views it holds.
    /// </summary>
    public partial class PrintManager
    {
        readonly Document _doc;
        internal PrintManager(Document document)
        {
            _doc = document;
            PrintSetup = new PrintSetup(document);
            ViewSheetSetting = new ViewSheetSetting(document);
        }
        public PrintSetup PrintSetup { get; }
        public ViewSheetSetting ViewSheetSetting { get; }
        public string PrinterName { get; private set; } = "Microsoft Print to PDF";
        public bool PrintToFile { get; set; }
        public string PrintToFileName { get; set; }
        public bool CombinedFile { get; set; }
        public int CopyNumber { get; set; } = 1;
        public PrintRange PrintRange { get; set; } = PrintRange.Current;
        public PrintOrderType PrintOrderReverse { get; set; }
        public PaperSizeSet PaperSizes => new PaperSizeSet(new[] { "A4", "A3", "A2", "A1", "A0", "Letter", "Tabloid" }.Select(n => new PaperSize(n)));
        public bool IsVirtual => true;
        public void SelectNewPrintDriver(string printerName) => PrinterName = printerName;
        public void Apply() { }
        public bool SubmitPrint() => SubmitPrint(null);
        public bool SubmitPrint(View view)
        {
            var views = view != null ? new ViewSet(new[] { view }) : PrintRange == PrintRange.Select ? ViewSheetSetting.CurrentViewSheetSet.Views : new ViewSet(new[] { _doc.ActiveView });
            if (!PrintToFile && string.IsNullOrEmpty(PrintToFileName)) return true;
            var path = PrintToFileName;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, views.Cast<View>().Where(v => v != null).Select(v => v is ViewSheet s ? s.SheetNumber + " - " + s.Name : v.Name));
            return true;
        }
    }
    public enum PrintOrderType { Normal, Reverse }

    public enum DWFImageFormat { Lossless, Lossy }
    public enum DWFImageQuality { Default, Low, Medium, High }
    public enum ExportPaperFormat { Default, A4, A3 }
    public partial class DWFExportOptions
    {
        public bool MergedViews { get; set; }
        public bool ExportObjectData { get; set; } = true;
        public bool ExportingAreas { get; set; }
        public bool CropBoxVisible { get; set; }
        public DWFImageFormat ImageFormat { get; set; }
        public DWFImageQuality ImageQuality { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public bool ExportTexture { get; set; }
        public bool PortraitLayout { get; set; }
        public bool StopOnError { get; set; }
    }
    public partial class DWFXExportOptions : DWFExportOptions { }
    public partial class DWGExportOptions { public bool MergedViews { get; set; } }
    public partial class PDFExportOptions
    {
        public string FileName { get; set; }
        public bool Combine { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool StopOnError { get; set; }
        public bool ZoomPercentage { get; set; }
        public int ZoomValue { get; set; } = 100;
        public ZoomType ZoomType { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public ColorDepthType ColorDepth { get; set; }
        public RasterQualityType RasterQuality { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public bool AlwaysUseRaster { get; set; }
        public bool ExportQuality { get; set; }
    }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ExportRangeImage { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public partial class ImageExportOptions
    {
        IList<ElementId> _views = new List<ElementId>();
        public string FilePath { get; set; }
        public ExportRange ExportRange { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; }
        public int Zoom { get; set; } = 50;
        public ElementId ViewName { get; set; }
        public bool ShouldCreateWebSite { get; set; }
        public void SetViewsAndSheets(IList<ElementId> views) => _views = views;
        public IList<ElementId> GetViewsAndSheets() => _views;
        public static string GetFileName(Document document, ElementId viewId)
        {
            var v = document.GetElement(viewId) as View;
            var type = v is ViewSheet ? "Sheet" : v?.ViewType.ToString() ?? "View";
            return v == null ? null : type + " - " + (v is ViewSheet s ? s.SheetNumber + " - " : "") + v.Name;
        }
        public static bool IsValidFileName(string name) => !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
    public enum ZoomFitType { FitToPage, Zoom }
}
