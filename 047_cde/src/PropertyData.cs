/*
 * Wraps a database attribute as a selectable property, deriving its caption, category and value
 * type from the attribute.
 */
using ralveto.db;
using static ralveto.Project.Props5.Search;

public class PropertyData : BasePropertyData
{
	public AttribBase Attribute { get; }

	public AttribBase.ValueType ValueType { get; }

	public long Hash { get; }

	public PropertyData(AttribBase attribute)
		: base(attribute.display_name, new CategoryData(new PropertyCondition.NameType(attribute.category_name, attribute.category_display_name)))
	{
		this.Attribute = attribute;
		this.Hash = attribute.Hash;
		// The integer field is turned into the enum with NoValue passed as the default;
		// GetOpSetByValueType maps NoValue to defined/undefined only.
		this.ValueType = aux.EnumUtil.FromInt(attribute.value_type, AttribBase.ValueType.NoValue);
	}

	public bool IsSame(PropertyData other)
	{
		if (other is null)
			return false;

		if (this is UserPropertyData ownUserProp && other is UserPropertyData otherUserProp)
		{
			// user properties compare only with unique id
			return ownUserProp.UserAttribute.equals_internal(otherUserProp.UserAttribute);
		}

		return this.Attribute.equals(other.Attribute);
	}

	public PropertyCondition.NameType ToNameType()
	{
		// Uses the attribute's name as the key, unlike the caption, which is the display name.
		return new PropertyCondition.NameType(Attribute.name, Attribute.display_name);
	}
}
