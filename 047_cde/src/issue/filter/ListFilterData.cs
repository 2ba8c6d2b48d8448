/*
 * Plain data for list filter items: id, order string, selection flag and typed payload, plus
 * caption structs.
 */
namespace issue.filter {
	
	public struct ListFilterData<T> {
		public string id;
		public string orderString;
		public bool isSelected;
		public T specificData;
	}

	public struct LocalizableData {
		public string caption;
		public bool shouldLocalize;
	}

	public struct SheetData {
		public string caption;
		public string tooltip;
	}
}
