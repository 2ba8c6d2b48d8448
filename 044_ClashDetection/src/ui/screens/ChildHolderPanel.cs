/*
 * Base for panels that hold at most one panel child at a time. Assigning Child moves the new child
 * under the serialized holder transform and remembers its previous parent so it can be put back
 * later. It also subscribes to the child's Closed event, so a close request empties the slot.
 * After each assignment the panel's own Visible follows whether a child is held, and subclasses
 * react to that through VisibilityChanged. Changing the loaded project clears the child.
 */
using System;
using iGUI;
using aux;
using UnityEngine;

namespace ui.screens {
    public abstract class ChildHolderPanel : MonoBehaviour {
        [SerializeField]
        private iGUIElement childHolder;

        public iGUIElement Holder { get; private set; }

        private bool _visible;
        private Transform parentBackup;
        public event Action<IPanelChild, IPanelChild> ChildChanged;
        private IPanelChild _child;

        private void Awake() => Holder = GetComponent<iGUIElement>();

        protected virtual void Start() {
            LoadedProject.OnProjectWasChanged += (_, __) => { Child = null; };
        }

        public bool Visible {
            get => _visible;
            set {
                if (_visible == value) return;
                _visible = value;
                Holder.setEnabled(value);
                VisibilityChanged();
            }
        }

        public IPanelChild Child {
            get { return _child; }

            set {
                // The disposer runs on every exit from this block, including the early return for
                // the same child, so Visible always ends up matching whether a child is held.
                using (new ActionDisposer(() => { Visible = _child != null; })) {
                    if (_child == value) return;
                    if (_child != null) {
                        _child.Closed -= CloseChild;
                        // The outgoing child goes back to the parent it had before it was held,
                        // then it is hidden.
                        _child.Parent = parentBackup;
                        _child.Hide();
                    }

                    var old = _child;
                    _child = value;

                    if (_child != null) {
                        parentBackup = _child.Parent;
                        _child.Parent = childHolder.transform;
                        _child.Closed += CloseChild;
                        Holder.refreshRect();
                        _child.Visible = true;
                        // Open is called only if the panel was already visible; otherwise the
                        // disposer then makes the panel visible without opening the child.
                        if (Visible) _child.Open();
                    }

                    ChildChanged?.Invoke(old, _child);
                }
            }
        }

        void CloseChild() {
            Child = null;
        }

        protected virtual void ToggleState(bool minimized) {
            if (Child == null) return;
            if (minimized) Child.Minimize();
            else Child.Open();
        }

        protected abstract void VisibilityChanged();
    }
}
