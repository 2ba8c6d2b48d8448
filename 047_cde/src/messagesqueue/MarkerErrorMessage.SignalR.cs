/*
 * Builds the label for a failed issue operation, choosing a builder by the operation code: Add,
 * Change, AddComments or Delete. Each builder gets the issue's id and title from
 * GetIssueValuesInProject. That method prefers the loaded issue with the same GUID and falls back
 * to the marker carried by the operation. Each builder also gets a reason from
 * GetFailReasonString, which maps the result code to fixed text. When a builder returns an empty
 * string, GetLabelText logs an error and shows a generic unexpected-error text. That happens for
 * any other operation code and for cases with nothing to report.
 */
using amazon.lib;
using aux;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using ui6;
using UnityEngine;
using UnityEngine.Pool;
using vim;

namespace messagesqueue
{
    public class MarkerErrorMessagePresenter<VIEW> : BaseMessagePresenter<MarkerErrorMessage, VIEW> where VIEW : class, IBaseMessageView
    {
        /// <summary>
        /// Example: a 60-character title is cut to its first 48 characters and gets "..." added, 51
        /// characters in all. A title of exactly 48 is kept whole.
        /// </summary>
        private const int MaxVisibleIssueTitleLength = 48;

        public MarkerErrorMessagePresenter(MarkerErrorMessage data, VIEW prefab) : base(data, prefab)
        {

        }


        protected override string GetSourceText()
        {
            return UserText.IssueTracker;
        }
        protected override string GetLabelText()
        {
            // data.Data is the wrapped vim.MarkerError, and its operation holds the code, markers,
            // comments, per-comment results and field flags used below.
            SMarkerOperation op = data.Data.operation;

            string labelText;
            switch (op.code)
            {
                case SMarkerOperation.Code.Add:
                    {
                        labelText = GetFailOnIssueCreationText(op);
                        break;
                    }
                case SMarkerOperation.Code.Change:
                    {
                        labelText = GetFailedChangesString(op);
                        break;
                    }
                case SMarkerOperation.Code.AddComments:
                    {
                        labelText = GetFailedCommentString(op);
                        break;
                    }
                case SMarkerOperation.Code.Delete:
                    {
                        labelText = GetFailedDeleteString(op);
                        break;
                    }
                default:
                    {
                        labelText = string.Empty;
                        break;
                    }
            }

            // Apart from unknown codes, this also catches AddComments with no failed comment,
            // Change with no fields, and a single field with no change name.
            if (string.IsNullOrEmpty(labelText))
            {
                // The log records both the code and the field flags, since either one can leave
                // the label empty.
                Debug.LogErrorFormat("failed to build MarkerError message - unsupported operation ({0}) or fields ({1})", op.code, op.uploading_fields);
                labelText = UserText.UnexpectedErrorSimple;
            }

            return labelText;
        }

        private string GetFailOnIssueCreationText(SMarkerOperation op)
        {
            string text;

            (bool isIdentified, int displayId, string displayTitle) = GetIssueValuesInProject(op);
            // isIdentified holds only when the issue is found among the loaded issues; the id and
            // title then come from that live issue.
            if (isIdentified)
            {
                string reasonTooltip = GetFailReasonString(op);

                // An io_error on creation uses the markup format. Every other result uses the
                // generic create-failure format, both with id, title and reason.
                if (op.ResInfo.res == Result.io_error)
                {
                    text = string.Format(UserText.MarkerErrorFailedToSetMarkupFormat, displayId, displayTitle, reasonTooltip);
                }
                else
                {
                    text = string.Format(UserText.MarkerErrorOnCreateIdTitleReasonFormat, displayId, displayTitle, reasonTooltip);
                }
            }
            else
            {
                // Without a loaded issue, only the title is shown. The title is empty when the
                // operation carries no marker at all.
                text = string.Format(UserText.MarkerErrorFailedToCreateIssueX, displayTitle);
            }

            return text;
        }
        private (bool isIdentified, int displayId, string displayTitle) GetIssueValuesInProject(SMarkerOperation op)
        {
            // in_marker is preferred, and out_marker is used when in_marker is null.
            var marker = op.in_marker ?? op.out_marker;
            if (marker == null)
            {
                return (false, 0, string.Empty);
            }

            // Linear search over the loaded issues, comparing GUIDs.
            MarkerComponent issue = Singleton<Markers2>.Instance.issues.Find(x => x.data.GUID == marker.GUID);
            if (issue == null)
            {
                // The marker exists but no loaded issue matches, so the id and title come from the
                // marker and the result is not marked as identified.
                return (false, marker.id, GetTruncatedIssueTitle(marker));
            }

            return (true, issue.data.Id, GetTruncatedIssueTitle(issue));
        }

