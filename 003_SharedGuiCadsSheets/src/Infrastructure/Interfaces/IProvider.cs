using System.Collections.ObjectModel;
using SharedGui.Cads.Sheets.Helpers;
using SharedGui.Cads.Sheets.ViewModels;
using vim;

namespace SharedGui.Cads.Sheets.Infrastructure.Interfaces
{
	/// <summary>
	/// What a host plug-in hands the sheet picker: the sheet tree, the host's visual settings and
	/// the export parameters the choices are saved into.
	/// </summary>
	public interface IProvider
	{
		ObservableCollection<SheetNode> Sheets { get; }

		VisualSettings VisualSettings { get; }

		ExportParams ExportParams { get; }

		/// <summary> Writes the checked sheets back into <see cref="ExportParams"/>. </summary>
		void SaveCurrentSelection();

		/// <summary> Rebuilds <see cref="Sheets"/>. </summary>
		void UpdateSheets();
	}
}
