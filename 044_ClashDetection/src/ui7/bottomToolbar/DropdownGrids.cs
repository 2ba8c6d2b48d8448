/*
 * Dropdown for choosing how grids appear in 3D: four mode buttons plus a hidden option that
 * reports null. Awake binds each button to raise OnGridsSelected with its mode and then close.
 * Open first syncs the button states from the current settings, so the button matching them shows
 * as on. The dropdown does not change settings itself; subscribers apply the choice.
 */
using System;
using aux;
using settings;
using ui6;
using UnityEngine;

namespace ui7.bottomToolbar
{
    public class DropdownGrids : DropdownWithCanvas
    {
        [Space]
        [SerializeField]
        private ToggleButton6 buttonAboveBelow;

        [SerializeField]
        private ToggleButton6 buttonAbove;

        [SerializeField]
        private ToggleButton6 buttonBelow;

        [SerializeField]
        private ToggleButton6 buttonFixed;

        [SerializeField]
        private ToggleButton6 buttonHidden;

        /// <summary>
        /// Read through the settings singleton on every access, so Open always sees the latest
        /// values.
        /// </summary>
        private static ApplicationOptions currentSettings => Singleton<SettingsService>.Instance.CurrentSettings;

        public event Action<GridsIn3DMode?> OnGridsSelected;

        protected override void Awake()
        {
            base.Awake();

            RegisterButton(buttonAboveBelow, GridsIn3DMode.AboveBelow);
            RegisterButton(buttonAbove, GridsIn3DMode.Above);
            RegisterButton(buttonBelow, GridsIn3DMode.Below);
            RegisterButton(buttonFixed, GridsIn3DMode.Fixed);
            RegisterButton(buttonHidden, null);
        }

        public void Open()
        {
            RefreshSelectedItem();
            Expanded = true;
        }

        public void Close()
        {
            Expanded = false;
        }

        private void RefreshSelectedItem()
        {
            // Example: with ShowGridsIn3D false, value stays null and only the hidden button is
            // on, whatever mode is stored.
            GridsIn3DMode? value = null;
            if (currentSettings.ShowGridsIn3D.Value)
            {
                value = currentSettings.GridsIn3DMode.Value;
            }

            buttonAboveBelow.SetState(value.HasValue && value.Value == GridsIn3DMode.AboveBelow);
            buttonAbove.SetState(value.HasValue && value.Value == GridsIn3DMode.Above);
            buttonBelow.SetState(value.HasValue && value.Value == GridsIn3DMode.Below);
            buttonFixed.SetState(value.HasValue && value.Value == GridsIn3DMode.Fixed);

            buttonHidden.SetState(value == null);
        }

        private void RegisterButton(ToggleButton6 btn, GridsIn3DMode? mode)
        {
            // Each lambda captures its own mode, so the hidden button always reports null.
            btn.OnClick.AddListener(() => GridModeSelectedHandler(mode));
        }

        private void GridModeSelectedHandler(GridsIn3DMode? mode)
        {
            OnGridsSelected?.Invoke(mode);

            Close();
        }
    }
}
