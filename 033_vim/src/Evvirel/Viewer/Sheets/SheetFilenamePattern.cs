namespace Evvirel.Viewer.Sheets
{
    // Pattern used by sheets filename parser
    public enum SheetFilenamePattern
    {
       /// <summary>
       /// Values are explicit and not in declaration order. Description is 1.
       /// </summary>
       Name           = 0,      // Text
       Revision       = 2,      // it will be appropriate properly sortable as text as well
       Delimiter      = 3,      // always single char!
       Description    = 1
    };
}
