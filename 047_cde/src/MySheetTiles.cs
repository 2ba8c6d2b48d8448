/*
 * Wraps a non-vector Sheet and exposes its UUID and SSheet. TryCreate returns false for a null or
 * vector sheet, while the constructor logs an error for a vector sheet and leaves sheetDoc unset.
 */
using UnityEngine;
using vim;
using ralveto;
using static ralveto.Project;

public class MySheetTiles
{
    public Sheet sheetDoc { get; private set; }

    public string UUID { get { return sheetDoc.UUID; } }

    public SSheet sheet { get { return sheetDoc.sheet; } }

    public MySheetTiles(Sheet sheetDoc)
    {
        if (!sheetDoc.IsVector())
            this.sheetDoc = sheetDoc;
        else
            Debug.LogError("check BodyType");
    }

    public static bool TryCreate(Sheet sheetDoc, out MySheetTiles sheetTiles)
    {
        sheetTiles = null;
        if (sheetDoc != null && !sheetDoc.IsVector())
            sheetTiles = new MySheetTiles(sheetDoc);

        return sheetTiles != null;
    }
}
