/*
 * Base class for 3D panels: a MonoBehaviour that forwards the panel interface's events, sizes and
 * layout calls to a serialized Panel3D_UI_Simple assigned in the inspector. OnExpand and OnClose
 * handlers are attached directly to that element, so it must be set before anyone subscribes.
 * Subclasses supply only the title and window id, and Node is assigned from outside.
 */
using System;

using ui6.windows;
using ui6.windows.tree;

using UnityEngine;

namespace SceneScreen5.UI
{
    public abstract class StandardPanel3DBase : MonoBehaviour, IPanel3D_UI
    {
        public event Action OnExpand
        {
            add => layoutElement.OnExpand += value;
            remove => layoutElement.OnExpand -= value;
        }

        public event Action OnClose
        {
            add => layoutElement.OnClose += value;
            remove => layoutElement.OnClose -= value;
        }

        [SerializeField] 
        private Panel3D_UI_Simple layoutElement;

        public WindowsNode Node { get; set; }
        public RectTransform RectTransform => layoutElement.rt;
        public RectTransform DragableArea => layoutElement.dragableArea;
        public Vector2 MinimumSize => layoutElement.minimumSize;
        public Vector2 PreferredSize => layoutElement.preferredSize;

        public abstract string DevTitle { get; }
        public abstract WindowId Id { get; }

        public virtual void HandleNodeSizeChanged(Vector2 nodeEstimateSize) => layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
        public void ShowAffectedByDrag(bool willBeCollapsedByDrag) => layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
        public void RefreshCanvasHack() => layoutElement.RefreshCanvasHack();
    }
}
