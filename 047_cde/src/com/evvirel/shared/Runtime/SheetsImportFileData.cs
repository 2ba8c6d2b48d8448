/*
 * An immutable value holding a file path, a nullable CdeFileLink and an override file name, all
 * set only through the constructor.
 */
namespace com.evvirel.shared.Runtime
{
    public struct SheetsImportFileData
    {
        public string filePath { get; }
        public CdeFileLink? cdeLink { get; }
        public string overrideFileName { get; }

        public SheetsImportFileData(string filePath, CdeFileLink? cdeLink, string overrideFileName)
        {
            this.filePath = filePath;
            this.cdeLink = cdeLink;
            this.overrideFileName = overrideFileName;
        }
    }
}
