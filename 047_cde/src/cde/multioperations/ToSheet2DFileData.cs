/*
 * Carries one file through the 2D-sheet import: the name and link are fixed at creation, the
 * downloader fills Path on success, and the result is packed into SheetsImportFileData.
 */
using com.evvirel.shared.Runtime;
namespace cde.multioperations
{
    public class ToSheet2DFileData
    {
        public System.Nullable<CdeFileLink> CdeLink { get; }
        public string Name { get; }
        public string Path { get; set; }

        public ToSheet2DFileData(string name, System.Nullable<CdeFileLink> cdeLink)
        {
            Name = name;
            CdeLink = cdeLink;
            // Stays null until a download succeeds; only such files reach validation and import.
            Path = null;
        }

        public SheetsImportFileData ToSheetImportData()
        {
            return new SheetsImportFileData(Path, CdeLink, Name);
        }
    }
}
