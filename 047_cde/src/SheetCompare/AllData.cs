/*
 * Pairs a sheet revision with its compare view settings in one immutable value.
 */
using vim;

namespace SheetCompare
{
    public struct AllData
    {
        public readonly SheetRevision sheetRevision;
        public readonly Settings viewProps;

        public AllData(SheetRevision sheetRevision, Settings viewProps)
        {
            this.viewProps = viewProps;
            this.sheetRevision = sheetRevision;
        }
    }
}
