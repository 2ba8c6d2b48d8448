/*
 * Connects the scheduler service to a cloud web API in both directions. The three read methods
 * first check that the notifier is ready, then page through the API, turning its JSON into lists
 * of task definition or task run events, plus a sync time from the first page. The two send
 * methods turn local add, modify, delete, run and message events into JSON requests and return
 * only the result. Failed send requests are routed through private WebRequestTryAsync overloads
 * that report them to an RPC errors handler. Responses are disposed once they have been read.
 */
using System.Text.Json;

using DorviLin;

using amazon.lib;
using static amazon.lib.Web;

using Scheduler.Library;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Tasks;
using Scheduler.Library.Cloud;

using vim;
using vim.AppOp;

using Scheduler.Proto;
using Constants = Scheduler.Library.Constants;


namespace Scheduler.Service.Cloud;


/// <summary>
/// Readiness and login state come from the injected NotifierClient; all HTTP work goes through the
/// static Web.RequestTryAsync helper.
/// </summary>
public class CloudClient : ICloudClient
{
    /// <summary>
    /// Errors-handler client fetched once per instance through RPC.GetClient. Only the
    /// ErrorsHandlerArgs overload of WebRequestTryAsync uses it, to report failed send requests.
    /// </summary>
    private readonly IErrorsHandler _errorsHandler = RPC.GetClient<IErrorsHandler>();
    private readonly NotifierClient _notifierClient;

    public CloudClient(NotifierClient notifierClient) : base()
    {
        _notifierClient = notifierClient;
    }


    /// <summary>
    /// When this is false, the three read methods return CLOUD_ERROR_USER_IS_NOT_LOGIN without any
    /// request. The send methods do not check it.
    /// </summary>
    public bool IsReady() => _notifierClient.IsNotifierReady();


    /// <summary>
    /// On request failure it returns the request's ResultInfo with null info. On parse failure it
    /// returns the parser's result with null info. On success it returns the request's result
    /// together with the parsed project info.
    /// </summary>
    public async Task<CloudProjectInfoResponse> GetProjectInfoAsync(Context ctx, string projectId)
    {
        if (!IsReady())
            return new CloudProjectInfoResponse(new ResultInfo(Result.CLOUD_ERROR_USER_IS_NOT_LOGIN), null);

        var (mainInfo, projectInfoResp) = await Web.RequestTryAsync(ctx, Methods.GetExtensions, Web.PROJECT_UUID_TAG, projectId).ConfigureAwait(false);
        if (!mainInfo.IsOk) return new CloudProjectInfoResponse(mainInfo, null);

        // Disposes the response after parsing, whether or not the parse succeeded.
        using (projectInfoResp)
        {
            var (res, info) = ClouderProjectHelper.ParseProjectInfo(projectInfoResp);
            if(res.IsOk) return new CloudProjectInfoResponse(mainInfo, info);
            return new CloudProjectInfoResponse(res, null);
        } // using (projectInfoResp)
    }


