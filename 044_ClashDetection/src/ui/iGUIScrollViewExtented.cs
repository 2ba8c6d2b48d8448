/*
 * An iGUI scroll view that draws with its own GUISkin and shows an optional placeholder element
 * when it has no items. While passive, it hides the mouse from its content. beforeDraw swaps in
 * the skin and parks the GUI mouse position at (-1, -1); afterDraw restores both, so the two must
 * stay paired around the base draw. It also raises OnRectRefreshed after every rect refresh.
 */
using System;
using iGUI;
using UnityEngine;
using UnityEngine.Events;
using ui.common;

namespace ui
{
    public sealed class iGUIScrollViewExtented : iGUIScrollView
    {
        [SerializeField] private GUISkin scrollViewSkin;
        [NonSerialized] private GUISkin backupSkin;
        private Vector2? lastMousePositionGUI2D = null;
        [SerializeField] private string _noElementsMessage;
        [SerializeField] private Element _noElementsControll;

        protected override void beforeDraw()
        {
            base.beforeDraw();
            backupSkin = GUI.skin;
            GUI.skin = scrollViewSkin;
            if (UseNoElementsMessageControll)
            {
                // The placeholder is enabled only when itemCount is zero and its title is not
                // empty, so an empty message keeps it hidden even for an empty list.
                NoElementsControll.setEnabled(IsEmptyList && !string.IsNullOrEmpty(NoElementsControll.Title));
            }
            if (passive)
            {
                lastMousePositionGUI2D = iGUIRoot.mousePositionGUI2D;
                iGUIRoot.mousePositionGUI2D = new Vector2(-1, -1);
            }
        }

        public event Action OnRectRefreshed;

        public override void refreshRect() {
            base.refreshRect();
            OnRectRefreshed?.Invoke();
        }

        protected override void afterDraw()
        {
            base.afterDraw();
            GUI.skin = backupSkin;
            if (lastMousePositionGUI2D != null)
            {
                // lastMousePositionGUI2D acts as a flag: it is non-null only between a passive
                // beforeDraw and the next afterDraw, and is cleared after restoring.
                iGUIRoot.mousePositionGUI2D = (Vector2)lastMousePositionGUI2D;
                lastMousePositionGUI2D = null;
            }
        }

        public string NoElementsMessage {
            get { return _noElementsMessage; }
            set {
                if (_noElementsMessage == value)
                {
                    return;
                }
                _noElementsMessage = value;
                // Without a placeholder element the message is only stored; Start copies it into
                // the element's title.
                if (!UseNoElementsMessageControll)
                {
                    return;
                }
                NoElementsControll.Title = _noElementsMessage;
            }
        }

        private bool IsEmptyList => itemCount == 0;

        public Element NoElementsControll
        {
            get => _noElementsControll;
        }

        public bool UseNoElementsMessageControll
        {
            get => (NoElementsControll != null);
        }

        void Start() {
            if (UseNoElementsMessageControll)
            {
                NoElementsControll.Title = NoElementsMessage;
            }
        }
        string oldMsg = string.Empty;
    }
}
