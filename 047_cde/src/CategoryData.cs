/*
 * Wraps a PropertyCondition.NameType as a captioned category; Caption, InternalName and Hash read
 * through to it, and IsForceRecent matches the Item category by display or internal name.
 */
using UnityEngine;
using static ralveto.Project.Props5.Search;

public class CategoryData : IHasCaption
{
	public const string NewCategoryInternalName = "__NEW__";

	private const string ItemCategoryDisplayName = "Item";
	private const string ItemCategoryInternalName = "LcOaNode";

	public PropertyCondition.NameType NameType { get; }
	public bool IsNew => NameType.Internal == NewCategoryInternalName;

	public bool IsForceRecent
	{
		get
		{
			return NameType.Value == ItemCategoryDisplayName || NameType.Internal == ItemCategoryInternalName;
		}
	}

	public string Caption => NameType.Value;
	public string InternalName => NameType.Internal;
	public long Hash => NameType.Hash;

	public CategoryData(PropertyCondition.NameType nameType)
	{
		this.NameType = nameType;
	}

	public bool IsSame(CategoryData other)
	{
		// A null other never matches; otherwise equality is left to NameType.equals.
		return other != null && NameType.equals(other.NameType);
	}
}
