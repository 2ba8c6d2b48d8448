// Written from its callers: the DateDataUnits values they name.
public enum DateDataUnits
{
    Days,
    Month,
    Months,
    Week,
    Weeks,
}
