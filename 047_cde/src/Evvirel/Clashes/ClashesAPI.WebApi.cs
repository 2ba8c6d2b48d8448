using System;
using System.IO;
using System.Collections.Generic;
using LitJson;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using amazon.lib;
using static amazon.lib.Web;
using vim.AppOp;
using ralveto;
using Logger = amazon.lib.Log;
using Web = amazon.lib.Web;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        partial class WebApi
        {
            public async Task<RequestHistoryTestsResult> RequestHistoryTestsAsync(CancellationToken cancellationToken, List<Guid> testGUIDs, string stampSync)
            {
                RequestHistoryTestsResult result = new RequestHistoryTestsResult
                {
                    resInfo = new ResultInfo(Result.Error),
                    Items = new List<RequestHistoryTestItemResult>()
                };

                // Clear if too long
                List<Guid> testGUIDs2 = new List<Guid>(testGUIDs);
                // More than 32 GUIDs empties the list entirely rather than trimming it, so the
                // request is then sent with an empty "entities" array.
                if (testGUIDs2.Count > 32)
                {
                    testGUIDs2.Clear();
                }

                #region Request params construction

                JsonWriter sbGUIDs = new JsonWriter();
                sbGUIDs.WriteArrayStart();
                foreach (Guid guid in testGUIDs2)
                {
                    sbGUIDs.Write(guid.ToString());
                }
                sbGUIDs.WriteArrayEnd();
                string params_entities_sb = sbGUIDs.ToString();

                #endregion

                var (resInfo, resJson) = await RequestTryAsync(cancellationToken, amazon.lib.Web.Methods.clashTestHistory,
                    PROJECT_UUID_TAG, Instance.project.Params.uuid,
                    "entities", params_entities_sb,
                    "synchronized", stampSync);

                result.resInfo = resInfo;
                if (resInfo.IsOk)
                {
                    // Any missing key or wrong JSON type ends parsing. Items added before the
                    // failure stay in the list, but resInfo becomes InternalError.
                    try
                    {
                        result.limit = resJson["limit"].GetInt();
                        result.total = resJson["total"].GetInt();
                        result.page = resJson["page"].GetInt();

                        JsonData resJson1 = resJson["entities"];
                        if (resJson1 != null && resJson1.IsArray)
                        {
                            int resJson1_count = resJson1.Count;
                            for (int index = 0; index < resJson1_count; ++index)
                            {
                                JsonData e = resJson1[index];

                                RequestHistoryTestItemResult item = new RequestHistoryTestItemResult
                                {
                                    Test = new SClashesTest()
                                };
                                item.Test.FromJson(e);

                                item.Revision = new SClashesTestRevision();
                                item.Revision.FromJson(e["revision"]);
                                // The revision JSON is not used to set Test_GUID; it is taken from
                                // the test parsed from the same entity.
                                item.Revision.Test_GUID = item.Test.GUID;

                                // The revision's createdAt becomes the item's sync stamp, the kind
                                // of value passed back as "synchronized".
                                item.StampSync = e["revision"]["createdAt"].GetString();

                                result.Items.Add(item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex.ToString());
                        result.resInfo = new ResultInfo(Result.InternalError, ex.Message, ex);
                    }
                }
                return result;
            }

            public async Task<ResultInfo> RequestCommitTestAsync(CancellationToken cancellationToken, RequestCommitTestArg arg)
            {
                List<string> param = new List<string>
                {
                    PROJECT_UUID_TAG, Instance.project.Params.uuid,
                    "entity", arg.Test.body.ToJson(arg.Revision, arg.Customization, arg.Result)
                };

                // local test
                if (arg.Test.IsLocal)
                {
                    var (resInfo, _) = await RequestTryAsync(cancellationToken, amazon.lib.Web.Methods.clashTestCreate, param.ToArray());
                    return resInfo;
                }

                // latestRevisionUuid is sent only when a revision GUID is given; Guid.Empty means
                // it is left out.
                if (arg.OverRevisionGUID != Guid.Empty)
                {
                    param.Add("latestRevisionUuid");
                    param.Add(arg.OverRevisionGUID.ToString());
                }

                param.Add(PROJECT_ID_TAG);
                param.Add(arg.Test.GUID.ToString());

                var (resInfo2, _) = await RequestTryAsync(cancellationToken, amazon.lib.Web.Methods.clashTestCommit, param.ToArray());
                return resInfo2;
            }

            public async Task<ResultInfo> RequestHeadCommitTestAsync(CancellationToken cancellationToken, RequestHeadCommitTestArg arg)
            {
                var param = new List<string>
                {
                    PROJECT_UUID_TAG, Instance.project.Params.uuid,
                    PROJECT_ID_TAG, arg.Test.GUID.ToString(),
                };

                // Prms is appended after the fixed tags and is expected to hold alternating name
                // and value strings, as the fixed part does.
                foreach (string value in arg.Prms)
                {
                    param.Add(value);
                }

                var (resInfo, _) = await RequestTryAsync(cancellationToken, amazon.lib.Web.Methods.clashTestHeadCommit, param.ToArray());
                return resInfo;
            }

            public async Task<ResultInfo> UploadTaskResultAsync(CancellationToken cancellationToken, ralveto.Project project, ClashesTestResult TestResult)
            {
                return await Exec.Project(cancellationToken, "UploadTaskResult", async (ctx) =>
                {
                    // Vacuum must succeed before anything is hashed or uploaded; its failure is
                    // returned unchanged.
                    ResultInfo resInit = TestResult.Vacuum(project);
                    if (!resInit.IsOk) return resInit;

                    SFileLocation fileLoc;
                    string fileName;

                    string fileLocalPath = TestResult.body.FileLocation.FullLocalPath(Instance.project);
                    string uploadPath = fileLocalPath + "_tmp_";
                    {
                        var res = await Task.Run(() =>
                        {
                            try
                            {
                                // SFileLocation is copied into a local and written back in one
                                // assignment at the end, so TestResult only receives the new
                                // hashes once compression has succeeded.
                                SFileLocation fileLoc = TestResult.body.FileLocation;
                                // size and hash describe the local uncompressed file, and
                                // cloud_size and cloud_hash describe the uploaded form.
                                // DownloadTaskResultAsync checks both pairs.
                                fileLoc.hash = vim.Hash.file(fileLocalPath);
                                fileLoc.size = new System.IO.FileInfo(fileLocalPath).Length;
                                // Only bits 1 and 2 (mask 6) choose the method, so bit 0, the
                                // "uploaded" flag, never affects it. For example, cloud_flags = 7
                                // gives 6, which means LZMA2.
                                int compress_method = (fileLoc.cloud_flags & 6); // 0=no compressed; 2=deflate; 6=lzma2 - cloud_flags ( bits [2],[4] 110 )
                                switch (compress_method)
                                {
                                    case 0: {
                                        using FileStream dest_writer = new FileStream(uploadPath, FileMode.Create, FileAccess.Write);
                                        using (var source_reader = new FileStream(fileLocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                            source_reader.CopyTo(dest_writer);
                                        break;
                                    }
                                    case 2: {
                                        using FileStream dest_writer = new FileStream(uploadPath, FileMode.Create, FileAccess.Write);
                                        // leaveOpen is true, so disposing the DeflateStream
                                        // flushes the compressed tail without closing dest_writer;
                                        // the outer using then closes the file.
                                        using (DeflateStream compressionStream = new DeflateStream(dest_writer, CompressionMode.Compress, true))
                                        using (var source_reader = new FileStream(fileLocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                            source_reader.CopyTo(compressionStream);
                                        break;
                                    }
                                    case 6: {
                                        var resInfo = LZMA.Lzma2Compress(fileLocalPath, uploadPath, null);
                                        if (!resInfo.IsOk) return resInfo;
                                        break;
                                    }
                                    default:
                                        Logger.Write("UploadTaskResultAsync: unknown compress method : '{0}'", compress_method);
                                        return new ResultInfo(Result.InternalError, "unknown compress method");
                                }

                                // If cancelled after compression, the temporary file is removed
                                // and nothing is stored in TestResult.
                                if (ctx.CancellationToken.IsCancellationRequested)
                                {
                                    try { File.Delete(uploadPath); }
                                    catch { }

                                    return new ResultInfo(Result.Canceled);
                                }

                                fileLoc.cloud_hash = vim.Hash.file(uploadPath);
                                fileLoc.cloud_size = new System.IO.FileInfo(uploadPath).Length;

                                TestResult.internal_body.FileLocation = fileLoc;
                                return ResultInfo.Ok;
                            }
                            catch (Exception ex)
                            {
                                Logger.Write(ex.ToString());
                                return ResultInfo.FromException(ex);
                            }
                        });

                        if (!res.IsOk) return res;
                    }

                    fileName = TestResult.body.FileLocation.file_name;
                    var resInfoUpload = await Web.UploadProjectStorageAsync(ctx, null, Instance.project, uploadPath, fileName);
                    // The temporary upload file is deleted whether the upload succeeded or failed;
                    // any failure to delete it is ignored.
                    try { File.Delete(uploadPath); } catch { }

                    if (!resInfoUpload.IsOk)
                        return resInfoUpload;

                    fileLoc = TestResult.internal_body.FileLocation;
                    // Bit 0 marks the file as present in the cloud. It is set only after a
                    // successful upload, and DownloadTaskResultAsync refuses to download without
                    // it.
                    fileLoc.cloud_flags |= 1; // 1 bit - cloud-in (that is uploaded)
                    TestResult.internal_body.FileLocation = fileLoc;

                    return ResultInfo.Ok;

                }, RevisionControl.ProcessAsyncExceptionInfo);
            }


            public async Task<ResultInfo> DownloadTaskResultAsync(CancellationToken cancellationToken, ralveto.Project project, SClashesTestResult TestResult)
            {
                return await Exec.Project(cancellationToken, "DownloadTaskResult", async (ctx) =>
                {
                    SFileLocation loc = TestResult.FileLocation;
                    if ((loc.cloud_flags & 1) == 0)
                    {
                        Logger.Write("DownloadTaskResultAsync: Cloud file NOT exists");
                        return new ResultInfo(Result.InternalError, "Cloud file NOT exists");
                    }

                    string localPath = loc.FullLocalPath(Instance.project);
                    string fileName = loc.file_name;
                    // Compressed cloud files (bits 2 and 4 of cloud_flags) are first downloaded
                    // next to the target as "<path>_tmp_" and expanded into localPath afterwards;
                    // uncompressed files are downloaded straight to localPath.
                    string downloadPath = ((loc.cloud_flags & 6) != 0)? localPath + "_tmp_" : localPath;
                    
                    var resDown = await Web.DownloadProjectStorageAsync(ctx, null, Instance.project, fileName, downloadPath);
                    if (!resDown.IsOk)
                        return resDown;
                    
                    var resCRC = await Task.Run(async () =>
                    {
                        try
                        {
                            byte[] buff = new byte[16<<10];
                            // The downloaded bytes are checked against cloud_size and cloud_hash
                            // before any decompression, so a truncated or altered transfer never
                            // reaches the decompressor.
                            if (loc.cloud_size != new FileInfo(downloadPath).Length)
                            {
                                Logger.Write("DownloadTaskResultAsync: downloaded cloud file size mismatch in descriptor");
                                return new ResultInfo(Result.InternalError, "downloaded cloud file size mismatch in descriptor");
                            }
                            if (loc.cloud_hash != vim.HashV4.file(0, downloadPath, -1L, buff))
                            {
                                Logger.Write("DownloadTaskResultAsync: downloaded cloud file crc mismatch in descriptor");
                                return new ResultInfo(Result.InternalError, "downloaded cloud file crc mismatch in descriptor");
                            }
                            
                            int compress_method = (loc.cloud_flags & 6); // 0=no compressed; 2=deflate; 6=lzma2 - cloud_flags ( bits [2],[4] 110 )
                            switch (compress_method)
                            {
                                case 2:
                                {
                                    using (FileStream source_reader = File.OpenRead(downloadPath))
                                    using (FileStream target_writer = File.Create(localPath))
                                        ralveto.Utils.Decompress2Stream(source_reader, target_writer);
                                    break;
                                }
                                case 6:
                                {
                                    // RequestLzma2Uncompress reports through a callback, so a
                                    // TaskCompletionSource turns that callback into something this
                                    // task can await.
                                    var ct = new TaskCompletionSource<ResultInfo>();
                                    LZMA.RequestLzma2Uncompress(downloadPath, localPath, (resInfo2) => ct.SetResult(resInfo2));
                                    var resInfo = await ct.Task;
                                    if (!resInfo.IsOk) return resInfo;
                                    break;
                                }
                                default:
                                    Logger.Write("DownloadTaskResultAsync: unknown compress method : '{0}'", compress_method);
                                    return new ResultInfo(Result.InternalError, "unknown compress method");
                                // The default branch sits above case 0 but order does not matter
                                // in a switch; only values 0, 2 and 6 reach the checks below.
                                case 0: // no compressed
                                    break;
                            }

                            // After decompression the result is checked again against the
                            // uncompressed size and hash recorded at upload time, so both the
                            // transfer and the decompression are verified.
                            if (loc.size != new FileInfo(localPath).Length)
                            {
                                Logger.Write("DownloadTaskResultAsync: downloaded file size mismatch in descriptor");
                                return new ResultInfo(Result.InternalError, "downloaded file size mismatch in descriptor");
                            }
                            if (loc.hash != vim.HashV4.file(0, localPath, -1L, buff))
                            {
                                Logger.Write("DownloadTaskResultAsync: downloaded file crc mismatch in descriptor");
                                return new ResultInfo(Result.InternalError, "downloaded file crc mismatch in descriptor");
                            }
                            // The temporary file is removed only on success and only when it
                            // differs from localPath; on failure the cleanup below removes both
                            // paths.
                            if (compress_method != 0)
                            {
                                File.Delete(downloadPath);
                            }
                            
                            return ResultInfo.Ok;
                        }
                        catch (Exception ex)
                        {
                            Logger.Write(ex.ToString());
                            return ResultInfo.FromException(ex);
                        }
                    });
                    
                    if (resCRC.IsOk)
                    {
                        // Cancellation is checked only after a successful verification, so a
                        // cancelled run still deletes the files it wrote, just like a failed one.
                        if (ctx.CancellationToken.IsCancellationRequested)
                            resCRC = new ResultInfo(Result.Canceled);
                    }
                    if (!resCRC.IsOk)
                    {
                        // delete trash
                        try { if (File.Exists(localPath)) File.Delete(localPath); }
                        catch { }

                        try { if (File.Exists(downloadPath)) File.Delete(downloadPath); }
                        catch { }
                    }
                    return resCRC;

                }, RevisionControl.ProcessAsyncExceptionInfo);
            }

            async Task<RequestRevisionsResult> RequestRevisionsAsync(CancellationToken cancellationToken, List<RequestRevisionItemArg> items, SemaphoreSlim semaphoreLimit)
            {
                RequestRevisionsResult result = new RequestRevisionsResult
                {
                    resInfo = new ResultInfo(Result.Error),
                    Items = new List<RequestRevisionItemResult>()
                };

                #region Request params construction

                JsonWriter sbEntity = new JsonWriter();
                sbEntity.WriteArrayStart();
                foreach (RequestRevisionItemArg item in items)
                {
                    sbEntity.WriteObjectStart();
                    {
                        sbEntity.WritePropertyName("clashTestUuid");
                        sbEntity.Write(item.TestGUID.ToString());

                        sbEntity.WritePropertyName("revisionUuid");
                        sbEntity.Write(item.RevisionGUID.ToString());
                    }
                    sbEntity.WriteObjectEnd();
                }
                sbEntity.WriteArrayEnd();
                string params_entity_sb = sbEntity.ToString();

                #endregion

                // The semaphore limits how many of these requests run at once. It is released
                // straight after the call; an exception from RequestTryAsync would skip the
                // release.
                await semaphoreLimit.WaitAsync();
                var (resInfo, resJson) = await RequestTryAsync(cancellationToken, amazon.lib.Web.Methods.clashTestRevisions,
                    PROJECT_UUID_TAG, Instance.project.Params.uuid,
                    "entities", params_entity_sb);
                semaphoreLimit.Release();

                result.resInfo = resInfo;
                if (resInfo.IsOk)
                {
                    try
                    {
                        JsonData jokOL = resJson["ok"];
                        if (jokOL != null)
                        {
                            foreach (RequestRevisionItemArg item in items)
                            {
                                // The "ok" object is keyed by test GUID string, so if the same
                                // test appears twice in items, both look up the same entry.
                                if (jokOL.TryGetValue(item.TestGUID.ToString(), out JsonData revisionJson))
                                {
                                    RequestRevisionItemResult resItem = new RequestRevisionItemResult
                                    {
                                        TestGUID = item.TestGUID,
                                        Revision = new SClashesTestRevision(),
                                    };

                                    resItem.Revision.FromJson(revisionJson);
                                    resItem.Revision.Test_GUID = item.TestGUID; // NOTE: not readed from server

                                    // A revision is kept only if the server's GUID for that test
                                    // matches the one requested; a test with a newer revision is
                                    // silently dropped.
                                    if (resItem.Revision.GUID == item.RevisionGUID)
                                    {
                                        result.Items.Add(resItem);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex.ToString());
                        result.resInfo = new ResultInfo(Result.InternalError, ex.Message, ex);
                    }
                }
                return result;
            }

            async Task<RequestCustomizationResult> RequestCustomizationAsync(CancellationToken cancellationToken, List<RequestCustomizationItemArg> items, SemaphoreSlim semaphoreLimit)
            {
                // The result starts as Ok rather than Error, but resInfo is overwritten with the
                // request outcome anyway.
                RequestCustomizationResult result = new RequestCustomizationResult
                {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestCustomizationItemResult>()
                };

                #region Request params construction

                JsonWriter sbEntity = new JsonWriter();
                sbEntity.WriteArrayStart();
                foreach (RequestCustomizationItemArg item in items)
                {
                    sbEntity.WriteObjectStart();
                    {
                        sbEntity.WritePropertyName("clashTestUuid");
                        sbEntity.Write(item.TestGUID.ToString());

                        sbEntity.WritePropertyName("revisionUuid");
                        sbEntity.Write(item.RevisionGUID.ToString());

                        sbEntity.WritePropertyName("customizationUuid");
                        sbEntity.Write(item.CustomizationGUID.ToString());
                    }
                    sbEntity.WriteObjectEnd();
                }
                sbEntity.WriteArrayEnd();
                string params_entity_sb = sbEntity.ToString();

                #endregion

                await semaphoreLimit.WaitAsync();
                var (resInfo, resJson) = await RequestTryAsync(cancellationToken, amazon.lib.Web.Methods.clashTestCustoms,
                    PROJECT_UUID_TAG, Instance.project.Params.uuid,
                    "entities", params_entity_sb);
                semaphoreLimit.Release();

                result.resInfo = resInfo;
                if (resInfo.IsOk)
                {
                    try
                    {
                        JsonData jokOL = resJson["ok"];
                        foreach (RequestCustomizationItemArg item in items)
                        {
                            // Unlike the revisions request, there is no null check on "ok" here;
                            // if it is missing, the exception handler turns it into InternalError.
                            if (jokOL.TryGetValue(item.TestGUID.ToString(), out JsonData customJson))
                            {
                                RequestCustomizationItemResult resItem = new RequestCustomizationItemResult
                                {
                                    TestGUID = item.TestGUID,
                                    RevisionGUID = item.RevisionGUID,
                                    Customization = SClashesTestCustomization.Deserialize(Convert.FromBase64String(customJson["content"].GetString())),
                                };

                                if (resItem.Customization.GUID == item.CustomizationGUID)
                                {
                                    result.Items.Add(resItem);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex.ToString());
                        result.resInfo = new ResultInfo(Result.InternalError, ex.Message, ex);
                    }
                }
                return result;
            }

#if false // a repeat of RequestResult (ClashesAPI.GroupingAndRequestTypes.cs), the copy that reads the results: the paged request calls that one
            async Task<RequestResultResult> RequestResultAsync(CancellationToken cancellationToken, List<RequestResultItemArg> items, SemaphoreSlim semaphoreLimit)
            {
                RequestResultResult result = new RequestResultResult
                {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestResultItemResult>()
                };

                #region Request params construction

                JsonWriter sbEntity = new JsonWriter();
                sbEntity.WriteArrayStart();
                foreach (RequestResultItemArg item in items)
                {
                    sbEntity.WriteObjectStart();
                    {
                        sbEntity.WritePropertyName("clashTestUuid");
                        sbEntity.Write(item.TestGUID.ToString());

                        sbEntity.WritePropertyName("revisionUuid");
                        sbEntity.Write(item.RevisionGUID.ToString());

                        sbEntity.WritePropertyName("resultUuid");
                        sbEntity.Write(item.ResultGUID.ToString());
                    }
                    sbEntity.WriteObjectEnd();
                }
                sbEntity.WriteArrayEnd();
                string params_entity_sb = sbEntity.ToString();

                #endregion

                await semaphoreLimit.WaitAsync();
                var (resInfo, resJson) = await RequestTryAsync(cancellationToken, amazon.lib.Web.Methods.clashTestResults,
                    PROJECT_UUID_TAG, Instance.project.Params.uuid,
                    "entities", params_entity_sb);
                semaphoreLimit.Release();

                // The response body is not parsed here; only the request status is returned, and
                // Items stays empty.
                result.resInfo = resInfo;
                return result;
            }
#endif
        }
    }
}
