/*
 * Table row view that adds selection, interactability and style wiring to the base row. Each side
 * view created by the base Init is registered with the row's style controller, so the side view's
 * hover affects the row's style and its own style controllers follow the row's state.
 */
namespace ui6.tableView {
    using UnityEngine;
    using ui7;

        public class RowView7<T> : TableViewRowViewBase<T> where T: RowAdditionalView7 {
            [SerializeField]
            private InteractableBehaviour interactableBehaviour;
            [SerializeField]
            private SelectableBehaviour selectableBehaviour;
            [SerializeField]
            private TableViewElementStyleController styleController;

            protected override void InnerAddRowInit(T addRow) {
                base.InnerAddRowInit(addRow);

                // The side view's hover joins the row's hover state, and its style controllers are
                // refreshed with the row's current style right away.
                styleController.Register(addRow.HoverableBehaviour, addRow.ElementsStyleControllers);
            }

            public virtual void SetIsSelected(bool value) {
                selectableBehaviour.SetSelected(value, false);
            }

            public override void SetIsInteractable(bool value) {
                // The base call updates the side views first; then the row's own behaviour
                // follows.
                base.SetIsInteractable(value);
                interactableBehaviour.SetInteractable(value);
            }
        }
}
