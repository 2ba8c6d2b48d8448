using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace GarveNia
{
	public static partial class CommonUtils
	{
		/// <summary>
		/// The clash (collision) categories of a document: the names of the model categories its elements
		/// belong to, sorted, each once.
		/// </summary>
		public static List<string> GetCollisionCategories(Document document)
		{
			return new FilteredElementCollector(document).WhereElementIsNotElementType()
				.Select(e => e.Category)
				.Where(c => c != null && c.CategoryType == CategoryType.Model)
				.Select(c => c.Name)
				.Distinct()
				.OrderBy(n => n)
				.ToList();
		}
	}
}
