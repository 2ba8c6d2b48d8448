/*
 * Base for content shown inside a ChildHolderPanel. Its visibility and parent are those of the
 * attached iGUIElement, which is fetched in Awake, and subclasses call FireClosed to make the
 * holding panel clear them.
 */
using System;
using iGUI;
using UnityEngine;

namespace ui.screens {
    [RequireComponent(typeof(iGUIElement))]
    public abstract class PanelChild : MonoBehaviour, IPanelChild {
        public event Action Closed;

        protected iGUIElement Holder { get; private set; }

        public abstract void Minimize();
        public abstract void Open();

        public virtual void Hide() { Visible = false; }

        public virtual bool Visible {
            // Reads as false until Awake has set Holder.
            get => Holder?.enabled ?? false;
            set {
                if (Holder.enabled == value) return;
                Holder.setEnabled(value);
            }
        }

        public virtual Transform Parent {
            get => Holder.transform.parent;
            set => Holder.transform.parent = value;
        }

        protected virtual void Awake() => Holder = GetComponent<iGUIElement>();

        public void FireClosed() {
            Closed?.Invoke();
        }
    }
}
