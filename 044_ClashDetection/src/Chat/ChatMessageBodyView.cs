/*
 * Unity view for one chat message body. It spawns attachment views of each kind under
 * attachmentsParent, forwards clicks and publishes its rendered height. Its LayoutElements expose
 * the minimum heights of the date, header and status rows. The presenter reads these from the
 * prefab to measure a body before any instance exists. Each Create method spawns a child view from
 * the matching prefab, fills it and records it in spawnedViews.
 */
using System;
using System.Collections.Generic;
using issueTracker.chat;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace Chat
{
    public class ChatMessageBodyView : ChatMessageBodyBaseView
    {
        /// <summary>
        /// Heights come from each LayoutElement's minHeight rather than a live rect, so they can be
        /// read on the prefab.
        /// </summary>
        [Serializable]
        public class LayoutElements
        {
            [SerializeField] private LayoutElement dateObject;
            [SerializeField] private LayoutElement header;
            [SerializeField] private LayoutElement statusContainer;

            public float DateObjectHeight => dateObject.minHeight;
            public float HeaderHeight => header.minHeight;
            public float StatusHeight => statusContainer.minHeight;
            /// <summary>
            /// Fixed extra space added once to every body height; it is serialized, so the value
            /// set in the inspector replaces 24.
            /// </summary>
            public float VerticalOffsets = 24;
        }

        public LayoutElements ViewElements;

        [SerializeField] private Button          clickArea;
        [SerializeField] private ChatMessageTextView     textPrefab;
        [SerializeField] private ChatMessageDiffTextView diffTextPrefab;
        [SerializeField] private ChatMessageImageView    imagePrefab;
        [SerializeField] private ChatMessageMarkupView   markupPrefab;
        [SerializeField] private ChatMessageFileView     filePrefab;

        /// <summary>
        /// Child views spawned by the Create methods, in creation order.
        /// </summary>
        private List<ChatMessageBaseView> spawnedViews = new List<ChatMessageBaseView>();

        private EventedProperty<float> height = new EventedProperty<float>();
        public IGetEventedProperty<float> Height => height;

        /// <summary>
        /// Text components of the prefabs, used to measure caption height without spawning a view.
        /// </summary>
        public Text NormalTextComponent => textPrefab. TextComponent;
        public Text DiffTextComponent   => diffTextPrefab. TextComponent;

        public event Action OnClicked;

        protected void Awake()
        {
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
        }

        /// <summary>
        /// Copies the rect height into the evented property every frame, so subscribers of Height
        /// can follow layout changes.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            height.Value = (float)rectTransform.rect.height;
        }

        public ChatMessageDiffTextView CreateDiffTextMessage(string text)
        {
            var messageView = diffTextPrefab.Spawn(attachmentsParent);
            spawnedViews.Add(messageView);
            messageView.SetText(text);
            return messageView;
        }

        public ChatMessageTextView CreateTextMessage(string text)
        {
            var messageView = textPrefab.Spawn(attachmentsParent);
            spawnedViews.Add(messageView);
            messageView.SetText(text);
            return messageView;
        }

        public ChatMessageImageView CreateImageMessage(Marker marker, Marker.BaseAttachmentComment attach)
        {
            var messageView = imagePrefab.Spawn(attachmentsParent);
            messageView.Refresh(marker, attach);
            spawnedViews.Add(messageView);
            return messageView;
        }
        public ChatMessageMarkupView CreateMarkupMessage(Marker marker, Marker.MarkupsComment comment, string diffText)
        {
            var messageView = markupPrefab.Spawn(attachmentsParent);
            messageView.Refresh(marker, comment, diffText);
            spawnedViews.Add(messageView);
            return messageView;
        }

        public ChatMessageFileView CreateFileMessage(string name, string size)
        {
            var messageView = filePrefab.Spawn(attachmentsParent);
            messageView.Refresh(name, size);
            spawnedViews.Add(messageView);
            return messageView;
        }
        /// <summary>
        /// Uses the same file prefab as CreateFileMessage, but fills it with an icon instead of a
        /// size.
        /// </summary>
        public ChatMessageFileView CreateCDEFileMessage(string name, Sprite cdeIcon)
        {
            var messageView = filePrefab.Spawn(attachmentsParent);
            messageView.Refresh(name, cdeIcon);
            spawnedViews.Add(messageView);
            return messageView;
        }
    }
}
