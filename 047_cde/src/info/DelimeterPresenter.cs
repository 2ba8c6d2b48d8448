/*
 * Presents a group separator whose height depends on whether the group has a visible caption. Both
 * candidate heights are read once from the view prefab. Refresh copies the group's caption and
 * recomputes the height, and RefreshView pushes caption, caption visibility and height to the view
 * whenever one is bound.
 */
using ui6;
using ui.groups_list;

namespace info
{
    public class DelimeterPresenter : Presenter<IDelimiterView>, IDelimeterInGroup
    {
        private string visibleCaption;
        private float heightWithoutText;
        private float heightWithText;
        public float height { get; private set; }
        public string orderInGroup { get; set; }

        public DelimeterPresenter(IDelimiterView viewPrefab) : base(viewPrefab)
        {
            this.heightWithoutText = viewPrefab.HeightWithoutText;
            this.heightWithText = viewPrefab.HeightWithText;
            this.orderInGroup = "";
            this.RefershHeight();
        }

        public void Refresh(Group group)
        {
            visibleCaption = group.visibleCaption;
            RefershHeight();
        }

        void RefershHeight()
        {
            // Only a null caption selects the shorter height. An empty but non-null caption still
            // counts as text and gets the taller one.
            height = visibleCaption == null ? heightWithoutText : heightWithText;
            RefreshView();
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                var isCaptionActive = visibleCaption != null;
                var caption = isCaptionActive ? visibleCaption : string.Empty;
                View.Refresh(caption, isCaptionActive, height);
            }
        }

        protected override void SubscribeForView() { }
        protected override void UnsubscribeFromView() { }
    }
}
