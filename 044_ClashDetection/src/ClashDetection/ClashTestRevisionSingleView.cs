/*
 * Holds the scene references that ClashTestRevisionSingleController reads; it has no logic of its
 * own. The rows are split between a main scroll holding the Number column and an additional scroll
 * for the other columns, whose headers have their own scroll.
 */
using ClashDetection.ClashTestRevision;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class ClashTestRevisionSingleView : MonoBehaviour
    {
        public Canvas Canvas;
        public SimpleFilterViewImpl5 Filter;

        public Button ButtonClose;
        
        public Button ButtonRevert;
        public Text ButtonRevertCaption;

        public LoadMoreComponent LoadMoreComponent;

        public Text TextNameCaption;

        public GestureSystem GestureSystem;

        public CustomHeightListBuilder5 ListBuilder;

        /// <summary>
        /// Passed to every revision presenter through the shared context as the parent for its
        /// additional-column view.
        /// </summary>
        public Transform PresenterAddViewParent;

        public ScrollRect MainScrollRect;
        public LayoutElement MainScrollLayoutElement;
        public ScrollRect AddScrollRect;
        public ScrollRect AddHeadersScrollRect;

        [Header("Headers")]
        public ResizableHeader NumberHeader;
        public ResizableHeader DateTimeHeader;
        public ResizableHeader AuthorHeader;
        public ResizableHeader TotalClashesHeader;
        public ResizableHeader ClashGroupsHeader;
        public ResizableHeader IssuesHeader;
        public ResizableHeader CompatibilityHeader;

        [Header("Prefab")]
        public RevisionMainView RevisionMainViewPrefab;
        public RevisionAddView RevisionAddViewPrefab;
    }
}