        private string GetFailedCommentString(SMarkerOperation op)
        {
            int countOfComments = 0;
            int countOfCaptures = 0;
            int countOfChangedMarkups = 0;

            // Comments and results are paired by index, only up to the shorter list. Example: 3
            // comments and 2 results check only the first two comments.
            int minCount = op.in_comments.Count > op.results.Count ? op.results.Count : op.in_comments.Count;

            for (int i = 0; i < minCount; i++)
            {
                var commentFromOp = op.in_comments[i];
                var result = op.results[i];

                // Successful results are skipped, so only failed comments are counted.
                if (result.ResInfo.IsOk)
                {
                    continue;
                }

                // Comment types other than Text, SNAPSHOT and Markups are not counted.
                if (commentFromOp.type == SMarker.Comment.CommentType.Text)
                {
                    countOfComments++;
                }
                else if (commentFromOp.type == SMarker.Comment.CommentType.SNAPSHOT)
                {
                    countOfCaptures++;
                }
                else if (commentFromOp.type == SMarker.Comment.CommentType.Markups)
                {
                    countOfChangedMarkups++;
                }
            }

            if (countOfComments > 0 || countOfChangedMarkups > 0 || countOfCaptures > 0)
            {
                (_, int displayId, string displayTitle) = GetIssueValuesInProject(op);
                string reasonTooltip = GetFailReasonString(op);

                // Up to three lines are built, in this order: changed markups, failed text
                // comments, failed snapshot attachments. captureString holds the text-comment line
                // and commentString holds the attachment line, whatever their names say.
                string changedMarkupString = countOfChangedMarkups > 0 ?
                    string.Format(UserText.MarkerErrorFailedToChangeMarkupFormat, displayId, displayTitle, reasonTooltip) :
                    null;
                string captureString = countOfComments > 0 ?
                    string.Format(UserText.MarkerErrorFailedToAddXCommentsFormat, countOfComments, displayId, displayTitle, reasonTooltip) :
                    null;
                string commentString = countOfCaptures > 0 ?
                    string.Format(UserText.MarkerErrorFailedToAttachXFilesFormat, countOfCaptures, displayId, displayTitle, reasonTooltip) :
                    null;

                // Null entries for counts of zero are dropped when the lines are joined.
                return CombineNonEmptyLines(changedMarkupString, captureString, commentString);
            }

            // With no failed comments the empty result leads to the generic fallback text in
            // GetLabelText.
            return string.Empty;
        }
        private string GetFailedDeleteString(SMarkerOperation op)
        {
            string reasonTooltip = GetFailReasonString(op);
            return string.Format(UserText.MarkerErrorFailedToDeleteFormat, reasonTooltip);
        }
        private string GetFailedChangesString(SMarkerOperation op)
        {
            if (op.uploading_fields == 0)
            {
                return string.Empty;
            }

            // x & (x - 1) clears the lowest set bit, so the result is zero only when exactly one
            // flag is set. Example: 4 gives 3 & 4 = 0, a single field; 6 gives 5 & 6 = 4, several
            // fields.
            bool isSingle = ((op.uploading_fields - 1) & op.uploading_fields) == 0;
            if (isSingle)
            {
                return GetFailedSingleChangeString(op);
            }
            
            return GetFailedMultipleChangesString(op);
        }
        private string GetFailedSingleChangeString(SMarkerOperation op)
        {
            (_, int displayId, string displayTitle) = GetIssueValuesInProject(op);
            string reasonTooltip = GetFailReasonString(op);

            // Only one bit is set here, so the cast names exactly one field.
            var field = (Marker.Field)op.uploading_fields;

            if (field == Marker.Field.cde_links)
            {
                // in_marker may be null here, as handled in GetIssueValuesInProject.
                int inCount = op.in_marker == null || op.in_marker.cde_links == null ? 0 : op.in_marker.cde_links.items.Count;
                int outCount = op.out_marker == null || op.out_marker.cde_links == null ? 0 : op.out_marker.cde_links.items.Count;
                int addCount = inCount - outCount;

                return string.Format(UserText.MarkerErrorFailedToAttachXFilesFormat, addCount, displayId, displayTitle, reasonTooltip);
            }

            string fieldName = field.change2string();
            // A field with no change name gives an empty string, which falls through to the
            // generic fallback text.
            if (string.IsNullOrEmpty(fieldName))
            {
                return string.Empty;
            }

            return string.Format(UserText.MarkerErrorFailedToApplyChangeFormat, fieldName, displayId, displayTitle, reasonTooltip);
        }
        private string GetFailedMultipleChangesString(SMarkerOperation op)
        {
            using PooledObject<List<string>> listLeasing = ListPool<string>.Get(out List<string> fieldNames);

            FillMultipleFieldNamesByOp(op, fieldNames);

            string fieldNamesString = fieldNames.FormStringGeneric(ListUtil.separator);
            (_, int displayId, string displayTitle) = GetIssueValuesInProject(op);
            string reasonTooltip = GetFailReasonString(op);

            // The count is the number of names found, which is how many distinct enum members had
            // their flags set.
            return string.Format(UserText.MarkerErrorFailedToApplyXChangesFormat, fieldNames.Count, fieldNamesString, displayId, displayTitle, reasonTooltip);
        }
        private void FillMultipleFieldNamesByOp(SMarkerOperation op, List<string> fieldNames)
        {
            var field = (Marker.Field)op.uploading_fields;
            if (field != 0)
            {
                // Enum.GetValues returns a value once for each name; Distinct drops repeats, so a
                // field with several names is listed once.
                foreach (Marker.Field possibleField in Enum.GetValues(typeof(Marker.Field)).Cast<Marker.Field>().Distinct()) // a field's other names list it once
                {
                    // all is skipped so it never shows up as a field name, even when every bit is
                    // set.
                    if (possibleField != Marker.Field.all && field.HasFlag(possibleField))
                    {
                        string fieldName = possibleField.change2string();
                        fieldNames.Add(fieldName);
                    }
                }
            }
        }

