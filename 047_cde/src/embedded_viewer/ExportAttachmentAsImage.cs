/*
 * Saves a marker attachment to a file the user chooses. A save dialog comes first. On approval, a
 * progress dialog runs an iterator that requests the attachment's path, fetches its bytes and
 * writes them to disk. When the run finishes, the platform is notified and the chosen path is
 * shown in the file explorer.
 */
using amazon.lib;
using aux;
using System.Collections.Generic;
using UnityEngine;
using static vim.Marker;

namespace embedded_viewer
{
    public class ExportAttachmentAsImage
    {
        public void Export(MarkerAttach attach)
        {
            // Without a loaded project, nothing happens and no dialog opens.
            if (LoadedProject.Instance is null) return;

            var attachment = attach.comment;
            System.Action<bool, string> onOptionSelected = (bool approved, string fullPath) =>
            {
                if (!approved) return;

                var exportingIE = Export(fullPath, attach.marker, attachment);
                string title = string.Format(UserText.Exporting, attachment.Filename);
                string desc = string.Empty;

                System.Action<@async.IEnumerableProcess> onFinished = (proc) =>
                {
                    SingletonShared<IPlatformSpecific>.Instance.OnImageExportFinished();
                    TypeHelperShared.TryShowPathInExplorer(fullPath);
                };
                System.Action<@async.UserDecisionEnum> handlerCancelled = (decision) => { };
                SingletonShared<IPlatformSpecific>.Instance.RunProgress_ExportAttachmentAsImage(title, desc, exportingIE, handlerCancelled, onFinished, isCloseButtonEnabled: true);
            };

            string filter = string.Empty;
            // A filter is built only when the filename has an extension. Otherwise the dialog gets
            // an empty filter.
            var ext = TypeHelperShared.GetFileExtensionNoDot(attachment.Filename);
            if (!string.IsNullOrEmpty(ext))
            {
                filter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(ext, "Files"));
            }

            // Colons are replaced with dots in the suggested name.
            string initialName = attachment.Filename.Replace(':', '.');
            // filter: The value from both filterDescription and extension are combined to create the filter string
            NativeDialogs.ShowSaveFileDialog(onOptionSelected, initialName, filter, filter);
        }

        private IEnumerable<float> Export(string fullPath, vim.Marker marker, AttachmentComment attachment)
        {
            // This local is captured by the callbacks below. The wait loop reads it on every step,
            // so any path that ends the work must set it to 1.
            float ExportingProgress = 0.0f;
            if (LoadedProject.Instance is null || attachment is null)
                yield break;

            // Reported once the project and attachment checks have passed.
            ExportingProgress = 0.25f;
            if (marker is null || string.IsNullOrEmpty(fullPath))
            {
                ExportingProgress = 1f;
                yield break;
            }

            System.Action<ResultInfo, string> onPath = (result, path) =>
            {
                // A failed request or an empty path ends the run at 1 without writing anything.
                if (result.res != Result.kOk || string.IsNullOrEmpty(path))
                {
                    ExportingProgress = 1f;
                    return;
                }
                System.Action<byte[]> onData = (buffer) =>
                {
                    ExportRawData(fullPath, buffer, attachment);
                    ExportingProgress = 1f;
                };
                ProjectHelperShared.RequestToDownloadImage(path, true, FilterMode.Point, onData);
            };
            api.RequestAttachment(marker, attachment, false, onPath);
            // Each step of the iterator yields the current progress until a callback sets it to 1.
            while (ExportingProgress < 1)
                yield return ExportingProgress;

            yield return 1;
        }

        /// <summary>
        /// A null buffer or empty path shows a confirmation and writes nothing. An exception while
        /// writing is logged and reported as an error instead of propagating.
        /// </summary>
        private void ExportRawData(string path, byte[] buffer, AttachmentComment Attachment)
        {
            try
            {
                if (buffer is null || string.IsNullOrEmpty(path))
                {
                    Trace.Confirmation(string.Format(UserText.CantExportItem, Attachment.Filename), UserText.Continue, UserText.Cancel); 
                    return;
                }

                System.IO.File.WriteAllBytes(path, buffer);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                Trace.Error(string.Format(UserText.CantExportItem, Attachment.Filename)); 
            }
        }
    }
}