    /// <summary>
    /// Runs two paged passes into one list: changed definitions first, then deleted ones. startTime
    /// comes only from the "synchronized" value on the first page of the first pass.
    /// </summary>
    public async Task<TaskDefinitionEventsResponse> GetTaskDefinitionEventsAsync(Context ctx, DateTime? since)
    {
        Log.Write("Invoke GetTaskDefinitionEventsAsync");

        List<TaskDefinitionEventArgs> resultList = new();

        DateTime? startTime = null;

        if (!IsReady())
        {
            ResultInfo info = new ResultInfo(Result.CLOUD_ERROR_USER_IS_NOT_LOGIN);
            return new TaskDefinitionEventsResponse(info, resultList, null);
        }

        // Null or DateTime.MinValue means no lower bound. A non-UTC value is relabelled as UTC
        // without shifting its clock value, so local 10:00 becomes 10:00 UTC. It is then converted
        // to a DateTimeOffset with zero offset.
        DateTimeOffset? datetimeSince = null;
        if (since != null && since > DateTime.MinValue)
        {
            if (since.Value.Kind != DateTimeKind.Utc)
                since = DateTime.SpecifyKind(since.Value, DateTimeKind.Utc);
            datetimeSince = since;
        }


        int pages = 0;
        int page = 0;

        List<string> cmds = new List<string>(2);
        // GET items
        ResultInfo itemsRes = ResultInfo.Ok;
        // The page == 0 test forces the first request; pages is read only from that first
        // response. Example with pages = 3: page indexes 0, 1 and 2 are fetched, then page reaches
        // 3 and the loop ends. If pages stays 0 or 1, the loop ends after one request. Any failure
        // stops the loop at once.
        while ((page == 0 || page < pages) && itemsRes.IsOk)
        {

            cmds.Clear();
            // The API counts pages from 1 while the loop counts from 0, hence page + 1.
            cmds.Add("page"); cmds.Add((page + 1).ToString());
            if(datetimeSince != null)
            {
                cmds.Add("updatedSince");
                // The filter is sent in Unix milliseconds. When there is no since value it is left
                // out entirely, so every definition is requested.
                cmds.Add(((DateTimeOffset)datetimeSince).ToUnixTimeMilliseconds().ToString()); 
            } // if (since != null)

            (itemsRes, var itemsResp) = await Web.RequestTryAsync(ctx, Methods.GetTaskDefinitionChangedEvents, cmds.ToArray()).ConfigureAwait(false);
            if (itemsRes.IsOk)
            {
                using(var doc = itemsResp)
                {
                    var json_data = doc.Data;
                    // If "data" is missing or is not an array, nothing is added and itemsRes stays
                    // OK. On the first page pages is then never read, so the loop stops.
                    if (json_data.TryGetValue("data", out JsonElement jlist) && jlist.ValueKind == JsonValueKind.Array)
                    {
                        itemsRes = ParseJsonTaskDefinitions(jlist, resultList);
                        // READ page info
                        if (itemsRes.IsOk && page == 0)
                        {
                            // Page count and sync time are taken from the first page only, and
                            // only when that page parsed without error.
                            json_data.TryGetValue("pages", out pages);
                            if (json_data.TryGetValue("synchronized", out long time))
                            {
                                var dtnow = DateTimeOffset.FromUnixTimeMilliseconds(time);
                                // FromUnixTimeMilliseconds gives a zero-offset value, so .DateTime
                                // holds the UTC clock time with Kind Unspecified.
                                startTime = dtnow.DateTime;
                            } // if (json_data.TryGetValue("synchronized", out long time))
                        } // if (itemsRes.IsOk && page == 0)
                    } // if (json_data.TryGetValue("data", out JsonElement jlist)
                } // using(var doc = itemsResp)
            } // if (itemsRes.IsOk)
            else
                itemsResp?.Dispose();

            // Advances even after a failed request; the loop condition then stops on the failed
            // itemsRes.
            page++;
        }  // while ((page == 0 || page < pages) && itemsRes.IsOk)

        // DELETED TASK DEFENITONS
        pages = page = 0;
        // itemsRes carries over from the first pass, so deleted definitions are fetched only if
        // every changed-definition page succeeded. The paging counters were reset just above.
        while ((page == 0 || page < pages) && itemsRes.IsOk)
        {
            cmds.Clear();
            cmds.Add("page"); cmds.Add((page + 1).ToString());
            // Unlike updatedSince, deletedSince is always sent. Without a since value it is "0",
            // the Unix epoch.
            cmds.Add("deletedSince"); cmds.Add(datetimeSince?.ToUnixTimeMilliseconds().ToString() ?? "0");

            (itemsRes, var itemsResp) = await Web.RequestTryAsync(ctx, Methods.DeletedTaskDefinitions, cmds.ToArray()).ConfigureAwait(false);

            if (itemsRes.IsOk)
            {
                using (var doc = itemsResp)
                {
                    var json_data = doc.Data;
                    if (json_data.TryGetValue("data", out JsonElement jlist) && jlist.ValueKind == JsonValueKind.Array)
                    {
                        itemsRes = ParseJsonDeletedTaskDefinitions(jlist, resultList);
                        // READ page info
                        if (itemsRes.IsOk && page == 0)
                        {
                            json_data.TryGetValue("pages", out pages);
                        } // if (itemsRes.IsOk && page == 0)
                    } // if (json_data.TryGetValue("data", out JsonElement jlist)
                } // using(var doc = itemsResp)
            } // if (itemsRes.IsOk)
            else
                itemsResp?.Dispose();

            page++;
        }

        // The result is the last itemsRes, so a failure in either pass is reported. Events
        // gathered before the failure stay in resultList, and startTime may already be set.
        return new TaskDefinitionEventsResponse(itemsRes, resultList, startTime);
    }

