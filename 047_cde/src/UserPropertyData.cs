/*
 * Keeps the typed user attribute so PropertyData.IsSame can compare user properties by it.
 */
using ralveto.db;

public class UserPropertyData : PropertyData
{
    public UserAttrib UserAttribute { get; }

    public UserPropertyData(UserAttrib userAttrib)
        : base(userAttrib)
    {
        this.UserAttribute = userAttrib;
    }
}
