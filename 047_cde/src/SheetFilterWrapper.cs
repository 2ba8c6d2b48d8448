/*
 * Wraps a sheet for filter lists: its UUID is the id, and its full name is read once in the
 * constructor and used for both display and ordering.
 */
using UnityEngine;
using aux;
using ralveto;
using static ralveto.Project;

public class SheetFilterWrapper: IGotNameAdvanced
{
    public Sheet sheet { get; private set; }
    public string nameStr => cache;
    public string orderString => cache;
    public string idString { get; private set; }

    readonly string cache;

    public static string GetId(Sheet data)
    {
        return data.UUID;
    }

    public SheetFilterWrapper(Sheet sheet)
    {
        idString = GetId(sheet);
        cache = sheet.GetFullName();
        this.sheet = sheet;
    }
}
