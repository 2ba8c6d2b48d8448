/*
 * Turns marker comments into chat message presenters and handles sending new comments and CDE
 * links. `Convert` is a lazy iterator, so presenters and their click subscriptions are only
 * created when the sequence is enumerated, and again on every new enumeration. The two `Convert2`
 * wrappers return that same sequence as other interface types through `IEnumerable` covariance.
 * `TryAddCdeFilesToChat` and `TrySendData` are separate entry points for picking gallery files and
 * for sending a chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using vim;

using aux;
using cde;
using Chat;
using File = System.IO.File;
using static IssueChatHelper;


public static class IssueChatHelper
{
    public static IEnumerable<IHasEmbeddedViewer> Convert2CallerHolder(Marker marker, Marker.Comment cmnt)
    {
        return Convert(marker, cmnt);
    }

    public static IEnumerable<IFiltarableMessage> Convert2IFiltarableMessages(Marker marker, Marker.Comment cmnt)
    {
        return Convert(marker, cmnt);
    }

    /// <summary>
    /// Each presenter gets a handler that reports its comment to `HandleCommentClicked`. Markup,
    /// CDE-link and attachment views also carry their own `HandleClick` handler, so a single click
    /// on them reaches both handlers. When `clicksHandler` is null, clicks do nothing.
    /// </summary>
    public static IEnumerable<IChatMessagePresenter> Convert(Marker marker, Marker.Comment cmnt, IChatItemsClickHandler clicksHandler = null)
    {
        foreach (var presenter in CreatePresenters())
        {
            presenter.OnClicked += () => clicksHandler?.HandleCommentClicked(((IChatMessageBasePresenter)presenter).Comment);
            yield return presenter;
        }

        // One comment yields zero or more presenters. The first matching type check wins and ends
        // the iterator with `yield break`, so the order of the checks decides which presenter a
        // comment gets.
        IEnumerable<IChatMessagePresenter> CreatePresenters()
        {
            //текстовый комментарий
            if (cmnt is Marker.TextComment toShow1)
            {
                yield return new TextMessage(marker, toShow1);
                yield break;
            }

            //комментарий с маркапом
            if (cmnt is Marker.MarkupsComment toShow2)
            {
                var view = new MarkupMessage(marker, toShow2);
                view.OnClicked += () => clicksHandler?.HandleClick(toShow2);
                yield return view;
                yield break;
            }

            // A diff can yield several presenters. For example, if `Fields` holds `CDELinks` plus
            // another field and two links were appended, the result is two `CdeAttachDiffMessage`
            // presenters followed by one `DiffTextMessage`.
            if (cmnt is Marker.DiffComment withCdeLinks)
            {
                if ((withCdeLinks.Fields & Marker.Field.CDELinks) != 0)
                {
                    var fieldBeforeChanges = withCdeLinks.Prev.cde_links;
                    var fieldAfterChanges = withCdeLinks.New.cde_links;

                    // Only appended links get a presenter; the removed ones are discarded.
                    Marker.CDELinks.Diff(fieldBeforeChanges, fieldAfterChanges,
                        removed: out _,
                        appended: out var newOnlyCDELinks);

                    if (newOnlyCDELinks != null && newOnlyCDELinks.Any())
                    {
                        for (int i = 0; i < newOnlyCDELinks.Count; i++)
                        {
                            var cdeLink = newOnlyCDELinks[i];
                            var view = new CdeAttachDiffMessage(marker, withCdeLinks, cdeLink);
                            // `cdeLink` is declared inside the loop body, so each lambda captures
                            // its own link.
                            view.OnClicked += () => clicksHandler?.HandleClick(withCdeLinks, cdeLink);
                            yield return view;
                        }
                    }
                }

                //cde_links обработан, но в DiffComment также были старые поля, которые тоже нужно отобразить

                if ((withCdeLinks.Fields & ~Marker.Field.CDELinks) != 0)
                {
                    // The text is joined before the yield, so the presenter never keeps a
                    // reference to the pooled list that is returned when this scope ends.
                    using var _ = UnityEngine.Pool.CollectionPool<List<string>, string>.Get(out var renderedFields);
                    withCdeLinks.GetMobileTexts(renderedFields);
                    string text = string.Join("\r\n", renderedFields);

                    if (!string.IsNullOrEmpty(text))
                    {
                        yield return new DiffTextMessage(marker, withCdeLinks, text);
                    }
                }

                yield break;
            }

            if (cmnt is Marker.AttachmentComment attachment)
            {
                var view = new AttachmentMessage(marker, attachment);
                view.OnClicked += () => clicksHandler?.HandleClick(attachment);
                yield return view;
                yield break;
            }

            // Any other comment type, including null, is logged and yields no presenter.
            UnityEngine.Debug.LogError("Exception: unknown message type: " + (cmnt?.GetType().ToString() ?? "null"));
        }
    }

    /// <summary>
    /// Opens the gallery in attach mode. Selected files are appended to `data.attaches` before
    /// `callback` runs, and closing the gallery also runs `callback`.
    /// </summary>
    public static void TryAddCdeFilesToChat(issue.ChatData data, Action callback)
    {
        //открыли каталог, подождали, ушли
        var gallery = LSingleton<Gallery>.Instance;
        gallery.ShowHistoryOrDefault();
        gallery.StartAttachOperation(onSelected, onClosed);

        void onSelected(List<issue.VimCdeLinkData> files)
        {
            foreach (var file in files)
            {
                data.attaches.Add(new(file));
            }
            callback?.Invoke();
        }

        void onClosed() => callback?.Invoke();
    }

    /// <summary>
    /// Returns false and does nothing when both lists are empty. Otherwise it records one
    /// `AddComment` stat plus one stat per image, document and photo. For example, images=2,
    /// documents=0, photos=1 gives four stats in total. It then clears the stashed draft for the
    /// marker and sends the comments and the links through separate calls.
    /// </summary>
    public static bool TrySendData(MarkerComponent markerComponent, List<Marker.Comment> comments, List<issue.VimCdeLinkData> cdeLinks,
        //статинстика
        int images, int documents, int photos)
    {
        //попытка отправки

        if (comments.Count > 0 || cdeLinks.Count > 0)
        {
            //общий параметр
            Statistics.AddStat(StatActionType.AddComment);
            for (int i = 0; i < images; i++)
            {
                Statistics.AddStat(StatActionType.ImageAddComment);
            }
            for (int i = 0; i < documents; i++)
            {
                Statistics.AddStat(StatActionType.DocumentAddComment);
            }
            for (int i = 0; i < photos; i++)
            {
                Statistics.AddStat(StatActionType.AlbumPhotoAddComment);
            }

            //отправка
            LSingleton<MarkersStash>.Instance.ClearSavedData(markerComponent.data);
            if (comments.Count > 0)
            {
                MarkersHelperShared.Send(markerComponent.data, comments);
            }
            if (cdeLinks.Count > 0)
            {
                MarkersHelper.UserRequestedMarkerCDELinksAttach(markerComponent, cdeLinks);
            }

            return true;
        }


        return false;
    }
}
