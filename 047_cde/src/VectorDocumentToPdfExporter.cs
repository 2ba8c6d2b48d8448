/*
 * Exports vector markup pages to a new PDF. DoAsync creates the target folder, runs the export on
 * the VectorDocumentProcessor thread, and awaits a TaskCompletionSource that the task completes
 * with its result or exception. The export creates a native document, adds one blank page per item
 * page at the given size, imports each page's unpacked markups, and saves the file to the path
 * passed as UTF-8 bytes. The document is closed in a finally block. Native failures are logged and
 * return an internal-error result, and cancellation is checked before starting, between pages and
 * after the page loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using UnityEngine;
using aux;
using markup;

public static class VectorDocumentToPdfExporter
{
    /// <summary>
    /// One export job: a target path with long paths fixed, a single page size in points shared by
    /// all pages, and one vector pack per page.
    /// </summary>
    public readonly struct Item
    {
        public readonly string filePath;
        public readonly IReadOnlyList<IVectorPack> pages;
        public readonly Vector2 pageExtentsPoints;

        public Item(string filePath, Vector2 pageExtentsPoints, IReadOnlyList<IVectorPack> pages)
        {
            this.filePath = PlatformHelperShared.FixWindowsLongFilePath(filePath);
            this.pages = pages;
            this.pageExtentsPoints = pageExtentsPoints;
        }
    }

    private const string LogPrefix = "Export to PDF: ";
    /// <summary>
    /// The same instance is returned for every native failure.
    /// </summary>
    private static readonly ResultInfo UnexpectedErrorResult = new ResultInfo(Result.InternalError);

    public static async Task<ResultInfo> DoAsync(Item item, CancellationToken ct, IProgress<float> progress)
    {
        string dir = Path.GetDirectoryName(item.filePath);
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var tcs = new TaskCompletionSource<ResultInfo>();
        VectorDocumentProcessor.Instance.threadAddTask(() =>
        {
            try
            {
                var rc = ExportInternal(item, ct, progress);
                tcs.SetResult(rc);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        // Exceptions thrown by the export on the processor thread are rethrown here when awaited.
        return await tcs.Task;
    }

    private static ResultInfo ExportInternal(Item item, CancellationToken ct, IProgress<float> progress)
    {
        if (ct.IsCancellationRequested) return ResultInfo.UserCancel;

        if (!CreateDocument(out var hDstDoc)) return UnexpectedErrorResult;
        try { return ExportDocument(item, hDstDoc, ct, progress); }
        finally { VectorDocumentProcessor.Lib_CloseDocument(hDstDoc); }
    }

    private static ResultInfo ExportDocument(Item item, IntPtr hDstDoc, CancellationToken ct, IProgress<float> progress)
    {
        LogExport("Document created");
        var pageMarkups = item.pages;
        var pageExtentsPoints = item.pageExtentsPoints;
        if (!CreatePages(hDstDoc, pageMarkups.Count, pageExtentsPoints)) return UnexpectedErrorResult;
        LogExport("Pages created");

        bool exportResult = ExportAllPages(hDstDoc, pageMarkups, pageExtentsPoints, ct, progress);
        // Checked before the page result, so a loop stopped by cancellation reports UserCancel
        // rather than an error.
        if (ct.IsCancellationRequested) return ResultInfo.UserCancel;
        LogExport("Pages exported");
        if (!exportResult) return UnexpectedErrorResult;

        // Page progress stays below 1, so this value marks the save step.
        progress.Report(0.995f);
        if (!SaveDocument(hDstDoc, item.filePath)) return UnexpectedErrorResult;
        LogExport("Document saved");

        return ResultInfo.Ok;
    }

    private static bool ExportAllPages(
        IntPtr hDstDoc, IReadOnlyList<IVectorPack> pages,
        Vector2 pageExtentsPoints, CancellationToken ct, IProgress<float> progress)
    {
        for (int pageIdx = 0, pageCount = pages.Count; pageIdx < pageCount; pageIdx++)
        {
            if (ct.IsCancellationRequested) return false;

            var contents = pages[pageIdx];
            if (!ExportPage(hDstDoc, pageIdx, contents, pageExtentsPoints)) return false;

            // Reported after each page. With 4 pages the values are 0, 0.25, 0.5 and 0.75, so the
            // loop itself never reports 1.
            progress.Report((float)pageIdx / pageCount);
        }
        return true;
    }

    private static bool ExportPage(IntPtr hDstDoc, int pageIdx, IVectorPack contents, Vector2 pageExtentsPoints)
    {
        var markups = contents.UnpackVector(pageExtentsPoints);
        // Width over height. For example, 842 by 595 points gives about 1.415.
        float doubleAspect = pageExtentsPoints.x / pageExtentsPoints.y;

        int rc;
        // Pinned only for the duration of the native call.
        using (var markupsNative = VectorDocumentProcessor.MakePinned(markups.ToArray()))
        {
            rc = VectorDocumentProcessor.Lib_ImportMarkups(hDstDoc, pageIdx, doubleAspect, markupsNative.NativeAddress);
        }

        if (rc != 0)
        {
            LogExportError($"Failed to import markups for page idx = {pageIdx}");
            return false;
        }
        return true;
    }

    private static bool SaveDocument(IntPtr hDstDoc, string filePath)
    {
        int rc;
        using (var filePathNative = VectorDocumentProcessor.MakePinned(Encoding.UTF8.GetBytes(filePath)))
        {
            rc = VectorDocumentProcessor.Lib_SaveDocument(hDstDoc, filePathNative.NativeAddress);
        }

        if (rc != 0)
        {
            LogExportError("Failed to save document");
            return false;
        }
        return true;
    }

    private static bool CreateDocument(out IntPtr hDstDoc)
    {
        hDstDoc = IntPtr.Zero;
        int rc = VectorDocumentProcessor.Lib_CreateDocument(ref hDstDoc);
        if (rc != 0)
        {
            LogExportError("Failed to create document");
            return false;
        }
        return true;
    }

    private static bool CreatePages(IntPtr hDstDoc, int count, Vector2 pageExtentsPoints)
    {
        for (int i = 0; i < count; ++i)
        {
            // Each page is closed right after it is created. Markups are imported later by page
            // index into the document.
            var pageHandle = IntPtr.Zero;
            int rc = VectorDocumentProcessor.Lib_CreatePage(hDstDoc, i, pageExtentsPoints.x, pageExtentsPoints.y, ref pageHandle);
            if (rc != 0)
            {
                LogExportError("Failed to create PDF page");
                return false;
            }
            rc = VectorDocumentProcessor.Lib_CloseExportPage(pageHandle);
            if (rc != 0)
            {
                LogExportError("Failed to close page");
                return false;
            }
        }
        return true;
    }

    private static void LogExport(string message) => Debug.Log(LogPrefix + message);
    private static void LogExportError(string message) => Debug.LogError(LogPrefix + message);
}
