/*
 * Loads marker attachments and snapshots, and reports them either as raw download results or as
 * unified CdeResults. Each loader implements both ILoader interfaces: the CdeResult form wraps the
 * raw form and converts through Helper.Convert2CdeResult. A missing marker, or a missing comment
 * for attachments, is reported at once as an unknown error.
 */
using System;

namespace loader
{
    /// <summary>
    /// Raw download outcome: the library result, the local path if any, and an optional sync date.
    /// </summary>
    public struct AmazonFileResult
    {
        public readonly amazon.lib.ResultInfo amazonResult;
        public readonly string path;
        public readonly DateTime? syncDate;
        public AmazonFileResult(amazon.lib.ResultInfo amazonResult, string path, DateTime? syncDate)
        {
            this.amazonResult = amazonResult;
            this.path = path;
            this.syncDate = syncDate;
        }
        /// <summary>
        /// UNKNOWN_ERROR with no path and no sync date; Convert2CdeResult maps it to a
        /// CdeResult.UNKNOWN_ERROR result without a file.
        /// </summary>
        public static AmazonFileResult CreateUnexpectedError()
        {
            return new AmazonFileResult(new amazon.lib.ResultInfo(amazon.lib.Result.UNKNOWN_ERROR, null, null), null, null);
        }
    }


    /// <summary>
    /// Loads the attachment of one marker comment taken from a MarkerAttach.
    /// </summary>
    public class AttachmentFileLoader : ILoader<AmazonFileResult>, ILoader<ICdeFileResult>
    {
        private vim.Marker marker;
        private vim.Marker.AttachmentComment comment;
        public AttachmentFileLoader(MarkerAttach attach)
        {
            this.marker = attach.marker;
            this.comment = attach.comment;

        }
        void ILoader<ICdeFileResult>.Load(Action<ICdeFileResult> loadHandler)
        {
            Load((AmazonFileResult res) =>
            {
                loadHandler?.Invoke(Helper.Convert2CdeResult(res));
            });
        }
        
        void ILoader<AmazonFileResult>.Load(Action<AmazonFileResult> loadHandler)
        {
            Load(loadHandler);
        }

        /// <summary>
        /// Requests the attachment when both marker and comment are present; the result carries no
        /// sync date. Otherwise it logs a warning and calls the handler at once with an unexpected
        /// error, before Load returns.
        /// </summary>
        private void Load(Action<AmazonFileResult> loadHandler)
        {
            //null is disable
            if (marker != null && comment != null)
            {
                vim.Marker.api.RequestAttachment(marker, comment,
                    false,
                    (amazon.lib.ResultInfo info, string path) =>
                    {
                        loadHandler?.Invoke(new AmazonFileResult(info, path, null));
                    });

                return;
            }
            if (marker == null || comment == null)
            {
                UnityEngine.Debug.LogWarning($"Exception: LoadableAttachmentImage marker or comment == null");
            }
            else
            {
                UnityEngine.Debug.LogWarning($"Exception: LoadableAttachmentImage unsupported img type");
            }
            loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError());
        }
    }

    /// <summary>
    /// Loads a marker's snapshot, a comment's snapshot, or a comment's attachment, depending on the
    /// comment and the flag.
    /// </summary>
    public class MarkupFileLoader : ILoader<AmazonFileResult>, ILoader<ICdeFileResult>
    {
        private vim.Marker marker;
        private vim.Marker.Comment comment;
        private bool loadFromAttachment;

        public MarkupFileLoader(vim.Marker marker, vim.Marker.Comment comment, bool loadFromAttachment)
        {
            this.marker = marker;
            this.comment = comment;
            this.loadFromAttachment = loadFromAttachment;
        }

        void ILoader<ICdeFileResult>.Load(Action<ICdeFileResult> loadHandler)
        {
            Load((AmazonFileResult res) =>
            {
                loadHandler?.Invoke(Helper.Convert2CdeResult(res));
            });
        }

        void ILoader<AmazonFileResult>.Load(Action<AmazonFileResult> loadHandler)
        {
            Load(loadHandler);
        }

        /// <summary>
        /// Without a comment, it takes the marker snapshot. With a comment, loadFromAttachment
        /// picks attachment over comment snapshot. Every path ends in gotPath, which drops the
        /// background name and type and keeps the result and path. With no marker, the handler is
        /// called at once with an unexpected error.
        /// </summary>
        private void Load(Action<AmazonFileResult> loadHandler)
        {
            //null is disable
            if (marker != null)
            {
                Action<amazon.lib.ResultInfo, string, string, int> gotPath = (amazon.lib.ResultInfo result, string path, string backgroundName, int backgroundType) =>
                {
                    loadHandler?.Invoke(new AmazonFileResult(result, path, null));
                };
                if (comment == null)
                {
                    vim.Marker.api.RequestSnapshot(marker, false, gotPath);
                    return;
                }
                if (loadFromAttachment)
                {
                    Action<amazon.lib.ResultInfo, string> func = (result, path) =>
                    {
                        gotPath(result, path, null, 0);
                    };
                    // The comment is cast with as, so a comment of another type arrives at
                    // RequestAttachment as null.
                    vim.Marker.api.RequestAttachment(marker, comment as vim.Marker.BaseAttachmentComment, false, func);
                }
                else
                {
                    vim.Marker.api.RequestSnapshot(marker, comment, false, gotPath, null);
                }

                return;
            }
            if (marker == null)
            {
                UnityEngine.Debug.LogWarning($"Exception: MarkupLoader marker or comment == null");
            }
            else
            {
                UnityEngine.Debug.LogWarning($"Exception: MarkupLoader unsupported img type");
            }
            loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError());
        }
    }
}
