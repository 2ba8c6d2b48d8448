/*
 * Path helpers for PDF files: ensure the .pdf extension, matched case-insensitively, and append a
 * sheet's revision number in brackets.
 */
using UnityEngine;
using aux;
using vim;
using ralveto;


public class VectorDocumentHelper
{
    public const string EXT = ".pdf";


    public static string GetFilePathWithEXT(string path)
    {
        if (!path.EndsWith(EXT, System.StringComparison.OrdinalIgnoreCase))
        {
            return path + EXT;
        }
        return path;
    }

    public static string AddRevisionToFilePath(string path, ralveto.Project.Sheet sheet)
    {
        // For example, path "A1" with revision "3" gives "A1 [3]". A missing or empty revision
        // leaves the path unchanged.
        string revstr = sheet.GetDescription("Revision Number");
        if (string.IsNullOrEmpty(revstr))
        {
            return path;
        }// do not add invalid rev mark
        return path + " [" + revstr + "]";
    }
}
