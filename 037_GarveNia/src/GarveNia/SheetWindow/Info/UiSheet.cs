/*
 * Describes the links of a Revit document and summarises their load states. LinkInfo records a
 * link type's name, status and owning document. When CommonUtils.GetLinkPaths returns a value,
 * LinkInfo also takes the model name and path from it. The extension methods filter a collection
 * of these records by status: they report whether any link failed and build newline-separated
 * lists for messages.
 */
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

using GarveNia.Sheets;



namespace GarveNia.SheetWindow.Info
{
    public record LinkInfo
    {
        public Document Document { get; set; }
        public string ModelName { get; }
        public string ModelPath { get; }
        public LinkedFileStatus LinkedFileStatus { get; }
        public RevitLinkType Link { get; }
        /// <summary>
        /// This is read from the link on each access, not stored.
        /// </summary>
        public AttachmentType LinkType => Link.AttachmentType;
        public Document Parent { get; }

        public LinkInfo(RevitLinkType link, Document document)
        {
            ModelName = link.Name;
            LinkedFileStatus = link.GetLinkedFileStatus();
            Link = link;
            Document = document;
            Parent = link.Document;

            // A null result keeps the link type's own name and leaves ModelPath null.
            var links = CommonUtils.GetLinkPaths(document, link);
            if (links != null)
            {
                (ModelName, ModelPath) = links.Value;
            }
        }

        #region Overrides of Object

        /// <summary>
        /// Shows the path when one is known and the name otherwise; this is the text the
        /// Get...Links methods join.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(ModelPath) ? ModelName : ModelPath;
        }
        #endregion
    }

    public static class LinkInfoExtensions
    {
        /// <summary>
        /// Unloaded and Missing count as unloaded here. NotFound is reported by HasNotFoundStatus,
        /// and HasFailedStatus covers all three states.
        /// </summary>
        public static bool HasUnloadedStatus(this IEnumerable<LinkInfo> linkResults)
        {
            return linkResults.Any(r => r.LinkedFileStatus is LinkedFileStatus.Unloaded or LinkedFileStatus.Missing);
        }

        public static bool HasNotFoundStatus(this IEnumerable<LinkInfo> linkResults)
        {
            return linkResults.Any(r => r.LinkedFileStatus == LinkedFileStatus.NotFound);
        }

        public static bool HasFailedStatus(this IEnumerable<LinkInfo> linkResults)
        {
            return linkResults.Any(r => r.LinkedFileStatus is LinkedFileStatus.Unloaded or LinkedFileStatus.NotFound or LinkedFileStatus.Missing);
        }

        /// <summary>
        /// Gives one line per matching link; an empty input or no match gives an empty string.
        /// </summary>
        public static string GetUnloadedLinks(this IEnumerable<LinkInfo> linkResults)
        {
            return string.Join("\n", linkResults
                .Where(info => info.LinkedFileStatus is LinkedFileStatus.Unloaded or LinkedFileStatus.Missing)
                .Select(info => info.ToString()));
        }

        public static string GetNotFoundLinks(this IEnumerable<LinkInfo> linkResults)
        {
            return string.Join("\n", linkResults
                .Where(info => info.LinkedFileStatus == LinkedFileStatus.NotFound)
                .Select(info => info.ToString()));
        }
    }
}
