/*
 * Drives the info panel for one clash at a time through an IEditItem, which can be replaced by
 * another item. Refresh attaches the item to ge, and a null item clears the mode.
 */
using ui;
using UnityEngine;

namespace info {
    /// <summary>
    /// Represents the "single issue" ("single element edit") mode, where all changes are treated for only one clash.
    /// It can be reused for different clashes.
    /// </summary>
    public sealed class SingleIssueInfoMode : BaseIssueInfoMode {
        private IEditItem currentItem;

        public override bool IsActive => currentItem != null;

        public override void Refresh() {
            Refresh(currentItem);
        }

        public void Refresh(IEditItem infoItem) {
            if (infoItem == null) {
                Clear();
                return;
            }
            
            // Open edit panels are closed only when the item really changes, meaning a different
            // Id or a different clash pair. Refreshing the same item keeps them open.
            if (currentItem == null
                || currentItem.Id != infoItem.Id
                || !ClashIdCompare.ClashesSame(currentItem.clashId, infoItem.clashId)) {
                ForceCloseAnyEditPanel();
            }
            currentItem = infoItem;
            
            // The presenters are rebuilt on every refresh, even when the item is unchanged.
            ge.ClearPresenters();
            infoItem.AttachTo(ge);
        }
        
        public override void Clear() {
            base.Clear();
            currentItem = null;
        }

        public override void RefreshFieldsAccessibility() {
            currentItem?.RefreshFieldsAccessibility();
        }

        /// <summary>
        /// The item needs to expose its Id and clashId for change detection, and to attach itself
        /// to ge.
        /// </summary>
        public interface IEditItem {
            string Id { get; }
            ClashPair? clashId { get; }
            
            void AttachTo(InfoElements6 ge);
            void RefreshFieldsAccessibility();
        }
    }
}
