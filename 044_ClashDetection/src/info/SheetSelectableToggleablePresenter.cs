/*
 * Wraps a Sheet as a selectable, toggleable row in a grouped list, with a caption, a group id, an
 * ordering key and a filter string. The constructor copies an InitData and applies its toggle
 * state last, after the caption and group fields are set. RefreshView pushes the toggle, selection
 * and caption state to the view only while a view exists. Double-clicks on the view are re-raised
 * as this presenter's OnDoubleClick.
 */
using UnityEngine.Pool;
using ui;
using UnityEngine;
using ui6;
using ralveto;
using static ralveto.Project;
using ui.groups_list;
using Color = UnityEngine.Color;

namespace info {
    public class SheetSelectableToggleablePresenter : SelectableToggleablePresenter<ToggleDocumentElementView5, Sheet>, IToggleablePresenterInGroup,
        ICommonPresenterInGroup, IFilterableByString
    {
        /// <summary>
        /// Construction values for the presenter. The constructor fills caption and orderInGroup
        /// with the sheet's full name, starts untoggled, and takes the row height from the prefab.
        /// Because the fields are public, callers can override any of them before passing the
        /// struct on.
        /// </summary>
        public struct InitData
        {
            public Sheet data;
            public string caption;
            public string groupId;
            public string orderInGroup;
            public ToggleDocumentElementView5 prefab;
            public float height;
            public bool toggled;

            public InitData(Sheet data, string groupId, ToggleDocumentElementView5 prefab)
            {
                this.groupId = groupId;
                this.data = data;
                orderInGroup = data.GetFullName();
                caption = data.GetFullName();
                toggled = false;
                
                this.prefab = prefab;
                height = prefab.height;
            }
        }
        
        public string caption { get; private set; }
        
        public string groupId { get; set; }
        public string orderInGroup { get; set; }
        
        // Filterable interface implementation
        public string filterString { get; private set; }
        
        public event System.Action OnDoubleClick;

#region Initialize and refresh

        public SheetSelectableToggleablePresenter(InitData initdata) : base(initdata.data, initdata.prefab, initdata.height) {
            caption = initdata.caption;
            groupId = initdata.groupId;
            orderInGroup = initdata.orderInGroup;

            // The filter string is taken from the sheet's full name, not from the caption, so a
            // custom caption does not change what filtering matches.
            filterString = initdata.data.GetFullName();

            Toggle(initdata.toggled);
        }

        /// <summary>
        /// Replaces both the sheet and its displayed text, then redraws. This has no effect on
        /// screen while no view is bound.
        /// </summary>
        public void RefreshDataAndCaption(Sheet data, string caption) {
            this.data = data;
            this.caption = caption;
            RefreshView();
        }

        protected override void RefreshView() {
            if (IsViewExist) {
                View.Toggle(IsToggled);
                View.Select(IsSelected);
                View.SetText(caption);
            }
        }
#endregion
#region Subscription

        /// <summary>
        /// The base subscriptions run first and the double-click hook is added after them.
        /// UnsubscribeFromView removes the same hook, so the two calls must stay paired.
        /// </summary>
        protected override void SubscribeForView() {
            base.SubscribeForView();
            View.OnDoubleClick += View_OnDoubleClick;
        }

        protected override void UnsubscribeFromView() {
            base.UnsubscribeFromView();
            View.OnDoubleClick -= View_OnDoubleClick;
        }

        private void View_OnDoubleClick() {
            OnDoubleClick?.Invoke();
        }
#endregion
    }
}
