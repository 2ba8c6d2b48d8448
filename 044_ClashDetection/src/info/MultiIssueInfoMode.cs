/*
 * Drives the info panel while several clashes are edited as one batch, holding one
 * MultiIssueInfoContainer at a time. Refresh swaps in a container: it unhooks the previous
 * container's handlers, calls ge.ClearPresenters, hooks the container's OnApplied and three events
 * of ge.chatMessageView, then attaches the container to ge. A null container clears the mode
 * instead. Each chat handler copies the container's current state into a fresh
 * MultiEditIssuesOpenData with the scroll position reset to zero. It then passes that copy to
 * SceneScreenLogic along with the texture, or, for file links, to a callback that opens the panel
 * with it.
 */
using System;
using ui;
using UnityEngine;
using UnityEngine.Pool;
using ui6;
using ui.groups_list;
using ui.screens;
using ralveto;
using aux;

namespace info {
    /// <summary>
    /// Represents the "multiple issue" ("multiple element edit") mode, where all changes are treated as a batch for all selected clashes.
    /// One instance, but multiple data.
    /// </summary>
    public sealed class MultiIssueInfoMode : BaseIssueInfoMode {
        /// <summary>
        /// Re-raised from whichever container is attached, through DispatchMultiEditApplied, so
        /// listeners subscribe here once and keep receiving it when the container is swapped.
        /// </summary>
        public event Action OnApplied;

        private MultiIssueInfoContainer multiEditItem;
        public override bool IsActive => multiEditItem != null;

        public override void Refresh() {
            Refresh(multiEditItem);
        }

        /// <summary>
        /// Unsubscribing before reassigning keeps exactly one set of handlers attached. Without it,
        /// refreshing with the same container would hook its events twice. When the new value is
        /// null, Clear finds the field already null and does not unsubscribe a second time.
        /// </summary>
        public void Refresh(MultiIssueInfoContainer multiEditItem) {
            if (this.multiEditItem != null) Unsubscribe();

            this.multiEditItem = multiEditItem;
            if (this.multiEditItem == null) {
                Clear();
                return;
            }
            
            // Presenters are cleared before the container attaches, and handlers are hooked before
            // AttachTo, so events raised during attachment already reach this mode.
            ge.ClearPresenters();
            Subscribe();
            this.multiEditItem.AttachTo(ge);
        }
        
        /// <summary>
        /// There is no null check, so a container must already be attached. The scroll rect is
        /// resized after the data refresh and before the position is set, so the stored position is
        /// applied against the new content size.
        /// </summary>
        public void RefreshByOpenData(MultiEditIssuesOpenData openData) {
            multiEditItem.RefreshByOpenData(openData);
            ge.RefreshScrollRectSize();
            ge.SetScrollPosition(openData.ScrollPosition);
        }

        /// <summary>
        /// Does nothing when no container is attached.
        /// </summary>
        public void Apply() {
            multiEditItem?.TryApply();
        }

        private void Subscribe() {
            multiEditItem.OnApplied += DispatchMultiEditApplied;
            ge.chatMessageView.OnEditTextureRequested += EditTextureFromChatFieldRequestHandler;
            ge.chatMessageView.OnAttachCdeFileClicked += AttachCdeLinks;
            ge.chatMessageView.OnPasteTextureRequested += PasteTextureHandler;
        }
        
        private void Unsubscribe() {
            multiEditItem.OnApplied -= DispatchMultiEditApplied;
            ge.chatMessageView.OnEditTextureRequested -= EditTextureFromChatFieldRequestHandler;
            ge.chatMessageView.OnAttachCdeFileClicked -= AttachCdeLinks;
            ge.chatMessageView.OnPasteTextureRequested -= PasteTextureHandler;
        }
        
        private void DispatchMultiEditApplied() {
            OnApplied?.Invoke();
        }
        
        public override void Clear() {
            base.Clear();
            if (multiEditItem != null) {
                Unsubscribe();
                multiEditItem = null;
            }
        }

        public override void RefreshFieldsAccessibility() {
            multiEditItem?.RefreshFieldsAccessibility();
        }

        /// <summary>
        /// Pairs a texture, wrapped as LocalTexture, with the state snapshot of the panel it came
        /// from, and is handed to SceneScreenLogic as one value.
        /// </summary>
        public readonly struct EditTextureFromInfoData {
            public readonly LocalTexture Texture;
            public readonly MultiEditIssuesOpenData Data;

            public EditTextureFromInfoData(LocalTexture texture, MultiEditIssuesOpenData data) {
                Texture = texture;
                Data = data;
            }
        }

        private void PasteTextureHandler(Texture2D texture) {
            if (multiEditItem == null) {
                Debug.LogError("Can't get multiEdit info");
                return;
            }

            // The snapshot is a new object filled from the container, so later edits to the
            // container do not change what is handed off.
            var openData = new MultiEditIssuesOpenData();
            multiEditItem.FillDataContainer(openData);
            openData.ScrollPosition = 0;
            var pasteData = new EditTextureFromInfoData(new LocalTexture(texture), openData);

            LSingleton<SceneScreenLogic>.Instance.StartTryingToPasteTextureFromChatFieldInfoPanel(pasteData);
        }
        
        private void EditTextureFromChatFieldRequestHandler(ChatMessageController6.EditTextureData data) {
            if (multiEditItem == null) {
                Debug.LogError("Can't get multiEdit info");
                return;
            }

            var openData = new MultiEditIssuesOpenData();
            multiEditItem.FillDataContainer(openData);
            // Records which chat attachment is being edited, taken from the event data, alongside
            // the rest of the snapshot.
            openData.ChatData.editedTextureIndex = data.AttachIndex;
            openData.ScrollPosition = 0;
            var editData = new EditTextureFromInfoData(new LocalTexture(data.Texture), openData);

            LSingleton<SceneScreenLogic>.Instance.StartEditTextureFromChatFieldInfoPanel(editData);
        }

        private void AttachCdeLinks() {
            if (multiEditItem == null) {
                Debug.LogError("Can't get mutliEdit info");
                return;
            }

            var openData = new MultiEditIssuesOpenData();
            multiEditItem.FillDataContainer(openData);
            openData.ScrollPosition = 0f;

            // The snapshot's ChatData receives the added files, and the callback reopens the
            // multi-select info panel from that same snapshot.
            IssueChatHelper.TryAddCdeFilesToChat(openData.ChatData, callback: () => { MarkersHelper.OpenITWithMultiSelectInfoPanel(openData); } );
        }
    }
}
