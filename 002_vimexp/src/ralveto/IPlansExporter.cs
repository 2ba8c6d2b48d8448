/*
 * Exposes read-only viewpoint and sheet import data for plans export, plus sheet settings: a
 * category name, an image options file path, a sheet extension and a binding-only flag.
 */
namespace ralveto
{
    public interface IPlansExporter
    {
        vim.SViewPoints         Viewpoints                  { get; }
        vim.SViewPoints5Import  Viewpoints5                 { get; }
        vim.SSheetsImport       Sheets                      { get; }

        string                  SheetCategoryName           { get; }
        string                  ImageOptionsFilePath        { get; }
        string                  SheetExt                    { get; }
        bool                    IsSheetBindingOnly          { get; }
    }
}
