/*
 * Abstract base for the nodes of the object tree. It holds the parent, an indentation offset and a
 * short animation window, and declares the view operations that each node kind implements.
 */
using System;
using UnityEngine;

namespace V50
{
    public abstract class ObjectsTreeNode
    {
        /// <summary>
        /// Static, so one model is shared by all nodes.
        /// </summary>
        public static global::SceneBuilder.ITreeModel model;
        public readonly ObjectsTreeNodeRegular parent;
        public int offset;

        public ObjectsTreeNode(ObjectsTreeNodeRegular parent)
        {
            this.parent = parent;
        }

        public abstract float? GetPreferredWidth();
        public abstract void Release();
        public abstract void RefreshView();
        public abstract bool IsSelectedInIntervals { get; }
        public abstract void RefreshSelectionBorders(bool previousHasTheBorders);        
        public abstract bool HasSelectionBorders();

        DateTime? animateUntil;

        public bool ShouldBeAnimating()
        {
            // Returns true during the second after Animate. The first check after it expires
            // clears the deadline, so later calls return false at once.
            if (animateUntil != null)
            {
                if (DateTime.Now < animateUntil.Value)
                {
                    return true;
                }
                animateUntil = null;
            }

            return false;
        }

        public void Animate()
        {
            // Uses the local clock; RefreshView redraws an existing view so it can pick up the new
            // window.
            animateUntil = DateTime.Now.AddSeconds(1);
            RefreshView();
        }
    }
}
