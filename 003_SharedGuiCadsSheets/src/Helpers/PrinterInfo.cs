/*
 * Describes one printer choice, taking its name from the type's description. The three built-in
 * PDF types always count as supported; any other type counts only when an installed printer has
 * exactly that name.
 */
using System;
using System.Linq;

using amazon.lib;

namespace SharedGui.Cads.Sheets.Helpers
{
	public class PrinterInfo
	{
		public PrinterInfo(PrinterType type)
		{
			Name = type.GetDescription();
			Type = type;
			Supported = IsSupported(Type, Name);
		}

		public PrinterType Type { get; }
		public string Name { get; }
		public bool Supported { get; set; }

		private static bool IsSupported(PrinterType type, string name)
		{
			switch (type)
			{
				case PrinterType.PDF:
				case PrinterType.Bluebeam:
				case PrinterType.RevitPDF:
					return true;
				default:
					try
					{
						return System.Drawing.Printing.PrinterSettings.InstalledPrinters.OfType<string>().Any(p => p.Equals(name));
					}
					catch (Exception ex)
					{
						// A failure while reading the installed printers is logged, and the
						// printer is reported unsupported.
						Log.Write(ex);
					}

					break;
			}

			return false;
		}
	}
}
