/*
 * Holds the scene references that ArchivedClashTestsScreen reads: canvas, filter, buttons,
 * caption, gesture system, list builder, scroll areas, resizable column headers and row prefabs.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class ArchivedClashTestsScreenView : MonoBehaviour
    {
        public Canvas Canvas;
        public SimpleFilterViewImpl5 Filter;
        public Button ButtonClose;
        public Button ButtonRestore;
        public Text ClashTestsCaption;
        public GestureSystem GestureSystem;
        public CustomHeightListBuilder5 ListBuilder;
        public Transform PresentersAddViewParent;
        public ScrollRect MainScrollRect;
        /// <summary>
        /// Its preferred width is set to the name header's width, so the main column follows
        /// resizing.
        /// </summary>
        public LayoutElement MainScrollLayoutElement;
        public ScrollRect AddScrollRect;
        public ScrollRect AddHeadersHorizontalScrollRect;
        
        /// <summary>
        /// NameHeader becomes the main column. The remaining eight headers form the additional
        /// columns in the order the screen builds them.
        /// </summary>
        [Header("Headers")]
        public ResizableHeader NameHeader;
        public ResizableHeader NumberHeader;
        public ResizableHeader DeletedAtHeader;
        public ResizableHeader DeletedByHeader;
        public ResizableHeader CreatedAtHeader;
        public ResizableHeader CreatedByHeader;
        public ResizableHeader TotalClashesHeader;
        public ResizableHeader ClashGroupsHeader;
        public ResizableHeader IssuesHeader;

        [Header("Prefabs")]
        public ArchivedTestsScreen.ArchivedTestMainView ArchiverPresenterMainViewPrefab;
        public ArchivedTestsScreen.ArchivedTestAddView ArchiverPresenterAddViewPrefab;
    }
}
