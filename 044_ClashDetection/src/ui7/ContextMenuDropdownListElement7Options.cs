using System;

namespace ui7
{
	/// <summary>
	/// A single element for ContextMenuDropdownList7.
	/// </summary>
	public class ContextMenuDropdownListElement7Options
	{
		public string Caption;
		public Action Action;
		public string Tooltip;
		public ContextMenuDropdownListElement7 ElementPrefab;
		/// <summary>
		/// Options are interactible by default.
		/// </summary>
		public bool IsInteractible = true;
	}
}
