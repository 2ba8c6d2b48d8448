/*
 * Plain struct pairing a filter-enabled flag with its string.
 */
using aux;
using ui6;

public struct FtsData
{
    public bool IsFilterEnabled;
    public string String;
}