    /// <summary>
    /// A single paged pass using the same paging rules as GetTaskDefinitionEventsAsync, with
    /// startTime taken from the first page's "synchronized" value.
    /// </summary>
    public async Task<TaskRunEventsResponse> GetTaskRunEventsAsync(Context ctx, DateTime? since)
    {
        Log.Write("Invoke GetTaskRunEventsAsync");

        List<TaskRunEventArgs> resultList = new();
        DateTime? startTime = null;

        if (!IsReady())
        {
            ResultInfo info = new ResultInfo(Result.CLOUD_ERROR_USER_IS_NOT_LOGIN);
            return new TaskRunEventsResponse(info, new List<TaskRunEventArgs>(), null);
        }


        DateTimeOffset? datetimeSince = null;
        if (since != null && since > DateTime.MinValue)
        {
            if (since.Value.Kind != DateTimeKind.Utc)
                since = DateTime.SpecifyKind(since.Value, DateTimeKind.Utc);
            datetimeSince = since;
        }

        int pages = 0;
        int page = 0;

        List<string> cmds = new List<string>(4);
        // GET items
        ResultInfo itemsRes = ResultInfo.Ok;
        while ((page == 0 || page < pages) && itemsRes.IsOk)
        {

            cmds.Clear();
            cmds.Add("page"); cmds.Add((page + 1).ToString());
            // Limits results to runs of the current device and asks the server to append each
            // run's messages. ParseTaskRunItems turns those messages into SetMessage events.
            cmds.Add("includeOnlyRunsForCurrentDevice"); cmds.Add("true");
            cmds.Add("append[0]"); cmds.Add("appendMessages");
            if (datetimeSince != null)
            {
                cmds.Add("updatedSince");
                // Same Unix-millisecond filter as for definitions. It is left out when there is no
                // since value, so every run for this device is requested.
                cmds.Add(((DateTimeOffset)datetimeSince).ToUnixTimeMilliseconds().ToString());
            } //  if (since != null)

            (itemsRes, var itemsResp) = await Web.RequestTryAsync(ctx, Methods.GetTaskRunEvents, cmds.ToArray()).ConfigureAwait(false);
            if (itemsRes.IsOk)
            {
                using (var doc = itemsResp)
                {
                    var json_data = doc.Data;
                    if (json_data.TryGetValue("data", out JsonElement jlist) && jlist.ValueKind == JsonValueKind.Array)
                    {
                        // A parse exception ends paging with that error, but runs already added
                        // stay in resultList.
                        itemsRes = ParseTaskRunItems(jlist, resultList);
                        // READ page info
                        if (itemsRes.IsOk && page == 0)
                        {
                            json_data.TryGetValue("pages", out pages);
                            if (json_data.TryGetValue("synchronized", out long time))
                            {
                                var dtnow = DateTimeOffset.FromUnixTimeMilliseconds(time);
                                startTime = dtnow.DateTime;
                            } // if (json_data.TryGetValue("synchronized", out long time))
                        } // if (itemsRes.IsOk && page == 0)
                    } // if (json_data.TryGetValue("data", out JsonElement jlist)
                } // using(var doc = itemsResp)
            } // if (itemsRes.IsOk)
            else
                itemsResp?.Dispose();

            page++;
        }  // while ((page == 0 || page < pages) && itemsRes.IsOk)

        return new TaskRunEventsResponse(itemsRes, resultList, startTime);

    }


