/*
 * Moves a project's content, document and part records between the SQLite database and JSON, and
 * fetches content files into local paths on demand. Import methods deserialize lists and resolve
 * each record's revision uuid to a local revision id before inserting. Export methods collect the
 * rows of one branch revision into caller-supplied lists, replacing local foreign ids with the
 * uuids of the referenced rows. RequestContentAsync shares the waitingRequestsContent map so that
 * concurrent requests for the same file or link share one fetch: the first caller downloads,
 * verifies and decompresses, and later callers wait on a semaphore for its result.
 */
using amazon.lib.db;
using static amazon.lib.RevisionControl;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using vim;
using AppOp = vim.AppOp;
using ralveto;
using ralveto.db;
using vim.AppOp;

namespace amazon.lib
{
    partial class ClouderProject : ralveto.Project
    {
        #region import / export
        /// <summary>
        /// Contents must follow the revisions they reference: each item's revision_uuid is looked
        /// up with First, which throws if no revision row has that uuid, aborting the rest of the
        /// list.
        /// </summary>
        protected ResultInfo ImportJsonContent(SQLiteConnection dbc, JsonElement jsonElement)
        {
            var contentsJson = JsonSerializer.Deserialize(jsonElement, ListContentJsonContext.Default.ListContentJson);
            foreach (var contentJson in contentsJson)
            {
                ralveto.db.Content content;
                string cloudPath;
                byte[] cachedData;
                // get splits the item into the row plus its cloud path and any inline cached
                // bytes; cachedData stays null when the item carries none.
                content = contentJson.get(out cloudPath, out cachedData);
                var rec = dbc.Table<ProjectRev>().First(row => row.uuid == contentJson.revision_uuid);
                content.project_revision_id = rec.id;
                Insert(dbc, content, cloudPath, cachedData);
                // Only items with cached bytes are also registered as cloud content, built from
                // the row just inserted and its data.
                if (cachedData != null)
                    registerCloudContent(dbc, createContent(content, cachedData));
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// Uses the same revision lookup as contents, so revisions must be imported first;
        /// documents are stored directly with dbc.Insert, with no cloud path.
        /// </summary>
        protected ResultInfo ImportJsonDocument(SQLiteConnection dbc, JsonElement jsonElement)
        {
            var docsJson = JsonSerializer.Deserialize(jsonElement, ListDocumentJsonContext.Default.ListDocumentJson);
            foreach (var documentJson in docsJson)
            {
                ralveto.db.Document document = documentJson.get();
                var rec = dbc.Table<ProjectRev>().First(row => row.uuid == documentJson.revision_uuid);
                document.created_project_revision_id = rec.id;
                dbc.Insert(document);
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Appends to the list without clearing it; each row needs a ContentUUID row with the same
        /// id, or the null-forgiving dereference throws NullReferenceException.
        /// </summary>
        protected ResultInfo ExportProjectContents(SQLiteConnection dbc, ProjectRev branch, List<ContentJsonTo> contentsJson)
        {
            var table = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == branch.id);
            if (table != null)
                foreach (var content in table)
                {
                    // The exported item carries the row's uuid and its stored location, so import
                    // can rebuild the row elsewhere.
                    ContentJsonTo contentItem = new ContentJsonTo(content,
                        dbc.Find<ContentUUID>(content.id)!.uuid,
                        ReadLocation(dbc, content));
                    contentsJson.Add(contentItem);
                }

            return ResultInfo.Ok;
        }
        /// <summary>
        /// Selects documents by the revision that created them, which matches how
        /// ImportJsonDocument sets created_project_revision_id.
        /// </summary>
        protected ResultInfo ExportProjectDocuments(SQLiteConnection dbc, ProjectRev branch, List<DocumentJsonTo> docsJson)
        {
            var res = ResultInfo.Ok;
            var table = dbc.Table<ralveto.db.Document>().Where(row => row.created_project_revision_id == branch.id);
            if (table != null)
                foreach (var document in table)
                {
                    DocumentJsonTo docItem = new DocumentJsonTo(document);
                    docsJson.Add(docItem);
                }
            return res;
        }
        protected ResultInfo ExportProjectDocumentContents(SQLiteConnection dbc, ProjectRev branch, List<DocumentContentJsonTo> documentContentsJson)
        {
            var res = ResultInfo.Ok;
            var table = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == branch.id);
            if (table != null)

                foreach (var content in table)
                {
                    // The owning document is fetched only for its uuid, so the record refers to
                    // its document by uuid rather than by local id.
                    var doc = dbc.Find<ralveto.db.Document>(content.document_id);
                    DocumentContentJsonTo docContentItem = new DocumentContentJsonTo(content, dbc.Find<DocumentContentUUID>(content.id)!.uuid,
                        ReadLocation(dbc, content), doc.uuid);

                    documentContentsJson.Add(docContentItem);
                }

            return res;
        }
        /// <summary>
        /// Parts are chosen by their creating revision and carry their document's uuid; if a part's
        /// document row is missing, document.uuid throws.
        /// </summary>
        protected ResultInfo ExportProjectDocumentParts(SQLiteConnection dbc, ProjectRev branch, List<DocumentPartJsonTo> docPartJson)
        {
            var res = ResultInfo.Ok;
            var table = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == branch.id);
            if (table != null)
                foreach (var record in table)
                {
                    ralveto.db.Document document = dbc.Find<ralveto.db.Document>(record.document_id);
                    DocumentPartJsonTo docContentItem = new DocumentPartJsonTo(record, document.uuid);
                    docPartJson.Add(docContentItem);
                }
            return res;
        }
        /// <summary>
        /// Each part content needs a DocumentPartContentUUID row with its id and an existing part
        /// row, otherwise the lookups or dereferences throw.
        /// </summary>
        protected ResultInfo ExportProjectDocumentPartContents(SQLiteConnection dbc, ProjectRev branch, List<DocumentPartContentJsonTo> documentPartContentsJson)
        {
            var res = ResultInfo.Ok;
            var table = dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id == branch.id);
            if (table != null)
                foreach (var content in table)
                {
                    ralveto.db.DocumentPart docPart = dbc.Find<ralveto.db.DocumentPart>(content.document_part_id);
                    DocumentPartContentJsonTo docContentItem = new DocumentPartContentJsonTo(content, dbc.Find<DocumentPartContentUUID>(content.id)!.uuid,
                        ReadLocation(dbc, content), docPart.uuid);
                    documentPartContentsJson.Add(docContentItem);
                }
            return res;
        }
        #endregion

