/*
 * Folder-type breadcrumb element that carries a SharePoint library and shows the library's title.
 * OpenIn passes itself to the opener's overload for this type.
 */
using cde.maingallery;
using static amazon.lib.CDE.SharePoint;

namespace cde.treetrace
{
    public class SharepointLibraryElement : CollapsableElement
    {
        public SPLibrary Library { get; }
        public SharepointLibraryElement(SPLibrary library, bool collapsed = false) : base(library.Title, collapsed)
        {
            Library = library;
        }

        public override void OpenIn(ITreeTraceElementOpener opener)
        {
            opener.Open(this);
        }

        public override TreeTraceElementType ElementType => TreeTraceElementType.Folder;
    }
}
