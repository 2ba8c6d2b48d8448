/*
 * Moves a combo box's option list into the reparenter's default target container while the box is
 * expanded, and puts it back when it collapses. ComboBoxReparenter listens for the expanded change
 * and drives an ElementReparenter. Init records the element's starting position, layer and parent.
 * ReparentTo converts positions between containers so the list keeps its place on screen. Init
 * must run before any reparenting, because ReparentTo reads currentParent and
 * RestoreOriginalParent compares against it.
 */
using UnityEngine;
using iGUI;
using System;

namespace ui.common
{
    /*
     * Encapsulates moving of ComboBox options list Area to the canvas root and back
     */
    public class ComboBoxReparenter : MonoBehaviour
    {
        [SerializeField]
        private ComboBox box;

        [SerializeField]
		private ElementReparenter reparentableElement;

        void Start()
        {
            box.OnExpandedChanged += HandleExpandedChanged;
            reparentableElement.Init();
        }

        public void HandleParentResized()
        {
            // Restoring first and then reparenting again recomputes the list's position against
            // the resized containers instead of keeping an old offset.
            reparentableElement.RestoreOriginalParent();

            if(box.Expanded)
            {           
                reparentableElement.ReparentToDefaultTarget();
            }
        }

        void HandleExpandedChanged(bool isExpanded)
        {
            // The cast gives both branches one delegate type; expanding moves the list out and
            // collapsing brings it back.
            var target = isExpanded ? reparentableElement.ReparentToDefaultTarget : (Action)reparentableElement.RestoreOriginalParent;
            target();
        }
    }

    [System.Serializable]
    public class ElementReparenter
    {
        [SerializeField]
        private Area selfElement;
        [SerializeField]
        private Vector2 selfPivot;
        [SerializeField]
        private iGUIContainer originalParent;

        [SerializeField]
        [Header("Optional")]
        private iGUIContainer defaultReparentTarget;

        Vector2 originalPosition;
        int originalLayer;

        iGUIContainer currentParent;

        public void Init()
        {
            currentParent = originalParent;
            originalPosition = new Vector2(selfElement.positionAndSize.x, selfElement.positionAndSize.y);
            originalLayer = selfElement.layer;
        }

        public void RestoreOriginalParent()
        {
            // Restoring twice, or before any reparent, does nothing.
            if(currentParent == originalParent)
                return;

            ReparentTo(originalParent);

            // The saved local position and layer replace the ones ReparentTo computed, so the
            // element returns to exactly its starting placement.
            selfElement.setPosition(originalPosition);
            selfElement.setLayer(originalLayer);
        }

        public void ReparentToDefaultTarget()
        {
            ReparentTo(null);
        }

        public void ReparentTo(iGUI.iGUIContainer target)
        {
            // A null target means the default target; if none is configured, the call only logs
            // and the element stays where it is.
            if(target == null)
                if(defaultReparentTarget == null)
                {
                    Debug.LogWarning("ElementReparenter has no target, reparenting operation canceled");
                    return;
                }
                else
                {
                    target = defaultReparentTarget;
                }
            var selfAbsolutePos = GetAbsolutePos(selfElement);

            var oldParent = currentParent;
            var oldParentAbsolutePos = GetAbsolutePos(oldParent);
            //Where we're relative to parent container.
            var selfLocalPos = selfAbsolutePos - oldParentAbsolutePos;
            int selfLayer = oldParent.Layer();

            var targetAbsolutePos = GetAbsolutePos(target);
            //Where we need to be relative to target container
            var newLocalPos = selfAbsolutePos - targetAbsolutePos;
            int targetLayer = target.Layer();

            selfElement.transform.SetParent(target.transform);
            currentParent = target;

            // The old local position, scaled by the pivot's distance from centre, is subtracted.
            // Example: self at (100,50) and old parent at (20,10) give local (80,40); a target at
            // (0,0) gives (100,50). Pivot (0.5,0.5) keeps (100,50), while pivot (0,0) gives
            // (60,30).
            selfElement.setPosition(newLocalPos - new Vector2((0.5f - selfPivot.x) * selfLocalPos.x, (0.5f - selfPivot.y) * selfLocalPos.y));
            // The layer is the old parent's layer minus the target's plus one, floored at zero:
            // old 3 and target 1 give 3; old 2 and target 5 give 0.
            selfElement.setLayer(Math.Max(0, selfLayer - targetLayer + 1));
            target.refreshRect();
            oldParent.refreshRect();
        }

        Vector2 GetAbsolutePos(iGUIContainer container)
        {
            var r = container.getAbsoluteRectNonScaled();
            return new Vector2(r.x, r.y);
        }
    }

}
