/*
 * Shared base for chat message presenters, each wrapping one typed comment and its marker. A
 * presenter can outlive its view. Create builds a view only when none exists, pushes delivering,
 * offset and pin state, and hooks the click. ReleaseView unhooks and recycles the view, after
 * which Create may run again. Offsets and pin state live in fields, so they survive recycling and
 * are reapplied on the next Create. Subclasses supply type, height, filters, view creation and
 * viewer lookup.
 */
using System;
using System.Text.RegularExpressions;
using vim;
using embedded_viewer;
using issueTracker.chat;
using ui6;
using UnityEngine;

namespace Chat
{
    public abstract class BaseMessage<T> : IChatMessagePresenter, IFiltarableMessage, IHasEmbeddedViewer, IChatMessageBasePresenter
        where T : Marker.Comment
    {
        #region data

        /// <summary>
        /// Extra height added by GetHeight while the message is pinned.
        /// </summary>
        protected const int pinnedContainerHeight = 24;
        /// <summary>
        /// Fixed text width that subclasses use when measuring wrapped captions.
        /// </summary>
        protected const int contentWidth = 231;
        
        protected int offsetTop;
        protected int offsetBottom;

        protected T comment;
        protected ChatMessageBaseView view;

        private bool isPinned;
        
        private float lastHeight;

        #endregion // data

        #region methods

        public event Action OnHeightChanged;
        public event Action OnClicked;
        
        public abstract eChatMessageType MessageType { get; }

        protected abstract float defaultHeight { get; }

        protected BaseMessage(Marker marker, T cmnt)
        {
            Marker = marker;
            comment = cmnt;
            lastHeight = defaultHeight;
        }

        public void Create(ChatMessageBodyView view)
        {
            // Unhooking first stops a repeated Create on an existing view from attaching the click
            // handler twice.
            UnsubscribeFromEvents();
            
            // An existing view is reused; only a presenter without a view asks the subclass to
            // build one.
            if (IsViewExists == false)
            {
                this.view = CreateView(view);
            }

            RefreshCommonView();
            SubscribeForEvents();
        }

        public virtual float GetHeight(ChatMessageBodyView viewPrefab)
        {
            // The result is the default height plus the pin strip when pinned, e.g. a pinned
            // 48-high file message gives 72. It checks isPinned, so HidePin does not remove the
            // 24.
            float height = defaultHeight;
            if (isPinned)
            {
                height += pinnedContainerHeight;
            }

            return height;
        }

        public void RefreshCommonView()
        {
            if (IsViewExists)
            {
                view.SetIsDelivering(IsDelivering);
                view.SetVerticalOffsets(offsetTop, offsetBottom);
                view.SetIsPinned(isPinContainerVisible);
            }
        }
        
        public abstract bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags);
        
        public abstract bool IsMatchesStringFilter(Regex wildcardRegex);

        public abstract IAttachmentViewerCaller TryGetEmbeddedViewerCaller();

        public void SetVerticalOffsets(int top, int bot)
        {
            offsetTop = top;
            offsetBottom = bot;
            // The offsets are stored even with no view, so the next Create applies them.
            view?.SetVerticalOffsets(top, bot);
        }

        public void ReleaseView()
        {
            // The click handler is unhooked before recycling, so the pooled view no longer calls
            // back into this presenter.
            UnsubscribeFromEvents();
            
            if (view != null)
            {
                view.BeforeRecycle();
                view.Recycle();
            }
            // The field is cleared in every case, so IsViewExists turns false and the next Create
            // builds a fresh view.
            view = null;
        }
        
        public virtual bool IsThis(IAttachId attachId)
        {
            return false;
        }

        protected abstract ChatMessageBaseView CreateView(ChatMessageBodyView parent);
        
        protected virtual void SubscribeForEvents()
        {
            if (IsViewExists)
            {
                view.OnClicked += ClickHandler;
            }
        }

        protected virtual void UnsubscribeFromEvents()
        {
            if (IsViewExists)
            {
                view.OnClicked -= ClickHandler;
            }
        }
        
        private void ViewHeightChangedHandler(float height)
        {
            if (height != lastHeight)
            {
                lastHeight = height;
                FireHeightChangedEvent();
            }
        }

        private void ClickHandler()
        {
            OnClicked?.Invoke();
        }
        
        protected void FireHeightChangedEvent()
        {
            OnHeightChanged?.Invoke();
        }

        #endregion // methods

        #region properties

        public Marker.Comment Comment
        {
            get { return comment; }
        }

        public Marker Marker { get; set; }
        
        public Guid GUID
        {
            get { return comment.GUID; }
        }

        public DateTime CreatedAt
        {
            get { return comment.Created; }
        }

        public String Reporter
        {
            get { return comment.Reporter; }
        }

        public bool FirstAttachment { get; set; }

        public bool IsPosted
        {
            get { return comment.isPosted; }
        }

        public bool IsDelivering
        {
            get { return comment.IsDelivering(); }
        }

        public bool IsOffline
        {
            get { return comment.IsOffline(); }
        }

        public bool IsFiltered { get; set; }

        public bool IsViewExists
        {
            get { return view != null; }
        }

        public bool IsPinned
        {
            get => isPinned;
            set
            {
                // Only a real change touches the view. Without a view, the state is applied later
                // by Create.
                if (isPinned != value)
                {
                    isPinned = value;
                    view?.SetIsPinned(isPinContainerVisible);
                }
            }
        }

        public bool HidePin { get; set; }

        /// <summary>
        /// The pin strip is visible only when pinned and not hidden.
        /// </summary>
        private bool isPinContainerVisible => HidePin == false && IsPinned;

        public ChatMessageBodyPresenter Body { get; set; }

        /// <summary>
        /// Exposes the typed comment to filters through the non-generic interface.
        /// </summary>
        Marker.Comment IFiltarableMessage.cmnt => comment;
        
        #endregion // properties
    }
}
