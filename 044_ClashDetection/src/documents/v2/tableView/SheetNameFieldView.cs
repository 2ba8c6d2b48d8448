/*
 * Extends the checkbox-icon-name table field with a clickable title and a right-click area; after
 * the base Awake runs, each is forwarded as its own event.
 */
using System;
using ui6.tableView;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.tableView
{
    public class SheetNameFieldView : FieldCheckboxIconName
    {
        [SerializeField] Button titleClickArea;
        [SerializeField] RightClickArea rightClickArea;

        public event Action OnTitleClicked;
        public event Action OnRightClicked;

        protected override void Awake()
        {
            base.Awake();

            titleClickArea.onClick.AddListener(() => OnTitleClicked?.Invoke());
            rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
        }
    }
}
