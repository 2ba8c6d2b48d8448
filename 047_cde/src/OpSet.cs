// Written from its callers: the OpSet values they name.
public enum OpSet
{
    Boolean,
    CategoryDefinedOnly,
    CommonOperations,
    Numeric,
    PropertyDefinedOnly,
    String,
}
