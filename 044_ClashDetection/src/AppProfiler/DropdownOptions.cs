/*
 * Value describing one dropdown row: label, icon, optional row prefab, click action, group, state
 * and style. Being a struct, each presenter holds its own copy, so changing the caller's value
 * after SetOptions does not affect the shown rows.
 */
using UnityEngine;

namespace AppProfiler
{
	public struct DropdownOptions
	{
		public string Name;
		public Sprite Icon;
		public DropdownElementBase pfButton;
		public System.Action Action;
		public int GroupID;
		public bool IsInteractable;
		public string KeyTip;
		public string Tooltip;
		public StyleEnum Style;

		public bool IsSelected { get; set; }

		public DropdownOptions(string name, Sprite spr = null, DropdownElementBase dropDownBtnPf = null, System.Action action = null, int groupID = 0, bool isInteractable = true, string keyTip = "", string tooltip = "", StyleEnum style = StyleEnum.Normal)
		{
			Name = name;
			Icon = spr;
			pfButton = dropDownBtnPf;
			Action = action;
			GroupID = groupID;
			IsInteractable = isInteractable;
			KeyTip = keyTip;
			Tooltip = tooltip;
			Style = style;
			IsSelected = false;
		}

		public void Invoke()
		{
			Action?.Invoke();
		}

		public static DropdownOptions Header(string caption, Dropdown menu, int groupID = 0, string tooltip = "")
		{
			// Header rows use the menu's header prefab and have no icon, action or key tip.
			return new DropdownOptions(caption, null, menu.HeaderPrefab, null, groupID, true, "", tooltip, StyleEnum.Normal);
		}

		public enum StyleEnum { Normal, Red }
	}
}
