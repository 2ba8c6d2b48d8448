/*
 * Holds the inspector-assigned references that ClashNameComponent uses: the bricks controller, the
 * name field, the bricks area and its layout spacers.
 */
using static ClashDetection.GroupingPopupComponents.GroupNameBricks;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class ClashNameComponentView : MonoBehaviour
    {
        public GroupNameBricks BricksController;
        public GroupNameField ClashNameField;
        public GameObject BricksContent;
        public LayoutElement FlexBeforeBricks;
        public LayoutElement FlexAfterScroll;
    }
}
