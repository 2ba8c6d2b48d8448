using System.Collections.ObjectModel;

namespace SharedGui.Cads.Sheets.Infrastructure.Interfaces
{
	/// <summary> A provider that exports extra files picked by the user beside the sheets. </summary>
	public interface IAdditionalFiles
	{
		ObservableCollection<string> Files { get; }

		void AddFiles();

		void RemoveFiles(string file);

		void ClearFiles();
	}
}
