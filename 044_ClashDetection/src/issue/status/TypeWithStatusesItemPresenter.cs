/*
 * Presents a list row with a fixed height of 60 for an issue type id and the number of issues of
 * that type. The view raises no events, so the subscribe and unsubscribe hooks are empty.
 */
using ui6;

namespace issue.status
{
    public sealed class TypeWithStatusesItemPresenter : CustomHeightPresenter<TypeWithStatusesItemView>
    {
        private static float ItemHeight => 60;

        private readonly string issueTypeId;
        private readonly int issueCount;

        public TypeWithStatusesItemPresenter(string issueTypeId, int issueCount, TypeWithStatusesItemView prefab)
            : base(prefab, ItemHeight)
        {
            this.issueTypeId = issueTypeId;
            this.issueCount = issueCount;
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                // The type is resolved by name on every repaint, not once in the constructor.
                var issueType = CustomStatusHelper.GetCustomTypeByName(issueTypeId);
                View.Repaint(issueType, issueCount);
            }
        }

        protected override void SubscribeForView()
        {
        }

        protected override void UnsubscribeFromView()
        {
        }
    }
}
