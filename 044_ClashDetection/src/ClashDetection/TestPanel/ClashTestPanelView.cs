/*
 * Holds the serialized scene references for the clash-test panel: the header builder, the scroll
 * areas, the list builder, gesture blockers, click areas, and the prefabs used to spawn rows. It
 * has no behaviour of its own; other code reads these fields.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.TestPanel
{
    public class ClashTestPanelView : MonoBehaviour
    {
        public RectTransform RectTransform;
        public ClashTestHeadersBuilder HeadersBuilder;
        public ScrollRect MainScroll;
        public LayoutElement MainScrollElement;
        public ScrollRect AddScroll;
        public ScrollRect ButtonsOpenScroll;
        public CustomHeightListBuilder5 ListBuilder;
        public Transform AddRowsParent;
        public GUIGesturesHandler5 GestureBlockers;
        public Button UnselectAllClickArea;
        public RightClickArea NoWhereRightClickArea;

        /// <summary>
        /// The Header attribute groups the following row prefabs under a "Prefab" caption in the
        /// Unity inspector.
        /// </summary>
        [Header("Prefab")]
        public MainRowElement MainRowPrefab;
        public ClashTestRowElement AddRowElementPrefab;
        public ButtonOpenElement ButtonRowPrefab;
    }
}