    /// <summary>
    /// Maps each operation to a web method. Add posts every field, Modify sends only ModifiedFields
    /// to the task's Uuid, and Delete sends no body. The response is disposed immediately and only
    /// the ResultInfo is returned. An unknown operation gives CLOUD_API_WRONG_PARAMETER, and
    /// exceptions are logged and turned into a ResultInfo.
    /// </summary>
    public async Task<ResultInfo> SendTaskDefinitionEventAsync(Context ctx, TaskDefinitionEventArgs taskDefinitionEventArgs)
    {
        Log.Write("Invoke SendTaskDefinitionEventAsync");
        try
        {
            ResultInfo resultInfo;
            switch (taskDefinitionEventArgs.Operation)
            {
                case TaskDefinitionOperationType.Add:
                {
                    // 2047 is 0x7FF, all eleven field bits set. It matches the 0x7FF test in
                    // ParseJsonTaskDefinitions that marks an incoming definition as Add.
                    JsonTaskDefinition taskDefinition = new JsonTaskDefinition(taskDefinitionEventArgs.Task, 
                                                            (TaskDefinitionFields)2047); // mask to 11 bit all - all fields !!!
                    SendRequestAsyncArgs args = new SendRequestAsyncArgs(true)
                    {
                        contentString = JsonSerializer.Serialize(taskDefinition, Constants.SerializerOptions),
                        contentType = "application/json",
                    };
                    var (res, resp) =  await WebRequestTryAsync(ctx, taskDefinitionEventArgs, Methods.NewTaskDefinition, args).ConfigureAwait(false);
                    resp?.Dispose();
                    resultInfo = res;
                } // case New:
                break;
                case TaskDefinitionOperationType.Modify:
                {
                    JsonTaskDefinition taskDefinition = new JsonTaskDefinition(taskDefinitionEventArgs.Task, taskDefinitionEventArgs.ModifiedFields);
                    SendRequestAsyncArgs args = new SendRequestAsyncArgs(true)
                    {
                        contentString = JsonSerializer.Serialize(taskDefinition, Constants.SerializerOptions),
                        contentType = "application/json",
                    };
                    // The UUID tag and the task's Uuid are passed as request parameters so the
                    // call addresses that definition.
                    var (res, resp) = await WebRequestTryAsync(ctx, taskDefinitionEventArgs, Methods.UpdateTaskDefinition, args,
                                   Web.PROJECT_UUID_TAG, taskDefinitionEventArgs.Task.Uuid).ConfigureAwait(false);
                    resp?.Dispose();
                    resultInfo = res;
                }
                break;
                case TaskDefinitionOperationType.Delete:
                {
                    // There is no body, so if the request fails, the error report's Request stays
                    // null.
                    SendRequestAsyncArgs args = new SendRequestAsyncArgs(true);
                    var (res, resp) = await WebRequestTryAsync(ctx, taskDefinitionEventArgs, Methods.DeleteTaskDefinition, args,
                                Web.PROJECT_UUID_TAG, taskDefinitionEventArgs.Task.Uuid).ConfigureAwait(false);
                    resp?.Dispose();
                    resultInfo = res;
                }
                break;
                default:
                    resultInfo = new ResultInfo(Result.CLOUD_API_WRONG_PARAMETER, $"{nameof(SendTaskDefinitionEventAsync)}: unknown Operation '{taskDefinitionEventArgs.Operation}'");
                break;
            }
            return resultInfo;
        }
        catch(Exception ex)
        {
            Log.Write(ex.ToString());
            return ResultInfo.FromException(ex);
        }
    } // SendTaskDefinitionEventAsync


    /// <summary>
    /// Add posts the run to NewTaskRun, Update puts it to PutTaskRun by the run's Uuid, and
    /// SetMessage posts the event's Message to PostTaskRunMessage. Errors are handled the same way
    /// as in SendTaskDefinitionEventAsync.
    /// </summary>
    public async Task<ResultInfo> SendTaskRunEventAsync(Context ctx, TaskRunEventArgs taskRunEventArgs)
    {
        Log.Write("Invoke SendTaskRunEventAsync");
        try
        {
            ResultInfo resultInfo;
            switch (taskRunEventArgs.Operation)
            {
                case TaskRunOperationType.Add:
                {
                    JsonTaskRun taskRun = new JsonTaskRun (ref taskRunEventArgs.TaskRun, taskRunEventArgs.Operation);
                    SendRequestAsyncArgs args = new SendRequestAsyncArgs(true)
                    {
                        contentString = JsonSerializer.Serialize(taskRun, Constants.SerializerOptions),
                        contentType = "application/json",
                    };
                    var (res, resp) = await WebRequestTryAsync(ctx, taskRunEventArgs, Methods.NewTaskRun, args).ConfigureAwait(false);
                    resp?.Dispose();
                    resultInfo = res;
                }// case New: 
                break;
                case TaskRunOperationType.Update:
                {
                    JsonTaskRun taskRun = new JsonTaskRun(ref taskRunEventArgs.TaskRun, taskRunEventArgs.Operation);
                    SendRequestAsyncArgs args = new SendRequestAsyncArgs(true)
                    {
                        contentString = JsonSerializer.Serialize(taskRun, Constants.SerializerOptions),
                        contentType = "application/json",
                    };

                    var (res, resp) = await WebRequestTryAsync(ctx, taskRunEventArgs, Methods.PutTaskRun, args,
                                    Web.PROJECT_UUID_TAG, taskRunEventArgs.TaskRun.Uuid).ConfigureAwait(false);
                    resp?.Dispose();
                    resultInfo = res;
                }// case Update: 
                break;
                case TaskRunOperationType.SetMessage:
                {
                    JsonTaskRunMessage taskRunMessage = new JsonTaskRunMessage(ref taskRunEventArgs.Message);
                    SendRequestAsyncArgs args = new SendRequestAsyncArgs(true)
                    {
                        contentString = JsonSerializer.Serialize(taskRunMessage, Constants.SerializerOptions),
                        contentType = "application/json",
                    };
                    var (res, resp) = await WebRequestTryAsync(ctx, taskRunEventArgs, Methods.PostTaskRunMessage, args).ConfigureAwait(false);
                    resp?.Dispose();
                    resultInfo = res;
                }// case Message:
                break;
                default:
                    resultInfo = new ResultInfo(Result.CLOUD_API_WRONG_PARAMETER, $"{nameof(SendTaskRunEventAsync)}: unknown Operation '{taskRunEventArgs.Operation}'");
                break;
            }
            return resultInfo;
        }
        catch(Exception ex) 
        {
            // The log line names the operation and the run's Uuid, so a failed call can be matched
            // to its run.
            Log.Write($"{nameof(CloudClient)}.{nameof(SendTaskRunEventAsync)} {taskRunEventArgs.Operation} for {taskRunEventArgs.TaskRun.Uuid}: {ex}");
            return ResultInfo.FromException(ex);
        }
    }

