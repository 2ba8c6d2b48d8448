/*
 * Holds the Unity inspector references for a revisions screen covering several clash tests at
 * once: its canvas, filter, close and revert buttons, load-more control, gesture system, list
 * builder, scroll areas, resizable column headers and the main and add view prefabs. It has no
 * logic of its own, so the code that drives the screen reads these fields.
 */
using ClashDetection.ClashTestRevision;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;
using ClashDetection.MultiClashTestRevision;

namespace ClashDetection
{
    public class ClashTestsRevisionsMultiView : MonoBehaviour
    {
        public Canvas Canvas;

        public SimpleFilterViewImpl5 Filter;
        public Button ButtonClose;
        public Button ButtonRevert;
        public Text ButtonRevertCaption;

        public LoadMoreComponent LoadMoreComponent;
        public Text DisplayingVersionsCaption;

        public GestureSystem GestureSystem;
        public ui6.CustomHeightListBuilder5 ListBuilder;

        public Transform PresenterAddViewParent;
        public ScrollRect MainScrollRect;
        public LayoutElement MainScrollLayoutElement;
        public ScrollRect AddScrollRect;
        public ScrollRect AddHeadersScrollRect;


        /// <summary>
        /// Header only groups the fields that follow under a caption in the Unity inspector and has
        /// no effect at runtime.
        /// </summary>
        [Header("Headers")]
        public ResizableHeader NameHeader;
        public ResizableHeader NumberHeader;
        public ResizableHeader DateTimeHeader;
        public ResizableHeader AuthorHeader;
        public ResizableHeader TotalClashesHeader;
        public ResizableHeader ClashGroupsHeader;
        public ResizableHeader IssuesHeader;

        public ResizableHeader CompatibilityHeader;

        [Header("Prefab")]
        public MultiRevisionMainView RevisionMainViewPrefab;
        public MultiRevisionAddView RevisionAddViewPrefab;
    }
}