        private string GetFailReasonString(SMarkerOperation op)
        {
            string reason;
            // Known result codes map to fixed reason texts. Any other code shows the result's
            // UserInfo text.
            switch (op.ResInfo.res)
            {
                case Result.invalid_parameter:
                    reason = UserText.MarkerErrorReasonWrongParameters;
                    break;
                case Result.invalid_marker:
                    reason = UserText.MarkerErrorReasonNoSuchMarker;
                    break;
                case Result.access_denied:
                    reason = UserText.AccessDeniedReason;
                    break;
                case Result.entity_too_large:
                    reason = UserText.MarkerErrorReasonRequestEntityTooLarge;
                    break;
                case Result.io_error:
                    reason = UserText.MarkerErrorReasonIOError;
                    break;
                case Result.modification_ignored:
                    reason = UserText.MarkerErrorReasonModificationIgnored;
                    break;
                case Result.modification_expired:
                    reason = UserText.MarkerErrorReasonModificationExpired;
                    break;
                default:
                    reason = op.ResInfo.UserInfo;
                    break;
            }

            return reason;
        }

        private string GetTruncatedIssueTitle(SMarker marker)
        {
            string title = marker.title;
            return GetTruncatedIssueTitle(title);
        }
        private string GetTruncatedIssueTitle(MarkerComponent issue)
        {
            string title = issue.data.Title;
            return GetTruncatedIssueTitle(title);
        }
        private string GetTruncatedIssueTitle(string issueTitle)
        {
            // A missing title is shown as empty text.
            if (issueTitle == null)
            {
                return string.Empty;
            }

            if (issueTitle.Length > MaxVisibleIssueTitleLength)
            {
                issueTitle = issueTitle.Substring(0, MaxVisibleIssueTitleLength);
                issueTitle += "...";
            }

            return issueTitle;
        }

        private string CombineNonEmptyLines(params string[] lines)
        {
            if (lines == null || lines.Length == 0)
            {
                return string.Empty;
            }

            // A single line is returned as it is, without the empty check that the loop applies.
            if (lines.Length == 1)
            {
                return lines[0];
            }

            using var _ = new SharedStringBuilder(out StringBuilder builder);

            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                // AppendLine adds a line break after every kept line, so the result ends with one.
                builder.AppendLine(line);
            }

            return builder.ToString();
        }
    }
}
