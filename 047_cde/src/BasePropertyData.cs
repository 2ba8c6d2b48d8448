/// <summary>
/// Pairs a display caption with a category and tests whether two entries refer to the same
/// property.
/// </summary>
public class BasePropertyData : IHasCaption
{
    public CategoryData Category { get; }
    public string Caption { get; }

    public BasePropertyData(string caption, CategoryData category)
    {
        this.Caption = caption;
        this.Category = category;
    }

    public bool IsSame(BasePropertyData other)
    {
        if (other is null)
            return false;

        // Two PropertyData objects are compared by their attributes; any other pairing falls back
        // to matching caption plus category.
        if (this is PropertyData thisProp && other is PropertyData otherProp)
        {
            return thisProp.IsSame(otherProp);
        }

        return this.Caption == other.Caption && this.Category.IsSame(other.Category);
    }
}
