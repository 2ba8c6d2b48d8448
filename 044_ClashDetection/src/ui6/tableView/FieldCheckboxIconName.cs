/*
 * Row field with a checkbox, an icon and a caption, exposed as properties that read and write
 * those components directly. Every checkbox change raises OnCheckboxClicked without the new value,
 * so listeners read IsSelected themselves.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui7;

namespace ui6.tableView
{
    public class FieldCheckboxIconName : TableViewRowFieldBaseMono
    {
        [SerializeField] Text text;
        [SerializeField] Checkbox7 checkbox;
        [SerializeField] Image icon;

        public event Action OnCheckboxClicked;

        public string Caption { get => text.text; set => text.text = value; }
        public bool IsSelected { get => checkbox.IsChecked; set => checkbox.SetIsChecked(value); }
        public Sprite Icon { get => icon.sprite; set => icon.sprite = value; }

        protected override void Awake()
        {
            base.Awake();
            checkbox.CheckedChanged += (_) => OnCheckboxClicked?.Invoke();
        }
    }
}
