using System.Collections.Generic;
using SharedGui.Cads.Sheets.Helpers;
using vim;

namespace SharedGui.Cads.Sheets.Infrastructure.Interfaces
{
	/// <summary> A provider that prints sheets to PDF through one of several printers. </summary>
	public interface IPrinters
	{
		IEnumerable<PrinterInfo> PdfPrinters { get; }

		int SelectedIndexPrinter();

		string HelpMessage();

		ExportParams.ExportFlags GetExportFlagsByPrinterInfo(PrinterInfo printerInfo);
	}
}
