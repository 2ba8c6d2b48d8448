/*
 * An immutable record of one sheet's export outcome and the text that goes with it.
 */
using ralveto;

namespace SheetExport
{
    public struct ResultData
    {
        public readonly Project.Sheet sheet;
        public readonly eResult result;
        public readonly string text;

        public ResultData(Project.Sheet sheet, eResult result, string text)
        {
            this.sheet = sheet;
            this.result = result;
            this.text = text;
        }
    }
}
