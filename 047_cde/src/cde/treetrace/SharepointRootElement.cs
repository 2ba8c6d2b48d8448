/*
 * Root shortcut breadcrumb element titled with the SharePoint site title, starting expanded.
 * ShowIn and OpenIn pass itself to the view's and the opener's overloads for this type.
 */
using cde.maingallery;

namespace cde.treetrace
{
    public class SharepointRootElement : CollapsableElement
    {
        public SharepointRootElement() : base(SharepointHelper.SharepointSiteTitle, false)
        {

        }
        public override void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        public override void OpenIn(ITreeTraceElementOpener opener)
        {
            opener.Open(this);
        }

        public override TreeTraceElementType ElementType => TreeTraceElementType.CdeShortcut;
    }
}
