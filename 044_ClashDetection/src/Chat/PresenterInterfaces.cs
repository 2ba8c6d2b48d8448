/*
 * Declares the chat contracts. A message presenter creates and releases its view, reports its
 * height, and can be tested against type flags and a regular expression for filtering. Attachment
 * containers accept file, image and CDE file elements, and a click handler takes each comment
 * kind. Chat elements expose their type, date, background and transform, and can be recycled.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ui6;
using UnityEngine;
using vim;
using static vim.Marker;
using Color = UnityEngine.Color;

namespace Chat
{
    public interface IChatMessagePresenter : IFiltarableMessage, IHasEmbeddedViewer, IChatMessageBasePresenter
    {
        ChatMessageBodyPresenter Body { get; set; }
        bool IsFiltered { get; set; }
        bool FirstAttachment { get; set; }
        bool IsPosted { get; }
        bool IsDelivering { get; }
        bool IsOffline { get; }
        bool IsPinned { get; set; }
        event Action OnClicked;
        event Action OnHeightChanged;
        void Create(ChatMessageBodyView view);
        /// <summary>
        /// Height is measured with a view prefab rather than the view passed to Create, so it can
        /// be asked for before a view exists.
        /// </summary>
        float GetHeight(ChatMessageBodyView viewPrefab);
        void RefreshCommonView();
        void SetVerticalOffsets(int top, int bot);
        void ReleaseView();
        bool IsThis(IAttachId attachId);
    }

    public interface IFiltarableMessage
    {
        Comment cmnt { get; }
        bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags);
        bool IsMatchesStringFilter(Regex wildcardRegex);
    }

    public interface IMarkerAttachmentsElement
    {
        void AddFileElement(AttachmentComment attach);
        void AddImageElement(Marker marker, AttachmentComment attach);
        void AddCdeFileElement(DiffComment diffCmnt, CDELink cdeLink);
    }

    public interface IChatMessageBodyFilterable
    {
        /// <summary>
        /// Each child message is tested through the given delegate, so the body applies whatever
        /// rule the caller supplies.
        /// </summary>
        void RunFilter(Regex wildcardRegex, Func<IFiltarableMessage, bool> isChildMatchFilter);
    }

    public interface IChatItemsClickHandler
    {
        /// <summary>
        /// The three HandleClick overloads are chosen at compile time by argument type, so the
        /// caller's static type decides which one runs.
        /// </summary>
        void HandleClick(MarkupsComment markupCmnt);
        void HandleClick(AttachmentComment data);
        void HandleClick(DiffComment diff, CDELink link);
        void HandleCommentClicked(Comment comment);
    }

    public enum eChatElement
    {
        ATTACHES,
        TEXT,
        MARKUP
    }

    public interface iChatElement6 : IGotBackground
    {
        eChatElement eType { get; }
        DateTime Date { get; }
        Color GetBackground { get; }
        RectTransform RectTransform { get; }
        event Action OnClick;
        List<Comment> GetComments();
        void RefreshCommonData(Comment comment);
        void ShowDate(DateTime date);
        void HideDate();
        void Recycle();
        void SetParent(Transform parent);
    }
}
