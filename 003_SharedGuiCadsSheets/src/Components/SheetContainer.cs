using System.Collections.Generic;
using System.Linq;
using vim;

namespace SharedGui.Cads.Sheets.Components
{
	/// <summary>
	/// A named folder of sheets as a host plug-in collects them: its own sheets and sub-folders
	/// (sheet sets, categories, ...). The sheet picker builds its tree from it.
	/// </summary>
	public class SheetContainer
	{
		public SheetContainer(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		public List<SSheet> Sheets { get; } = new List<SSheet>();

		public List<SheetContainer> Children { get; } = new List<SheetContainer>();

		public void Add(SSheet sheet) => Sheets.Add(sheet);

		public void Add(SheetContainer child) => Children.Add(child);

		/// <summary> Holds no sheet, neither itself nor in any sub-folder. </summary>
		public bool isEmpty() => GetSheetsCount() == 0;

		/// <summary> Sheets in this folder and all its sub-folders. </summary>
		public int GetSheetsCount() => Sheets.Count + Children.Sum(c => c.GetSheetsCount());
	}
}
