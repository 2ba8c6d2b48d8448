/*
 * Extends the tree element view with folder and empty-folder icons, and forwards a double click on
 * its button as OnDoubleClicked.
 */
using System;
using UnityEngine;

namespace documents.v2.treeView
{
    public class ElementView : ui6.treeView.ElementView
    {
        [SerializeField] DoubleClickButton doubleClickBtn;
        public Sprite IconFolder;
        public Sprite IconEmptyFolder;

        public event Action OnDoubleClicked;

        protected override void Awake()
        {
            base.Awake();
            doubleClickBtn.onDoubleClick.AddListener(DoubleClickHandler);
        }

        void DoubleClickHandler() =>
            OnDoubleClicked?.Invoke();
    }
}