    #region PRIVATE

    /// <summary>
    /// Wraps a definition event as a Discussion-type error report and passes it to the shared
    /// overload.
    /// </summary>
    private Task<(ResultInfo info, ResultJson data)> WebRequestTryAsync(Context ctx, TaskDefinitionEventArgs taskDefinitionEventArgs, Methods method,
                                            SendRequestAsyncArgs args, params string[] prms)
    {

        ErrorsHandlerArgs debugArgs = new ErrorsHandlerArgs()
        {
            Type = ErrorsHandlerArgs.TypeEnum.Discussion,
            TaskDefinitonArgs = taskDefinitionEventArgs
        };

        return WebRequestTryAsync(ctx, debugArgs, method, args, prms);
    } // WebRequestTryAsync


    /// <summary>
    /// Wraps a run event as a Run-type error report and passes it to the shared overload.
    /// </summary>
    private Task<(ResultInfo info, ResultJson data)> WebRequestTryAsync(Context ctx, TaskRunEventArgs taskRunEventArgs, Methods method,
                                            SendRequestAsyncArgs args, params string[] prms)
    {

        ErrorsHandlerArgs debugArgs = new ErrorsHandlerArgs()
        {
            Type = ErrorsHandlerArgs.TypeEnum.Run,
            TaskRunArgs = taskRunEventArgs
        };

        return WebRequestTryAsync(ctx, debugArgs, method, args, prms);
    } // WebRequestTryAsync

    /// <summary>
    /// Sets Started before the request. Only when the request fails and appMaster exists does it
    /// fill in the method, request body, response JSON, end time and result, then notify the errors
    /// handler; successful calls are never reported. The response is returned as it is, and the
    /// caller disposes it.
    /// </summary>
    private async Task<(ResultInfo info, ResultJson data)> WebRequestTryAsync(Context ctx, ErrorsHandlerArgs debugArgs, Methods method,
                                            SendRequestAsyncArgs args, params string[] prms)
    {
        // Started and Ended use local time, unlike the UTC values sent to the API.
        debugArgs.Started = DateTime.Now;
        (ResultInfo info, ResultJson? data) = await Web.RequestTryAsync(ctx, method, args, prms).ConfigureAwait(false);
        if (ServiceClient.Singleton.appMaster != null && !info.IsOk)
        {
            debugArgs.Method = (int)method;
            debugArgs.Request = args.contentString;
            if (data != null)
                debugArgs.Responses = data.Document.RootElement.ToString();
            debugArgs.Ended = DateTime.Now;
            debugArgs.Result = info.res;
            debugArgs.ResultString = info.info;
            _errorsHandler.Notify((AppCommon)ServiceClient.Singleton.appMaster, debugArgs);
        } // if (ServiceClient.Singleton.appMaster != null && !info.IsOk)
        return (info, data);
    } // WebRequestTryAsync

