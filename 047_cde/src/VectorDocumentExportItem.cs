/*
 * Export inputs. An export item pairs a target path, passed through the long-path fixer, with one
 * or more sheet-and-markups entries. Each entry carries a sheet plus a markup list that is never
 * null.
 */
using System.Collections.Generic;
using markup;
using ralveto;
using static ralveto.Project;

// Export task item
public sealed class VectorDocumentExportItem
{
    public readonly string filePath;
    public readonly List<SheetWithMarkups> sheetAndMarkupsList;

    public VectorDocumentExportItem(string filePath, List<SheetWithMarkups> sheetAndMarkups)
    {
        this.filePath = aux.PlatformHelperShared.FixWindowsLongFilePath(filePath);
        this.sheetAndMarkupsList = sheetAndMarkups;
    }

    public VectorDocumentExportItem(string filePath, SheetWithMarkups sheetAndMarkups)
    {
        this.filePath = aux.PlatformHelperShared.FixWindowsLongFilePath(filePath);
        this.sheetAndMarkupsList = new List<SheetWithMarkups> {sheetAndMarkups};
    }
}

public sealed class SheetWithMarkups: MarkupsList
{
    public Sheet sheet;

    public SheetWithMarkups(Sheet sheet, List<IVectorPack> markups = null):base(markups)
    {
        this.sheet = sheet;
    }
}

public class MarkupsList
{
    public List<IVectorPack> markups;

    public MarkupsList(List<IVectorPack> markups = null)
    {
        // A null argument becomes an empty list, so later code can add markups without a check.
        this.markups = markups ?? new List<IVectorPack>();
    }
}