        #region ContentRequester

        /// <summary>
        /// Per-call state passed by ref to completeWaitingRequest and moveDownloadedContent;
        /// keyRequest is the deduplication key into waitingRequestsContent.
        /// </summary>
        struct ContentRequest
        {
            public RequestContentItem item;
            public String keyRequest;
        }

        public async Task<(ResultInfo resultInfo, string localPath)> RequestContentAsync(Context ctx, IProgressReporter pr,
            RequestContentItem item,
            bool convertCDELinkResult = false)
        {
            ContentRequest request;

            request.item = item;
            request.keyRequest = null;

            // CDE links are keyed by provider and file id joined together; local files are keyed
            // by lower-cased path, so paths that differ only in case share one fetch.
            var isCDELink = request.item.location.IsCDELink;

            if (isCDELink)
                request.keyRequest = request.item.location.cde_provider + request.item.location.cde_file_id;
            else
            {
                // A local fetch needs a target path; without one the call fails with InvalidArgs
                // before touching the shared map.
                if (String.IsNullOrEmpty(request.item.localPath))
                {
                    Log.Write($"RequestContentItem.localPath == null, Cancel");
                    return new(new ResultInfo(Result.InvalidArgs, $"RequestContentItem.localPath == null"), null);
                }
                request.keyRequest = request.item.localPath.ToLowerInvariant();
            }

            RequestContentResult requestContentResult = null;
            // Each key has three states: absent means no fetch is running, null means a fetch runs
            // with no waiters, and an object means waiters share its semaphore. The semaphore
            // starts at zero, so waiters block until the fetch completes.
            lock (waitingRequestsContent)
            {
                if (waitingRequestsContent.ContainsKey(request.keyRequest))
                {
                    requestContentResult = waitingRequestsContent[request.keyRequest];
                    if (requestContentResult == null)
                    {
                        requestContentResult = new RequestContentResult(); // requestContentResult - this request, not completed
                        requestContentResult.semaphoreSlim = new SemaphoreSlim(0);
                        waitingRequestsContent[request.keyRequest] = requestContentResult;
                    }
                }
                else
                    waitingRequestsContent.Add(request.keyRequest, null);
            }
            if (requestContentResult != null)
            {
                try
                {
                    // Cancelling the context token, or any other error while waiting, yields
                    // Cancelled for this waiter only; the running fetch continues.
                    await requestContentResult.semaphoreSlim!.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
                    if (requestContentResult.resultInfo.IsOk)
                    {
                        pr?.Report(AppOp.ProgressReporterCmd.Create().SetProgress(1f));
                    }

                    return new(requestContentResult.resultInfo, requestContentResult.path);
                }
                catch
                {
                    return new(new ResultInfo(Result.Cancelled, null), null);
                }
            }

            // An exception from any step below still completes the waiting request, so callers
            // waiting on the same key get its error instead of waiting for ever.
            try
            {
                if (isCDELink)
                {
                    // Link content goes through the CDELink overload; with convertCDELinkResult
                    // set, any returned path turns the result into Ok whatever status came back.
                    CDELink link = new CDELink(this, request.item.location);
                    (ResultInfo resultInfo, string path, CDEsCache.FileExt fext) res = await RequestContentAsync(ctx, pr, link, CDELink.FileDownloadSrc.Link).ConfigureAwait(false);
                    var resultInfo = res.resultInfo;
                    var path = res.path;
                    var fext = res.fext;
                    if (!String.IsNullOrEmpty(path) && convertCDELinkResult)
                    {
                        resultInfo.res = Result.Ok;
                    }
                    return completeWaitingRequest(resultInfo, path, ref request);
                }

                if (File.Exists(request.item.localPath))
                {
                    // A stored hash of zero means no check, and an existing file is accepted as
                    // is. With a hash, a mismatching file is deleted and downloaded again; if it
                    // cannot be deleted, the request ends with FileAccessError.
                    if (request.item.location.hash != 0)
                    {
                        var hash = Hash.file(request.item.localPath);
                        if (hash == request.item.location.hash)
                        {
                            pr?.Report(AppOp.ProgressReporterCmd.Create().SetComplete(request.item.location.cloud_size).SetTotal(request.item.location.cloud_size).SetProgress(1f));
                            return completeWaitingRequest(ResultInfo.Ok, request.item.localPath, ref request);
                        }
                        else
                        {
                            try
                            {
                                File.Delete(request.item.localPath);
                                Log.Write($"Bad hash. delete file {request.item.localPath}");
                            }
                            catch (Exception exc)
                            {
                                Log.Write(exc.ToString());
                                return completeWaitingRequest(new ResultInfo(Result.FileAccessError, exc.Message, exc), null, ref request);
                            }
                        }
                    }
                    else
                    {
                        pr?.Report(AppOp.ProgressReporterCmd.Create().SetComplete(request.item.location.cloud_size).SetTotal(request.item.location.cloud_size).SetProgress(1f));
                        return completeWaitingRequest(ResultInfo.Ok, request.item.localPath, ref request);
                    }
                }

                // Checked only after the local file, so files already on disk are still returned
                // when offline.
                if (!Web.LastConnected)
                {
                    return completeWaitingRequest(new ResultInfo(Result.NotConnected), null, ref request);
                }

                if ((request.item.location.cloud_flags & (byte)(ContentCloudFlags.HAS_CLOUD)) == 0)
                {
                    Log.Write($"RequestContentItem {request.item.localPath}, no CLOUD_EXIST flag, Cancel");
                    return completeWaitingRequest(new ResultInfo(Result.FileAccessError, "RequestContent : no CLOUD_EXIST flag"), null, ref request);
                }

                IProgressReporter prSingleFile = null;
                // Only deflate and LZMA2 are accepted; any other non-zero compression value fails
                // with NotCorrect.
                if ((request.item.location.cloud_flags & (byte)(ContentCloudFlags.COMPRESSION_TYPE_MASK)) != 0)
                {
                    switch (request.item.location.cloud_flags & (byte)(ContentCloudFlags.COMPRESSION_TYPE_MASK))
                    {
                        case (byte)(ContentCloudFlags.COMPRESSION_TYPE_DEFLATE):
                        case (byte)(ContentCloudFlags.COMPRESSION_TYPE_LZMA2):
                            break;
                        default:
                            Log.Write($"RequestContentItem {request.item.localPath}, unknown compress method {request.item.location.cloud_flags & (byte)(ContentCloudFlags.COMPRESSION_TYPE_MASK)}, Cancel");
                            return completeWaitingRequest(new ResultInfo(Result.NotCorrect, "unknown compress method"), null, ref request);
                    }
                    // For LZMA2 the progress is split: pr becomes the 0.8 child used by the
                    // download, and prSingleFile becomes the 0.2 child used by decompression. With
                    // no reporter, both stay null.
                    if ((request.item.location.cloud_flags & (byte)(ContentCloudFlags.COMPRESSION_TYPE_MASK)) == (byte)(ContentCloudFlags.COMPRESSION_TYPE_LZMA2))
                    {
                        prSingleFile = pr?.CreateChild(0.8f);
                        var prLzma2 = pr?.CreateChild(0.2f);
                        pr = prSingleFile;
                        prSingleFile = prLzma2;
                    }
                }

                // The same 120 minutes set the presigned URL lifetime and, as 120 * 60 * 1000 =
                // 7,200,000 ms, the download timeout.
                var timeoutMinutes = 120;
                var timeout = timeoutMinutes * 60 * 1000;

                ResultInfo res1;
                string cloudUrl;
                (res1, cloudUrl) = await getPresignedUrlAsync(ctx, upload: false, request.item.cloudPath, timeoutMinutes).ConfigureAwait(false);
                if(!res1.IsOk)
                {
                    return completeWaitingRequest(res1, null, ref request);
                }

                // Downloading beside the target under a temporary name keeps a partial file off
                // the final path until moveDownloadedContent runs.
                var pathDownloadFile = request.item.localPath + "_tmp_";

                ResultInfo res2 = (await Web.DownloadFileTryAsync(ctx, pr, cloudUrl, pathDownloadFile, timeout).ConfigureAwait(false)).res;
                if (res2.res != Result.Ok)
                {
                    if(res2.res == Result.NotFound)
                    {
                        // For local storage, a NotFound whose storage folder (storage path plus
                        // bucket name) is missing is reported as NotDirectory, separating a
                        // missing store from a missing file.
                        if (this.Params != null && this.IsLocalStorage)
                        {
                            var localPath = Path.Combine(Params.GetLocalStoragePath(), Params.bucketName);
                            if (!Directory.Exists(localPath))
                            {
                                res2.res = Result.NotDirectory;
                            }
                        }
                    }
                    return completeWaitingRequest(res2, null, ref request);
                }
                // With a cloud hash, the download is checked against both hashes. Matching the
                // plain-content hash means the bytes are already uncompressed, so the compression
                // bits are cleared and decompression below is skipped; matching neither deletes
                // the file and fails. A cloud hash of zero skips the check.
                if (request.item.location.cloud_hash != 0)
                {
                    var hash = Hash.file(pathDownloadFile);
                    if (hash == request.item.location.hash)
                    {
                        request.item.location.cloud_flags &= (byte) ~(ContentCloudFlags.COMPRESSION_TYPE_MASK);
                    }
                    else if (hash != request.item.location.cloud_hash)
                    {
                        try
                        {
                            File.Delete(pathDownloadFile);
                        }
                        catch { }
                        Log.Write($"RequestContentItem {request.item.localPath}, crc error, Cancel");
                        return completeWaitingRequest(new ResultInfo(Result.NotFound, "download file crc error"), null, ref request);
                    }
                }
                if ((request.item.location.cloud_flags & (byte)(ContentCloudFlags.COMPRESSION_TYPE_MASK)) != 0)
                {
                    // Decompressed output goes to a second temporary name; on failure both
                    // temporary files are removed, and errors during removal are ignored.
                    var pathUncompressFile = request.item.localPath + "_tm2_";
                    if ((request.item.location.cloud_flags & (byte)(ContentCloudFlags.COMPRESSION_TYPE_MASK)) == (byte)(ContentCloudFlags.COMPRESSION_TYPE_DEFLATE))
                    {
                        try
                        {
                            using (var srcFile = File.OpenRead(pathDownloadFile))
                            using (var destFile = File.Create(pathUncompressFile))
                                ralveto.Utils.Decompress2Stream(srcFile, destFile);
                            File.Delete(pathDownloadFile);
                        }
                        catch (Exception exc)
                        {
                            try
                            {
                                File.Delete(pathUncompressFile);
                            }
                            catch
                            {
                            }
                            try
                            {
                                File.Delete(pathDownloadFile);
                            }
                            catch
                            {
                            }
                            Log.Write(exc.ToString());
                            Log.Write($"RequestContentItem {request.item.localPath}, decompress exeption, Cancel");
                            return completeWaitingRequest(ResultInfo.FromException(exc), null, ref request);
                        }
                        return moveDownloadedContent(pathUncompressFile, ref request);
                    }
                    else
                    {
                        // Reports through the 0.2 progress child set up for LZMA2.
                        var resultInfo = await RequestLzma2UncompressAsync(ctx, prSingleFile, pathDownloadFile, pathUncompressFile).ConfigureAwait(false);
                        if (resultInfo.IsOk)
                        {
                            try
                            {
                                File.Delete(pathDownloadFile);
                            }
                            catch { }
                            return moveDownloadedContent(pathUncompressFile, ref request);
                        }
                        try
                        {
                            File.Delete(pathUncompressFile);
                        }
                        catch
                        {
                        }
                        try
                        {
                            File.Delete(pathDownloadFile);
                        }
                        catch { }
                        Log.Write($"RequestContentItem {request.item.localPath}, decompress lzma error {resultInfo}, Cancel");
                        return completeWaitingRequest(resultInfo, null, ref request);

                    }
                }
                // Downloads that are not compressed are moved into place directly.
                return moveDownloadedContent(pathDownloadFile, ref request);
            }
            catch (Exception exc)
            {
                // Waiters receive the error first; the rethrow then passes the exception to this
                // caller as well.
                completeWaitingRequest(ResultInfo.FromException(exc), null, ref request);
                throw;
            }
        }

        #endregion
    }
}
