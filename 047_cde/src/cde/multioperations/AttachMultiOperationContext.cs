/*
 * Collects the selected items that are not folders and, on commit, turns each into a link and
 * passes the list to the attach callback. Aborting calls the abort callback instead. The base
 * context keeps the selection and calls ApplyChanges from Commit.
 */
using System;
using System.Collections.Generic;
using aux;
using issue;

namespace cde.multioperations {

    public class AttachMultiOperationContext : BaseMultiOperationContext {

        private Action<List<VimCdeLinkData>> onAttach;

        private Action onAbort;

        public override string OperationDescription => UserText.AttachCDEMultiOpDescription;

        public override bool IsAffectCDEItemFlags => false;

        public AttachMultiOperationContext(Action<List<VimCdeLinkData>> onAttach, Action onAbort) {
            this.onAttach = onAttach;
            this.onAbort = onAbort;
        }

        public override bool IsItemSelectable(BaseMultiOperationItem item) {
            return !item.IsFolder;
        }

        public override bool IsItemInteractable(BaseMultiOperationItem item) {
            return true;
        }

        public override void OnBeforeAbort() {
            onAbort?.Invoke();
        }

        /// <summary>
        /// Items whose ToCDELink has no value are skipped, so the callback can receive fewer links
        /// than items selected, or an empty list.
        /// </summary>
        protected override void ApplyChanges() {
            List<VimCdeLinkData> links = new List<VimCdeLinkData>();
            foreach (var item in selectedItems) {
                var link = item.ToCDELink();
                if (link.HasValue) {
                    links.Add(link.Value);
                }
            }
            onAttach?.Invoke(links);
        }

        public override MultiOperationType MultiOperationType => MultiOperationType.Attach;
    }
}
