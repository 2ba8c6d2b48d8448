/*
 * Area variant of the issue location list field: the shared base does the work, and this class
 * only picks the Area property type and its localized caption.
 */
using aux;

namespace info
{
    public sealed class IssueAreaListSingleInfo : IssueLocationListSingleInfo
    {
        protected override IssueLocationPropType propType => IssueLocationPropType.Area;

        public IssueAreaListSingleInfo(MarkerComponent issue, ClashPair? clashId, System.Action<IssueLocationPropType, string> clickHandler)
            : base(issue, clashId, clickHandler)
        {
        }

        public override string GetFieldName()
        {
            return UserText.Filters_Area;
        }
    }
}
