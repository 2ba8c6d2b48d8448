
/// <summary>
/// Lists SheetImportElementModel rows in reusable SheetImportElementView items.
/// </summary>
public class SheetImportListBuilder : ReusableItemController5<SheetImportElementModel, SheetImportElementView>
{
}
