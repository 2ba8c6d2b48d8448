/*
 * Row field that raises OnClicked when its button is clicked; the listener is added after the base
 * Awake runs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.tableView
{
    public class FieldButton : TableViewRowFieldBaseMono
    {
        [SerializeField] Button clickArea;

        public event Action OnClicked;

        protected override void Awake()
        {
            base.Awake();
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
        }
    }
}
