/*
 * Specializes the shared units dropdown for ePageUnits. It creates one ItemPresenter per unit and
 * treats two units as the same model when they are equal enum values. Each presenter shows the
 * unit's short caption, uses that caption as its order key, starts with an empty group id, and
 * re-raises its view's hover events.
 */
using System;
using ui.groups_list;
using UnityEngine;
using UnityEngine.UI;
using aux;
using input2;
using input2.tools;
using settings;
using ui6;

namespace Measurements2D
{
    using IItemPresenter = CalibrationDialogBaseUnitsDropdown<ePageUnits>.IItemPresenter;

    public class CalibrationDialogPageUnitsDropdown :
        CalibrationDialogBaseUnitsDropdown<ePageUnits>
    {
        /// <summary>
        /// Called by the base dropdown for each model it lists; every unit gets its own presenter
        /// built from the shared item prefab.
        /// </summary>
        protected override IItemPresenter CreateItemPresenter(
            ePageUnits model,
            DropdownItemSimple itemPrefab
        )
        {
            return new ItemPresenter(model, itemPrefab);
        }

        protected override bool IsSameModel(ePageUnits model, ePageUnits other)
        {
            return model == other;
        }

        /// <summary>
        /// The row height passed to the base comes from the prefab, so all rows share one height.
        /// </summary>
        public class ItemPresenter : SelectableToggleablePresenter<DropdownItemSimple, ePageUnits>,
            IItemPresenter
        {
            public string groupId { get; set; }
            /// <summary>
            /// The caption string doubles as the order key within the group, unlike the preset
            /// list, which uses a zero-padded index.
            /// </summary>
            public string orderInGroup => Caption;
            public string Caption { get; }

            public event Action OnBeginHover;
            public event Action OnEndHover;

            public ItemPresenter(
                ePageUnits model,
                DropdownItemSimple prefab
            ) : base(model, prefab, prefab.height)
            {
                groupId = string.Empty;
                Caption = model.GetShortCaption();
            }

            protected override void RefreshView()
            {
                // View is null while no view is bound, so refreshing an unbound presenter does
                // nothing.
                if (View != null)
                {
                    View.Refresh(Caption, IsSelected, IsToggled);
                }
            }

            #region viewEvents

            /// <summary>
            /// Hover handlers are added after the base subscription and removed in
            /// UnsubscribeFromView, so each bind and unbind stays paired.
            /// </summary>
            protected override void SubscribeForView()
            {
                base.SubscribeForView();
                View.OnBeginHover += View_OnBeginHover;
                View.OnEndHover += View_OnEndHover;
            }

            protected override void UnsubscribeFromView()
            {
                base.UnsubscribeFromView();
                View.OnBeginHover -= View_OnBeginHover;
                View.OnEndHover -= View_OnEndHover;
            }

            private void View_OnBeginHover()
            {
                OnBeginHover?.Invoke();
            }

            private void View_OnEndHover()
            {
                OnEndHover?.Invoke();
            }

            #endregion
        }
    }
}
