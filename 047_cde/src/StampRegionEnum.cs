// Written from its callers: the StampRegionEnum values they name.
public enum StampRegionEnum
{
    APAC,
    EMEA,
    NA,
}
