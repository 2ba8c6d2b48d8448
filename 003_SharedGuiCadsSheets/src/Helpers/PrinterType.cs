using System.ComponentModel;

namespace SharedGui.Cads.Sheets.Helpers
{
	/// <summary>
	/// The PDF printers a host can print sheets with. The description is the printer's name as
	/// Windows lists it (PrinterInfo checks it against the installed printers); PDF, Bluebeam and
	/// RevitPDF need no installed printer.
	/// </summary>
	public enum PrinterType
	{
		[Description("PDF")] PDF,
		[Description("Revit PDF")] RevitPDF,
		[Description("Default PDF")] Fallback,
		[Description("Microsoft Print to PDF")] Microsoft,
		[Description("Adobe PDF")] Adobe,
		[Description("Adobe PDF (legacy)")] AdobeLegacy,
		[Description("Bluebeam PDF")] Bluebeam,
		[Description("Bluebeam PDF 1")] Bluebeam1,
		[Description("Nitro PDF Creator")] Nitro,
		[Description("BIM 360 PDF")] BIM360,
		[Description("PDFill PDF&Image Writer")] PDFill,
		[Description("Foxit PDF Printer")] FoxitPCM,
		[Description("Foxit PDF Editor Printer")] FoxitPDFEditor,
		[Description("Windows PDF")] Win
	}
}
