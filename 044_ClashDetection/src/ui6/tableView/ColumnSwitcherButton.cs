/*
 * Text button with a ToggleButton7. The toggle's changes are re-raised as ToggleStateChanged, and
 * SetIsToggled pushes a state back into it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui7;

namespace ui6.tableView
{
    public class ColumnSwitcherButton : SmartHoverTextButton
    {
        [SerializeField] private ToggleButton7 toggle;
        [SerializeField] private StaticTooltip tooltip;

        public event Action<bool> ToggleStateChanged;
        void Awake()
        {
            toggle.OnIsToggledChanged += (bool value) => 
            {
                ToggleStateChanged?.Invoke(value);
            };
        }

        public void SetIsToggled(bool value)
        {
            toggle.SetIsToggled(value);
        }
    }
}
