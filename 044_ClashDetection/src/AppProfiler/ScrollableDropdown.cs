/*
 * A dropdown whose items are drawn by a list builder that supports a separate height for each
 * item. Awake links the builder to the presenters and keeps it active only while the dropdown is
 * visible. Show scrolls the list to the top. A redraw marks the builder dirty instead of
 * rebuilding the views directly.
 */
using UnityEngine;

using aux;
using ui6;

namespace AppProfiler {
    public class ScrollableDropdown : Dropdown {

        [SerializeField] CustomHeightListBuilder5 listBuilder; 

        protected override void Awake() {
            base.Awake();

            // Wraps the base presenters list, so the builder reads the same items the dropdown
            // manages.
            var holder = new ElementsHolderCustom<IDropdownElement>(presenters);
            listBuilder.LinkList(holder);
            isVisible.SetHandlerAndCall((value) => {
                listBuilder.IsActive = value;
            });
        }

        protected override void Show(Connection connection) {
            base.Show(connection);
            listBuilder.ScrollToTop();
        }

        protected override void RefreshPresentersView() {
            listBuilder.SetDirty();
        }
    }
}
