/*
 * Groups a run of chat attachments from one reporter into a single message body. It spaces them,
 * combines their delivery state, filters them and reports the total height. AddAttach gives each
 * child presenter a vertical offset based on the previous child, points the child back to this
 * body and recalculates the height whenever the child's height changes. Heights come from the
 * prefab's layout values, so they are known before any view exists. Create spawns a pooled view
 * and builds the child views, and Release returns them. Every height change raises OnHeightChanged
 * and refreshes the view's date, user and status.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using aux;
using services;
using ui6;
using UnityEngine;

namespace Chat
{
    public class ChatMessageBodyPresenter : IDrawableCustomHeight, IDrawable, IFilterable, IHasHeight, IChatMessageBodyFilterable,
        IChatMessageGroupPresenter<IChatMessagePresenter>
    {
        /// <summary>
        /// Carries the prefab that both spawns the view and supplies layout heights for
        /// measurement.
        /// </summary>
        public class Context {
            public ChatMessageBodyView Prefab;
        }
        /// <summary>
        /// Passed by ref to the view on each refresh; its HasDetails value chooses which header
        /// height the prefab reports.
        /// </summary>
        private ChatMessageBodyBaseView.UserRefreshData userData;
        private ChatMessageBodyView prefab;
        private ChatMessageBodyView view;
        private List<IChatMessagePresenter> children = new List<IChatMessagePresenter>();
        /// <summary>
        /// Controls whether the date row is shown; when on, dateObjectHeight is added to the body
        /// height and to attachment positions.
        /// </summary>
        private bool dateObjectEnabled = false;

        private float dateObjectHeight => prefab.ViewElements.DateObjectHeight;
        private float containerElementsHeight;
        private float headerHeight => prefab.GetHeaderHeight(!userData.HasDetails);
        private float statusHeight => prefab.ViewElements.StatusHeight;
        public bool isFiltered { get; set; }
        /// <summary>
        /// Sum of the header, the optional date row, the unfiltered children, the fixed offsets
        /// and, while not posted, the status row; only SetHeight assigns it.
        /// </summary>
        public float height {get;private set;}

        /// <summary>
        /// Check if drawable already has created View
        /// </summary>
        public bool IsViewExist => view != null;

        public string Reporter { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsPosted { get; private set; }
        public bool IsDelivering { get; private set; }
        public bool IsOffline { get; private set; }

        public IReadOnlyList<IChatMessagePresenter> Children => children;

        public event Action OnHeightChanged;
        public event Action OnClicked;

        /// <summary>
        /// Reporter and creation time come from the first attachment. The date row starts hidden
        /// until SetIsDateViewVisible turns it on.
        /// </summary>
        public ChatMessageBodyPresenter(IChatMessagePresenter attach, Context context)
        {
            prefab = context.Prefab;
            Reporter = attach.Reporter;
            CreatedAt = attach.CreatedAt;
            dateObjectEnabled = false;
            AddAttach(attach);

            userData = new ChatMessageBodyBaseView.UserRefreshData(Reporter);
        }

        /// <summary>
        /// Height is recalculated before the view is touched, so OnHeightChanged listeners get the
        /// new size even when no view exists.
        /// </summary>
        public void SetIsDateViewVisible(bool value)
        {
            dateObjectEnabled = value;
            RecalcHeight();

            if (IsViewExist)
            {
                if (value)
                    view.ShowDate(CreatedAt);
                else
                    view.HideDate();
            }
        }
        /// <summary>
        /// Offsets are set before the child is appended, because they compare the new child with
        /// the current last one; appending first would make the child compare with itself.
        /// Afterwards delivery status is combined again and the height recalculated, and if a view
        /// already exists the child's view is created at once.
        /// </summary>
        public void AddAttach(IChatMessagePresenter attach)
        {
            SetupVerticalsOffsets();
            children.Add(attach);
            attach.Body = this;
            SubscribeForEvents();
            if (IsViewExist)
                attach.Create(view);

            RefreshDeliveringStatus();
            RecalcHeight();

            void SubscribeForEvents()
            {
                attach.OnHeightChanged += RecalcHeight;
            }
            void SetupVerticalsOffsets()
            {
                // True only while the body has no children yet, which is the case for the
                // attachment passed to the constructor.
                attach.FirstAttachment = children.Count == 0;

                bool isFirstAttch = children.Count == 0;
                IChatMessagePresenter lastAttach = null;
                if (!isFirstAttch)
                    lastAttach = children[children.Count - 1];

                bool _isFile = IsPresenterFile(attach);

                // Examples: text after text gets a first offset of 8, while text after an image
                // gets 0; an image gets 8 only after a non-image; a file or CDE image gets 4 only
                // after a non-file. A type that fits none of these branches gets no
                // SetVerticalOffsets call.
                if (attach.MessageType == eChatMessageType.Text)
                {
                    if (!isFirstAttch && lastAttach.MessageType == eChatMessageType.Text)
                        attach.SetVerticalOffsets(8, 0);
                    else
                        attach.SetVerticalOffsets(0, 0);
                }
                else if (attach.MessageType == eChatMessageType.Image)
                {
                    if (!isFirstAttch && lastAttach.MessageType != eChatMessageType.Image)
                        attach.SetVerticalOffsets(8, 0);
                    else
                        attach.SetVerticalOffsets(0, 0);
                }
                else if (_isFile)
                {
                    if (!isFirstAttch && !IsPresenterFile(lastAttach))
                        attach.SetVerticalOffsets(4, 0);
                    else
                        attach.SetVerticalOffsets(0, 0);
                }
            }
            bool IsPresenterFile(IChatMessagePresenter _presenter)
            {
                var _type = _presenter.MessageType;
                return _type == eChatMessageType.File || _type == eChatMessageType.CdeImage;
            }
        }

        /// <summary>
        /// Returns null when no child has the given GUID.
        /// </summary>
        public IChatMessagePresenter FindComment(Guid guid)
            => children.Find(a => a.GUID == guid);

        /// <summary>
        /// Does nothing when a view already exists, so repeated calls don't spawn duplicates. Child
        /// views are built before the click subscription and the final date, user and status
        /// refresh.
        /// </summary>
        public void Create(Transform parent)
        {
            if (!IsViewExist)
            {
                view = ElementsPool.Spawn(prefab, parent);
                RefreshAttachmentsView();

                SubscribeForEvents();

                RefreshView();
            }
        }

        /// <summary>
        /// Child views are released before the body view is recycled; clearing view afterwards lets
        /// a later Create spawn a fresh one.
        /// </summary>
        public void Release()
        {
            if (IsViewExist)
            {
                UnsubscribeFromEvents();
                foreach (var attach in children)
                {
                    attach.ReleaseView();
                }
                view.BeforeRecycle();
                ElementsPool.Release(view, false);
                view = null;
            }
        }

        /// <summary>
        /// Callers pass y as a positive distance and the view receives its negation.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (view != null)
            {
                view.SetPosition(x, -y);
            }
        }

        private void RefreshView()
        {
            if (IsViewExist)
            {
                view.RefreshDateTimeAndUser(CreatedAt, ref userData);
                if (dateObjectEnabled)
                    view.ShowDate(CreatedAt);
                else
                    view.HideDate();

                view.RefreshStatusCaption(!IsPosted);
                view.SetIsOffline(IsOffline);
            }
        }
        /// <summary>
        /// The body counts as posted only if every child is posted, and as delivering or offline if
        /// any child is; with no children it counts as posted. The height is recalculated only when
        /// one of these flags changes, since the status row is counted while not posted.
        /// </summary>
        public void RefreshDeliveringStatus()
        {
            bool wasPosted = IsPosted;
            bool wasDelivering = IsDelivering;
            bool wasOffline = IsOffline;

            IsPosted = true;
            IsDelivering = false;
            IsOffline = false;

            children.ForEach(a =>
            {
                IsPosted &= a.IsPosted;
                IsDelivering |= a.IsDelivering;
                IsOffline |= a.IsOffline;
                a.RefreshCommonView();
            });

            if (wasPosted != IsPosted || wasDelivering != IsDelivering || wasOffline != IsOffline)
                RecalcHeight();

            if (IsViewExist)
            {
                view.RefreshStatusCaption(!IsPosted);
                view.SetIsOffline(IsOffline);
            }
        }

        /// <summary>
        /// Returns the distance from the body's top to the attachment, or to its middle when center
        /// is true: the header, the optional date row, then the heights of the children before it.
        /// Example: header 40, date row 20, one earlier child of 19 and a target of 30 with center
        /// gives 40+20+19+15 = 94. Returns -1 when no child matches attachId.
        /// </summary>
        public float GetAttachLocalPosition(IAttachId attachId, bool center)
        {
            var attachPresenter = children.Find(c => c.IsThis(attachId));
            if (attachPresenter == null)
            {
                return -1;
            }

            float result = headerHeight;
            if (dateObjectEnabled)
                result += dateObjectHeight;

            foreach (var attach in children)
            {
                if (attach == attachPresenter)
                {
                    if (center)
                        result += attach.GetHeight(prefab) / 2;
                    return result;
                }
                else
                {
                    result += attach.GetHeight(prefab);
                }
            }

            return -1;
        }

        /// <summary>
        /// If the reporter or their friendly name matches the regex, the body and all its children
        /// stay visible. Otherwise the callback decides for each child, and the body is hidden only
        /// if every child is hidden. A null regex or an empty reporter skips the name match.
        /// </summary>
        public void RunFilter(Regex wildcardRegex, Func<IFiltarableMessage, bool> isChildMatchFilter)
        {
            bool isMatchReporter = false;

            bool isValidReporter = wildcardRegex != null && !string.IsNullOrEmpty(Reporter);

            if (isValidReporter)
            {
                isMatchReporter |= wildcardRegex.IsMatch(Reporter);

                var friendlyName = Singleton<AccountController>.Instance.GetUserName(Reporter);
                isMatchReporter |= wildcardRegex.IsMatch(friendlyName);
            }

            if (isMatchReporter)
            {
                isFiltered = false;
                children.ForEach(a => a.IsFiltered = false);
            }
            else
            {
                isFiltered = true;
                foreach (var a in children)
                {
                    a.IsFiltered = !isChildMatchFilter(a);
                    isFiltered &= a.IsFiltered;
                }
            }

            RecalcHeight();
            RefreshAttachmentsView();
        }

        public void ClearIsFiltered()
        {
            isFiltered = false;
            foreach (var child in children)
            {
                child.IsFiltered = false;
            }

            RecalcHeight();
            RefreshAttachmentsView();
        }

        /// <summary>
        /// Releases every child view, then recreates only the unfiltered ones, so filter changes
        /// show without respawning the body view.
        /// </summary>
        private void RefreshAttachmentsView()
        {
            children.ForEach(a => a.ReleaseView());
            if (IsViewExist)
            {
                foreach (var chatMessagePresenter in children)
                {
                    if (!chatMessagePresenter.IsFiltered)
                        chatMessagePresenter.Create(view);
                }
            }
        }

        private void SubscribeForEvents()
        {
            if (IsViewExist)
                view.OnClicked += ClickHandler;
        }
        private void UnsubscribeFromEvents()
        {
            if (IsViewExist)
            {
                view.OnClicked -= ClickHandler;
            }
        }

        private void ClickHandler()
        {
            OnClicked?.Invoke();
        }

        private void ViewHeightChangedHandler(float value)
        {
            SetHeight(value);
        }

        /// <summary>
        /// Example: header 40, date row 20, visible children of 19 and 27, offsets 24, and a status
        /// row of 16 while not posted gives 146. Filtered children add nothing.
        /// </summary>
        private void RecalcHeight()
        {
            float _height = headerHeight;

            if (dateObjectEnabled)
                _height += dateObjectHeight;

            foreach (var attach in children)
            {
                if (!attach.IsFiltered)
                    _height += attach.GetHeight(prefab);
            }
            _height += prefab.ViewElements.VerticalOffsets;

            if (!IsPosted)
                _height += statusHeight;

            SetHeight(_height);
        }

        /// <summary>
        /// An equal value is ignored, so OnHeightChanged fires and the view refreshes only on a
        /// real change.
        /// </summary>
        private void SetHeight(float value)
        {
            if (height != value)
            {
                height = value;
                OnHeightChanged?.Invoke();

                RefreshView();
            }
        }

    }
}
