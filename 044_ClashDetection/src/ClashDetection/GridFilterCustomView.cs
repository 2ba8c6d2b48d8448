/*
 * Holds inspector references for a filter panel: a filter view, left and right list views, the
 * lists' holder layout and a height value.
 */
using UnityEngine;
using UnityEngine.UI;
using ClashDetection;
using ui6;

namespace ClashDetection
{
    public class GridFilterCustomView : MonoBehaviour
    {
        [SerializeField] public SimpleFilterViewImpl6 filterView;
        [SerializeField] public float maxListsHolderHeight; 
        [SerializeField] public LayoutElement listsHolderLayout;
        [SerializeField] public CustomListView leftList;
        [SerializeField] public CustomListView rightList;
    }
}