    //
    //  PARSE METHODS
    //
    static private ResultInfo ParseJsonTaskDefinitions(JsonElement jlist, List<TaskDefinitionEventArgs> resultList)
    {
        // Deserializes the whole array and converts each item with ToProto, which also gives the
        // modified-field mask. A full mask 0x7FF means Add; anything else is Modify with that
        // mask, so 0x005 gives a Modify of two fields. Any exception, including malformed JSON, is
        // logged and returned, and items added before it stay in the list.
        try
        {
            var list = jlist.Deserialize<List<JsonTaskDefinition>>(Constants.SerializerOptions);
            foreach (var item in list)
            {
                TaskDefinition taskDef = item.ToProto(out var modifiedStates);
                TaskDefinitionOperationType operation = (int)modifiedStates == 0x7FF ?
                        TaskDefinitionOperationType.Add : TaskDefinitionOperationType.Modify;
                TaskDefinitionEventArgs definitionEventArgs = new TaskDefinitionEventArgs
                {
                    Operation = operation,
                    Task = taskDef
                };
                // Region is overwritten with the current region. It becomes null when
                // CurrentRegion is null.
                definitionEventArgs.Task.Region = Constants.CurrentRegion?.ToString();
                definitionEventArgs.ModifiedFields = modifiedStates;
                resultList.Add(definitionEventArgs);
            } // foreach (var item in list)
            return ResultInfo.Ok;
        }
        catch (Exception ex)
        {
            Log.Write(ex.ToString());
            return ResultInfo.FromException(ex); 
        }
    } // ParseJsonTaskDefinitions

    static private ResultInfo ParseJsonDeletedTaskDefinitions(JsonElement jlist, List<TaskDefinitionEventArgs> resultList)
    {
        // Builds Delete events that carry only the Uuid and the current region. Array entries
        // without a "uuid" value are skipped silently.
        string deleted_uuid = "";
        try
        {
            var en = jlist.EnumerateArray();
            foreach (var item in en)
            {
                if (item.TryGetValue("uuid", out deleted_uuid))
                {
                    // The nested initializer sets properties on the Task the event args already
                    // holds; it does not create a new one. A null Task would throw, and the catch
                    // below would return that error.
                    TaskDefinitionEventArgs definitionEventArgs = new TaskDefinitionEventArgs
                    {
                        Operation = TaskDefinitionOperationType.Delete,
                        Task = { Uuid = deleted_uuid, Region = Constants.CurrentRegion?.ToString() }
                    };
                    resultList.Add(definitionEventArgs);
                } // if(item.TryGetValue("uuid", out deleted_uuid))
            } // foreach(var item in en) 
            return ResultInfo.Ok;
        }
        catch (Exception ex)
        {
            Log.Write(ex.ToString());
            return ResultInfo.FromException(ex); 
        }
    } // ParseJsonDeletedTaskDefinitions

    /// <summary>
    /// Each run adds its own event, then one SetMessage event per appended message. A run is
    /// therefore always followed in resultList by its messages, which consumers see in that order.
    /// </summary>
    static private ResultInfo ParseTaskRunItems(JsonElement jlist, List<TaskRunEventArgs> resultList)
    {
        try
        {
            var list = jlist.Deserialize<List<JsonTaskRun>>(Constants.SerializerOptions);
            foreach (var item in list)
            {
                var modifiedStates = new TaskRunEventArgs() { };
                TaskRunOperationType operation;
                modifiedStates.TaskRun = item.ToProto(out operation);
                modifiedStates.Operation = operation;
                // Only new runs get the current region; updates keep whatever ToProto produced.
                if(operation == TaskRunOperationType.Add)
                    modifiedStates.TaskRun.Region = Constants.CurrentRegion?.ToString();
                
                resultList.Add(modifiedStates);
                
                // A null or empty Messages collection adds nothing beyond the run event itself.
                if(item.Messages?.Count > 0)
                {
                    foreach (var message in item.Messages)
                    {
                        TaskRunEventArgs runTaskArgs = new TaskRunEventArgs()
                        {
                            Operation = TaskRunOperationType.SetMessage,
                            Message = message.ToProto(),
                        };
                        resultList.Add(runTaskArgs);
                    } // foreach (var message in item.Messages)
                } // if (item.Messages?.Count > 0)
            } // foreach (var item in list)
            return ResultInfo.Ok;
        }
        catch (Exception ex)
        {
            Log.Write(ex.ToString());
            return ResultInfo.FromException(ex); 
        } // catch
    } // ParseTaskRunItems

    #endregion

} // CloudClient class
