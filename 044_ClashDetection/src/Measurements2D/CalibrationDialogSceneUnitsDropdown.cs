/*
 * Provides the scene-units dropdown for the calibration dialog. The generic base dropdown asks
 * this class to build one ItemPresenter per eSceneUnits value, and to compare values by plain enum
 * equality. Each presenter takes its caption from CustomViewportExtensions.GetShortCaption and
 * pushes the caption, selection and toggle state to its view. While subscribed to a view, it
 * re-raises that view's hover events as its own.
 */
using aux;

namespace Measurements2D
{
    public class CalibrationDialogSceneUnitsDropdown : CalibrationDialogBaseUnitsDropdown<eSceneUnits>
    {
        protected override IItemPresenter CreateItemPresenter(eSceneUnits model, DropdownItemSimple itemPrefab)
        {
            return new ItemPresenter(model, itemPrefab);
        }

        protected override bool IsSameModel(eSceneUnits model, eSceneUnits other)
        {
            return model == other;
        }

        public class ItemPresenter : ui.groups_list.SelectableToggleablePresenter<DropdownItemSimple, eSceneUnits>, IItemPresenter
        {
            public event System.Action OnBeginHover;
            public event System.Action OnEndHover;
            public string groupId { get; set; }
            /// <summary>
            /// The ordering key is the caption itself, so anything that orders items by this key
            /// orders them alphabetically by short caption.
            /// </summary>
            public string orderInGroup => Caption;

            public string Caption { get; }

            public ItemPresenter(eSceneUnits model, DropdownItemSimple prefab) 
                : base(model, prefab, prefab.height)
            {
                // Every presenter starts in the same empty group.
                groupId = string.Empty;
                Caption = CustomViewportExtensions.GetShortCaption(model);
            }

            protected override void RefreshView()
            {
                // RefreshView can be reached while no view is bound, so a null view makes it do
                // nothing.
                if (View != null)
                    View.Refresh(Caption, IsSelected, IsToggled);
            }

            protected override void SubscribeForView()
            {
                base.SubscribeForView();
                View.OnBeginHover += View_OnBeginHover;
                View.OnEndHover += View_OnEndHover;
            }

            protected override void UnsubscribeFromView()
            {
                // Unsubscribing mirrors SubscribeForView handler for handler, so an unbound view
                // keeps no hover handlers pointing at this presenter.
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
        }
    }
}
