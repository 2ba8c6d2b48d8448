/*
 * Pairs an optional page number with the document processor's open result code.
 */
using static VectorDocumentProcessor;

namespace loader
{
    public struct PageResult
    {
        public readonly int? page;
        public readonly OpenResultCode res;
        public PageResult(int? page, OpenResultCode res)
        {
            this.page = page;
            this.res = res;
        }
    }
}
