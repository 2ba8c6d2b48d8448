/*
 * Turns a marker diff comment into readable change sentences, either joined into one text or
 * written to a list with rich-text colour tags. GetAllDiffComments is a lazy iterator that checks
 * each changed field in a fixed order. It reports a field only if the field is also set in
 * MarkerFieldsDifference.visibleIssueChanges, and one field may yield several lines. Helpers
 * resolve emails to full names, and priorities, visibility and colours to localized text. GetText
 * reuses a single static StringBuilder and clears it after every call.
 */
using aux; 
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public static class DiffCommentExtension
{
    /// <summary>
    /// Localization key for the sentence yielded when the Color field changed.
    /// </summary>
    const string changedStampColorKey = "Chat.DiffComment.ChangedStampColor";

    private static StringBuilder _stringBuilder;
    /// <summary>
    /// The builder is created lazily and shared across calls; GetText leaves it empty after each
    /// call.
    /// </summary>
    private static StringBuilder stringBuilder => _stringBuilder ??= new StringBuilder();

    private const string darkGreyColor = "#666666";

    /// <summary>
    /// Each sentence becomes one line, so the result ends with a newline, or is empty when nothing
    /// visible changed.
    /// </summary>
    public static string GetText(this vim.Marker.DiffComment diff)
    {
        var builder = stringBuilder;
        foreach (var diffComment in GetAllDiffComments(diff))
        {
            builder.AppendLine(diffComment);
        }

        // The text must be copied out before Clear, or the builder's content would be lost.
        string result = builder.ToString();
        builder.Clear();
        return result;
    }

    /// <summary>
    /// Converts the int to a ColorTypeEnum and looks up its localization key. If the map has no
    /// entry for that colour, the enum name itself is localized as the key.
    /// </summary>
    static string ColorToString(int stampColor)
    {
        var color = aux.MarkupHelper.Convert2ColorEnum(stampColor, vim.ColorTypeEnum.Red);
        if (!MarkersHelperShared.colorToLocalizationMap.TryGetValue(color, out var key))
        {
            key = color.ToString();
        }
        return Localization.LocalizationImpl.Instance.Localize(key);
    }

    private static string PriorityToString(vim.Marker.PriorityEnum priority)
    {
        return Localization.LocalizationImpl.Instance.Localize(MarkersHelperShared.priorities[priority].localizationKey);
    }

    /// <summary>
    /// Empties the caller's list first, so it holds only this diff's lines, each with colour tags.
    /// </summary>
    public static void GetMobileTexts(this vim.Marker.DiffComment diff, List<string> texts)
    {
        texts.Clear();
        texts.AddRange(GetAllDiffComments(diff, colored: true));
    }

    /// <summary>
    /// Each test masks Fields (as ulong) with one field bit and with visibleIssueChanges. A field
    /// counts only when it is both changed and listed as visible; for example, a Title change that
    /// is missing from visibleIssueChanges yields nothing.
    /// </summary>
    private static IEnumerable<string> GetAllDiffComments(vim.Marker.DiffComment diff, bool colored = false)
    {
        var mNew = diff.New;
        var mOld = diff.Prev;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Viewpoint & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedCamera;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Colors & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedObjectsColors;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Step & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedPhase;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Section & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedSection;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Selection & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedSelection;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Sheet & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedSheet;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.DefaultSheet & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedDefaultSheet;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Snapshot & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedSnapshot;

        // Visibility style and visibility rule share one sentence, yielded once if either changed.
        if ((((ulong)diff.Fields & (ulong)vim.Marker.Field.VisibilityStyle
                | (ulong)diff.Fields & (ulong)vim.Marker.Field.VisibilityRule) & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedVisibility;

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.ClashIdList & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.ChangedClashes;

        // Computed once and reused by the three Procore sections: attach or detach, status, and
        // official reply.
        bool hasImportantProcoreDiff = ((ulong)diff.Fields & (ulong)vim.Marker.Field.Procore & MarkerFieldsDifference.visibleIssueChanges) != 0;
        
        if (hasImportantProcoreDiff)
        {
            // The three branches cover attaching, where the wording depends on whether the new
            // marker is an RFI, then detaching, then a change while attached.
            if (mOld.procore == null && mNew.procore != null)
            {
                if (ProcoreHelper.IsProcoreRFI(mNew))
                    yield return aux.UserText.ElevatedIssueToProcoreRFIComment;
                else
                    yield return aux.UserText.ConnectedCoordinationIssueToProcoreComment;
            }
            else if (mOld.procore != null && mNew.procore == null)
            {
                yield return aux.UserText.DetachedFromProcoreComment;
            }
            else if (mOld.procore != null && mNew.procore != null)
            {
                // A subject change is reported only when the old and new subjects differ and
                // neither is null or empty.
                if (mOld.procore.RFISubject != mNew.procore.RFISubject
                    && !string.IsNullOrEmpty(mOld.procore.RFISubject)
                    && !string.IsNullOrEmpty(mNew.procore.RFISubject))
                {
                    if (colored)
                    {
                        yield return string.Format(aux.UserText.ChangedRFISubjectCommentFormat,
                            GetColoredString(darkGreyColor, mNew.procore.RFISubject));
                    }
                    else
                    {
                        yield return string.Format(aux.UserText.ChangedRFISubjectCommentFormat, mNew.procore.RFISubject);
                    }
                }
            }
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.StampAbbr & MarkerFieldsDifference.visibleIssueChanges) != 0)
        {
            if (colored)
            {
                yield return string.Format(aux.UserText.ChangedStampAbbreviationFromTo,
                    GetColoredString(darkGreyColor, mOld.StampAbbr), GetColoredString(darkGreyColor, mNew.StampAbbr));
            }
            else
            {
                yield return string.Format(aux.UserText.ChangedStampAbbreviationFromTo, mOld.StampAbbr, mNew.StampAbbr);
            }
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Color & MarkerFieldsDifference.visibleIssueChanges) != 0)
            yield return aux.UserText.GetLocalizedString(changedStampColorKey);

        // The status line is checked separately from the subject change, so one diff can yield
        // both lines.
        if (hasImportantProcoreDiff && (mOld.procore != null && mNew.procore != null && mOld.procore.status != mNew.procore.status))
        {
            var prev = ProcoreHelper.GetProcoreStatus(mOld);
            var curr = ProcoreHelper.GetProcoreStatus(mNew);

            var prevName = prev.GetCaption();
            var currName = curr.GetCaption();

            if (colored)
            {
                prevName = GetColoredString(darkGreyColor, prevName);
                currName = GetColoredString(darkGreyColor, currName);
            }

            yield return "IssueTracker.Chat.ChangedRFIStatusCaption".LocalizeString().FormatString(prevName,
                currName);
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Priority & MarkerFieldsDifference.visibleIssueChanges) != 0)
        {
            if (colored)
            {
                yield return string.Format(aux.UserText.ChangedPriorityFromTo,
                    GetColoredString(darkGreyColor, PriorityToString(mOld.Priority)),
                    GetColoredString(darkGreyColor, PriorityToString(mNew.Priority)));
            }
            else
            {
                yield return string.Format(aux.UserText.ChangedPriorityFromTo, PriorityToString(mOld.Priority), PriorityToString(mNew.Priority));
            }
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Title & MarkerFieldsDifference.visibleIssueChanges) != 0)
        {
            var @from = diff.Prev.Title;
            var @to = diff.New.Title;
            if (colored)
            {
                yield return string.Format(aux.UserText.ChangedTitle, GetColoredString(darkGreyColor, from), GetColoredString(darkGreyColor, to));
            }
            else
            {
                yield return string.Format(aux.UserText.ChangedTitle, from, to);
            }
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Assigned & MarkerFieldsDifference.visibleIssueChanges) != 0)
        {
            // Emails resolve to full names through the account controller, and the raw email is
            // used when no user is found.
            var from = TryToGetUserFullName(diff.Prev.Assigned);
            var to = TryToGetUserFullName(diff.New.Assigned);
            if (colored)
            {
                yield return string.Format(aux.UserText.ChangedAssigneeTo, GetColoredString(darkGreyColor, from),
                    GetColoredString(darkGreyColor, to));
            }
            else
            {
                yield return string.Format(aux.UserText.ChangedAssigneeTo, from, to);
            }
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Reporter & MarkerFieldsDifference.visibleIssueChanges) != 0)
        {
            var from = TryToGetUserFullName(diff.Prev.Reporter);
            var to = TryToGetUserFullName(diff.New.Reporter);
            if (colored)
            {
                yield return string.Format(aux.UserText.ChangedReporterTo, GetColoredString(darkGreyColor, from), GetColoredString(darkGreyColor, to));
            }
            else
            {
                yield return string.Format(aux.UserText.ChangedReporterTo, from, to);
            }
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Deadline & MarkerFieldsDifference.visibleIssueChanges) != 0)
        {
            if (colored)
            {
                yield return string.Format(aux.UserText.ChangedDeadlineFromTo,
                    GetColoredString(darkGreyColor, MarkersHelperShared.GetDeadlineString(mOld.Deadline)),
                    GetColoredString(darkGreyColor, MarkersHelperShared.GetDeadlineString(mNew.Deadline)));
            }
            else
            {
                yield return string.Format(aux.UserText.ChangedDeadlineFromTo, MarkersHelperShared.GetDeadlineString(mOld.Deadline), MarkersHelperShared.GetDeadlineString(mNew.Deadline));
            }
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Visibility & MarkerFieldsDifference.visibleIssueChanges) != 0)
        {
            var from = VisibilityToString(diff.Prev.Visibility);
            var to = VisibilityToString(diff.New.Visibility);
            if (colored)
            {
                yield return String.Format(aux.UserText.ChangedVisibilityTo, GetColoredString(darkGreyColor, from),
                    GetColoredString(darkGreyColor, to));
            }
            else
            {
                yield return String.Format(aux.UserText.ChangedVisibilityTo, from, to);
            }
        }

        if (((ulong)diff.Fields & (ulong)vim.Marker.Field.Watchers & MarkerFieldsDifference.visibleIssueChanges) != 0)
        {
            // A name counts as accepted if it is in the new list but not the old one, and as
            // deleted if it is only in the old one.
            var acceptedNames = MarkersHelperShared.notNullWatchers(mNew).FindAll(w => !MarkersHelperShared.notNullWatchers(mOld).Exists(w2 => w2 == w));
            var deletedNames = MarkersHelperShared.notNullWatchers(mOld).FindAll(w => !MarkersHelperShared.notNullWatchers(mNew).Exists(w2 => w2 == w));

            // When the only change is the diff's reporter adding or removing themself, a short
            // watch or unwatch sentence replaces the list. For example, old [a] and new [a, b]
            // with reporter b yields StartWatchingThisIssue.
            var watchingActionNotIssueTrackerChanged = !deletedNames.Any() && acceptedNames.Count == 1 && acceptedNames.First() == diff.Reporter;
            var quitWatchingActionNotIssueTrackerChanged = !acceptedNames.Any() && deletedNames.Count == 1 && deletedNames.First() == diff.Reporter;

            if (watchingActionNotIssueTrackerChanged)
            {
                yield return UserText.StartWatchingThisIssue;
            }
            else if (quitWatchingActionNotIssueTrackerChanged)
            {
                yield return UserText.QuitWatchingThisIssue;
            }
            else
            {
                var accControl = Singleton<services.AccountController>.Instance;

                var accepted = acceptedNames.ConvertAll(w => { var u = accControl.FindUser(w); return u == null ? w : u.FullName; });
                var deleted = deletedNames.ConvertAll(w => { var u = accControl.FindUser(w); return u == null ? w : u.FullName; });

                if (accepted.Any())
                {
                    string mes = null;
                    // The prefix is singular for exactly one name and plural otherwise;
                    // ListUtil.FormString joins the names.
                    if (accepted.Count == 1)
                        mes = UserText.AddedWatcher + ' ';
                    else
                        mes = UserText.AddedWatchers + ' ';

                    if (colored)
                        mes += GetColoredString(darkGreyColor, ListUtil.FormString(accepted));
                    else
                        mes += ListUtil.FormString(accepted);

                    yield return mes;
                }

                if (deleted.Any())
                {
                    if (colored)
                        yield return UserText.RemovedFromWatchers + ' ' + GetColoredString(darkGreyColor, ListUtil.FormString(deleted));
                    else
                        yield return UserText.RemovedFromWatchers + ' ' + ListUtil.FormString(deleted);
                }
            }
        }

        // FieldChanged applies the same visibility mask as the explicit tests above.
        if (FieldChanged(diff.Fields, vim.Marker.Field.Tags))
        {
            var acceptedNames = MarkersHelperShared.notNullTags(mNew).FindAll(w => !MarkersHelperShared.notNullTags(mOld).Exists(w2 => w2 == w));
            var deletedNames = MarkersHelperShared.notNullTags(mOld).FindAll(w => !MarkersHelperShared.notNullTags(mNew).Exists(w2 => w2 == w));

            if (acceptedNames.Any())
            {
                string mes = null;
                if (acceptedNames.Count == 1)
                    mes = UserText.AddedTag + ' ';
                else
                    mes = UserText.AddedTags + ' ';

                if (colored)
                    mes += GetColoredString(darkGreyColor, ListUtil.FormString(acceptedNames));
                else
                    mes += ListUtil.FormString(acceptedNames);

                yield return mes;
            }

            if (deletedNames.Any())
            {
                string mes = null;
                if (deletedNames.Count == 1)
                    mes = UserText.RemovedTag + ' ';
                else
                    mes = UserText.RemovedTags + ' ';

                if (colored)
                    mes += GetColoredString(darkGreyColor, ListUtil.FormString(deletedNames));
                else
                    mes += ListUtil.FormString(deletedNames);

                yield return mes;
            }
        }

        if (FieldChanged(diff.Fields, vim.Marker.Field.CustomStatusList))
        {
            // A missing status gives an empty name and dark grey text.
            var prevCustomStatus = CustomStatusHelper.GetCustomStatus(mOld);
            var prevStatus = string.Empty;
            var prevColor = GetCustomStatusDiffTextColor(prevCustomStatus);
            if (prevCustomStatus.HasValue)
            {
                prevStatus = CustomStatusHelper.GetNameLocalizedIfNeeded(prevCustomStatus.Value);
            }

            var newCustomStatus = CustomStatusHelper.GetCustomStatus(mNew);
            var newStatus = string.Empty;
            var newColor = GetCustomStatusDiffTextColor(newCustomStatus);
            if (newCustomStatus.HasValue)
            {
                newStatus = CustomStatusHelper.GetNameLocalizedIfNeeded(newCustomStatus.Value);
            }

            if (colored)
            {
                yield return aux.UserText.ChangedStatusFromTo.FormatString(GetColoredString(prevColor, prevStatus), GetColoredString(newColor, newStatus));
            }
            else
            {
                yield return string.Format(aux.UserText.ChangedStatusFromTo, prevStatus, newStatus);
            }
        }

        // The type sentence is always returned without colour tags, even when colored is true.
        if (FieldChanged(diff.Fields, vim.Marker.Field.CustomTypeList))
        {
            var prevCustomType = CustomStatusHelper.GetCustomType(mOld);
            var prevType = prevCustomType.HasValue ? CustomStatusHelper.GetNameLocalizedIfNeeded(prevCustomType.Value) : string.Empty;

            var newCustomType = CustomStatusHelper.GetCustomType(mNew);
            var newType = newCustomType.HasValue ? CustomStatusHelper.GetNameLocalizedIfNeeded(newCustomType.Value) : string.Empty;

            yield return "IssueTracker.Chat.ChangedTypeCaption".LocalizeString().FormatString(prevType, newType);
        }

        if (FieldChanged(diff.Fields, vim.Marker.Field.Deleted))
        {
            var prevIsDeleted = CustomStatusHelper.IsDeleted(mOld);
            var currIsDeleted = CustomStatusHelper.IsDeleted(mNew);
            // The Deleted bit alone yields nothing; a line appears only when the deleted state
            // actually flips.
            if (prevIsDeleted != currIsDeleted)
            {
                if (currIsDeleted)
                {
                    yield return "IssueTracker.Chat.DeletedIssue".LocalizeString();
                }
                else
                {
                    yield return "IssueTracker.Chat.RestoredIssue".LocalizeString();
                }
            }
        }

        // Reported when the official reply changed to a non-empty value; diff.Reporter is named in
        // the sentence.
        if (hasImportantProcoreDiff
            && mOld.procore != null
            && mNew.procore != null
            && mOld.procore.officialReply != mNew.procore.officialReply
            && !string.IsNullOrEmpty(mNew.procore.officialReply))
        {
            if (colored)
            {
                yield return string.Format(aux.UserText.RFIReplyMarkedOfficialCommentFormat
                    , GetColoredString(darkGreyColor, diff.Reporter)
                    , GetColoredString(darkGreyColor, mNew.procore.officialReply));
            }
            else
            {
                yield return string.Format(aux.UserText.RFIReplyMarkedOfficialCommentFormat, diff.Reporter, mNew.procore.officialReply);
            }
        }

        // Added last, and independently of Fields, for any diff that arrived through clash sync.
        if (diff.IsClashSync
            || diff.IsRClashSync)
        {
            yield return aux.UserText.ViaClashSync;
        }
    }

    static string GetColoredString(Color color, string caption)
    {
        return GetColoredString(GetColorAsHtmlString(color), caption);
    }

    /// <summary>
    /// Produces a Unity rich-text tag, for example "&lt;color=#666666&gt;text&lt;/color&gt;".
    /// </summary>
    static string GetColoredString(string color, string caption)
    {
        return "<color=" + color + ">" + caption + "</color>";
    }

    static string TryToGetUserFullName(string email)
    {
        var user = aux.Singleton<services.AccountController>.Instance.FindUser(email);
        if (user == null)
            return email;
        return user.FullName;
    }

    static string VisibilityToString(vim.Marker.VisibilityEnum visibility)
    {
        // Every value other than All reads as private.
        return visibility != vim.Marker.VisibilityEnum.All
            ? aux.UserText.Private
            : aux.UserText.Public;
    }

    /// <summary>
    /// Uses the Rec. 709 luminance weights. Colours with brightness of 0.7 or more fall back to
    /// dark grey: white scores 1.0 and gets "#666666", while pure red scores 0.2126 and stays
    /// "#FF0000".
    /// </summary>
    static string GetCustomStatusDiffTextColor(vim.Marker.CustomStatus? nnStatus)
    {
        float getBrightness(Color c)
        {
            return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        }

        if (!nnStatus.HasValue) return darkGreyColor;
        var customStatusColor = nnStatus.Value.BackgroundColor.ToColor();

        if (getBrightness(customStatusColor) >= 0.7f) return darkGreyColor;

        return GetColorAsHtmlString(customStatusColor);
    }

    private static string GetColorAsHtmlString(Color color)
    {
        // ToHtmlStringRGB gives six hex digits without alpha, so "#" is prefixed here.
        return "#" + ColorUtility.ToHtmlStringRGB(color);
    }

    private static bool FieldChanged(vim.Marker.Field changedFields, vim.Marker.Field field)
    {
        // The field is masked in the enum type before the cast, which gives the same result as the
        // explicit ulong tests above.
        return ((ulong)(changedFields & field) & MarkerFieldsDifference.visibleIssueChanges) != 0;
    }
}
