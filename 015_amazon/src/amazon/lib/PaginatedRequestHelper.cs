/*
 * Fetches every page of a revision-range query through a handler by splitting the revision span
 * into ranges that run as parallel tasks, each first requesting its zero page to learn how many
 * pages to fetch. All tasks share one semaphore that caps concurrent handler calls and one linked
 * cancellation source that an unexpected exception triggers to stop the rest. When a page request
 * fails, its range is split into thirds with a third of the data limit and retried recursively
 * down to single-revision ranges. Results are folded by ParsePagedResults, where the first hard
 * error wins over cancellations and successes, and child progress reporters give each range a
 * fixed share.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using vim.AppOp;
using static amazon.lib.Web;
using ralveto;
using static ralveto.Utils;

namespace amazon.lib
{
  /// <summary>
  /// Describes one page fetch over an inclusive revision range; copies made with `with` still share
  /// the same Semaphore, CancelAllTasksCts and, unless replaced, ProgressReporter.
  /// </summary>
  public record PageRequest
  {
    public string BucketName { get; init; } = string.Empty;
    public Methods Method { get; init; }
    public int RevisionStart { get; init; }
    public int RevisionEnd { get; init; }
    public int DataLimit { get; init; }

    /// <summary>
    /// Page 0 is the zero page, whose response tells how many pages the range has.
    /// </summary>
    public int Page { get; init; }
    /// <summary>
    /// Fraction of ProgressReporter's share that is added when this page succeeds.
    /// </summary>
    public float ProgressPerPage    { get; init; }
    public IProgressReporter? ProgressReporter      { get; init; }
    public SemaphoreSlim?     Semaphore { get; set; }
    public CancellationTokenSource CancelAllTasksCts { get; set; }
  }

  /// <summary>
  /// Outcome of one page or range task: TaskResult says how this request ended, while RequestResult
  /// carries the combined ResultInfo, including that of any later pages or subranges.
  /// </summary>
  public record PageRequestResult
  {
    public PageRequestResult(PageRequestTaskResult result, ResultInfo pageResult, PageRequest request, int pagesCount)
    {
      TaskResult = result;
      RequestResult = pageResult;
      OriginalRequest = request;
      PagesCount = pagesCount;
    }
    public PageRequestTaskResult TaskResult      { get; }
    /// <summary>
    /// Page count the handler returned for the range; it stays 0 when the handler call threw.
    /// </summary>
    public int                   PagesCount      { get; }
    public PageRequest           OriginalRequest { get; }
    public ResultInfo            RequestResult   { get; init; }
  }

  public static class PaginatedRequestHelper
  {
    public const int DefaultMaxRevision = 1000000;
    public const int DefaultLimitPerPagedRequestOnWeb = 100;

    public static Task<ResultInfo> RequestAllPagesWithUnknownRevisionsCount<T>(
      IPaginatedRequestHandler<T>  handler,
      Context                      ctx,
      IProgressReporter?           progressReporter,
      string                       bucketName,
      Methods                      method,
      int                          limitPerPage,
      Func<T, ResultInfo>          callbackOnSuccess)
    {
      // A single range covers revisions 0 to DefaultMaxRevision because limitPerRange exceeds the
      // span; expectedRangesCount is 1000000 / 1000001 = 0, so that range gets the full progress
      // share of 1.0.
      return RequestAllPages(handler,
        ctx,
        progressReporter,
        bucketName,
        method,
        0, DefaultMaxRevision,
        DefaultMaxRevision + 1,
        limitPerPage,
        callbackOnSuccess);
    }

    public static async Task<ResultInfo> RequestAllPages<T>(
      IPaginatedRequestHandler<T>  handler,
      Context                      ctx,
      IProgressReporter?           progressReporter,
      string                       bucketName,    Methods method,
      int                          from,          int to, int limitPerRange,    int limitPerPage,
      Func<T, ResultInfo>          callbackOnSuccess)
    {
      using var cancelAllTasksCts = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);

      // Swapping in the linked token lets any task cancel its siblings through CancelAllTasksCts
      // while still honoring the caller's cancellation.
      ctx.CancellationToken                     = cancelAllTasksCts.Token;
      // Allows at least one concurrent request even when the setting is zero or negative.
      int simultaneousRequestsLimitCount        = Math.Max(1, GlobalConfig.SettingsInstance.UpdatePagesTaskLimit);
      using var                              simultaneousRequestsLimit = new SemaphoreSlim(simultaneousRequestsLimitCount, simultaneousRequestsLimitCount);

      var tasksRanges                           = new List<Task<PageRequestResult>>();
      int                                    expectedRangesCount       = (to-from) / limitPerRange;
      float                                  rangeProgress             = expectedRangesCount == 0 ? 1.0f : (1.0f / expectedRangesCount);
      for(int rangeStart = from; rangeStart <= to; rangeStart += limitPerRange)
      {
        // Ranges are inclusive: from 0, to 250 and limitPerRange 100 give 0-99, 100-199 and
        // 200-250.
        int rangeEnd                         = Math.Min(to, rangeStart + limitPerRange - 1);
        var zeroPageRequest                  = new PageRequest
        {
          BucketName                         = bucketName,
          Method                             = method,
          RevisionStart                      = rangeStart,
          RevisionEnd                        = rangeEnd,
          DataLimit                          = limitPerPage,
          Page                               = 0, //zero page
          ProgressPerPage                    = 1.0f, //report 100% over whole range after it's processed
          ProgressReporter                   = progressReporter?.CreateChild(rangeProgress), //each range can take (100.0f / <amount of ranges>)% percent of parent progress
          Semaphore                          = simultaneousRequestsLimit,
          CancelAllTasksCts                  = cancelAllTasksCts
        };
        // All range tasks start at once; the semaphore, not the task count, limits how many
        // handler calls run together.
        tasksRanges.Add(Task.Run(() => RequestAllPagesInRange(handler, ctx, zeroPageRequest, callbackOnSuccess)));
      }

      PageRequestResult[] resultAll            = await Task.WhenAll(tasksRanges);
      var result                               = ParsePagedResults(resultAll);
      return result;
    }

    /// <summary>
    /// Folds results in order: Ok adds nothing, Cancelled downgrades only an Ok total to
    /// UserCancel, a Retried result counts only when non-Ok and a cancel never overrides an earlier
    /// error, and Failed or any other value replaces the total. The loop stops at the first result
    /// that is neither Ok nor cancel, so that error is what the caller sees.
    /// </summary>
    private static ResultInfo ParsePagedResults(PageRequestResult[] resultAll)
    {
      ResultInfo resultTotal                   = ResultInfo.Ok;
      foreach(var result in resultAll)
      {
        switch(result.TaskResult)
        {
          case PageRequestTaskResult.Cancelled:
            if(resultTotal.res == Result.Ok)
              resultTotal                      = ResultInfo.UserCancel;
            break;
          case PageRequestTaskResult.Ok:
            break;
          case PageRequestTaskResult.Retried:
            if(result.RequestResult.res != Result.Ok && (resultTotal.res == Result.Ok || !result.RequestResult.IsOkOrCancel))
              resultTotal                      = result.RequestResult;
            break;
          default:
            resultTotal                        = result.RequestResult;
            break;
        }
        if(!resultTotal.IsOkOrCancel)
          break;
      }
      return resultTotal;
    }

    private static async Task<PageRequestResult> RequestAllPagesInRange<T>(
      IPaginatedRequestHandler<T>  handler,
      Context                      ctx,
      PageRequest                  zeroPageRequest,       Func<T, ResultInfo> callbackOnSuccess)
    {
      var  resZero                             = await RequestSinglePage(handler, ctx, zeroPageRequest, callbackOnSuccess);
      // A cancelled or failed zero page ends the range without requesting further pages.
      if(!resZero.RequestResult.IsOk)
        return resZero;

      // With one page or none, the range is complete, so the reporter is set to full rather than
      // incremented.
      if(resZero.PagesCount <= 1)
      {
        zeroPageRequest.ProgressReporter?.Report(new ProgressReporterCmd().SetProgress(1.0f));
        return resZero;
      }

      // With 4 pages each takes 0.25 of the range share; the zero page's quarter is reported here
      // because it is already done.
      float progressPerPage                    = 1.0f / resZero.PagesCount;
      zeroPageRequest.ProgressReporter?.Report(new ProgressReporterCmd().IncProgress(progressPerPage));
                                               
      var taskPages                            = new List<Task<PageRequestResult>>();
      for(int pageIndex = 1; pageIndex < resZero.PagesCount; pageIndex++)
      {
        // Copies keep the range, data limit, reporter, semaphore and cancel source; only the page
        // index and progress share change.
        var requestCopy                        = zeroPageRequest with
        {
          Page                                 = pageIndex,
          ProgressPerPage                      = progressPerPage
        };
        taskPages.Add(Task.Run(() => RequestSinglePage(handler, ctx, requestCopy, callbackOnSuccess)));
      }
      PageRequestResult[]     resultAll        = await Task.WhenAll(taskPages);
      var                     result           = ParsePagedResults(resultAll);
      // Keeps the zero page's TaskResult and PagesCount but carries the merged outcome of the
      // other pages.
      return resZero with { RequestResult = result };
    }

    private static async Task<PageRequestResult> RequestSinglePage<T>(
      IPaginatedRequestHandler<T>  handler,
      Context                      ctx,
      PageRequest                  request,
      Func<T, ResultInfo>          callbackOnSuccess)
    {
      int pagesCount                           = 0;
      ResultInfo result;
      try
      {
        // The slot is held only for the handler call and released in finally before any bisection
        // fan-out, so nested retries do not hold slots while waiting on their subranges.
        await request.Semaphore!.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
        (result, pagesCount)                   = await handler.RequestSinglePageImpl(ctx, request, callbackOnSuccess).ConfigureAwait(false);
      }
      catch(OperationCanceledException)
      {
        // Covers cancellation both while waiting for a slot and inside the handler.
        return new PageRequestResult(PageRequestTaskResult.Cancelled, ResultInfo.UserCancel, request, pagesCount);
      }
      catch(Exception)
      {
        // Any other exception cancels the shared source, which the linked ctx token follows, so
        // sibling tasks stop waiting or requesting.
        if(!request.CancelAllTasksCts.IsCancellationRequested)
          request.CancelAllTasksCts.Cancel();
        return new PageRequestResult(PageRequestTaskResult.Failed, ResultInfo.UnexpectedError, request, pagesCount);
      }
      finally
      {
        try
        {
          // Runs even if WaitAsync threw before acquiring; a SemaphoreFullException from releasing
          // past the maximum count is ignored.
          request.Semaphore!.Release();
        }
        catch(SemaphoreFullException)
        { }
      }
      if(result.IsOk)
      {
        // The data already arrived, but a cancel requested meanwhile turns the result into
        // UserCancel so ParsePagedResults reports the cancel.
        if(ctx.CancellationToken.IsCancellationRequested)
          result = ResultInfo.UserCancel;

        request.ProgressReporter?.Report(new ProgressReporterCmd().IncProgress(request.ProgressPerPage));
        return new PageRequestResult(PageRequestTaskResult.Ok, result, request, pagesCount);
      }

      //if we cannot decrease size of our pack any faster, it means that error related to server memory usage, so we have nothing to do
      if(request.RevisionEnd == request.RevisionStart)
        return new PageRequestResult(PageRequestTaskResult.Failed, result, request, pagesCount);

      //divide whole range to 3 parts - on error we do retry with each third
      int                  rangeSize           = (request.RevisionEnd - request.RevisionStart) / 3;
      // Revisions 0 to 10 give rangeSize 3 and subranges 0-2, 3-5, 6-8 and 9-10; a span of 0 to 1
      // gives size 0, raised to 1, so two single-revision subranges.
      if(rangeSize < 1)    rangeSize           = 1;

      // Each retry asks for a third as many items per page, never fewer than 1.
      int                  pageSize            = request.DataLimit / 3;
      if(pageSize < 1)     pageSize            = 1;

      // Matches the number of subranges the loop below makes: (10 - 0) / 3 + 1 = 4 for revisions 0
      // to 10.
      int                  expectedRangesCount = (request.RevisionEnd - request.RevisionStart) / rangeSize + 1;
      float                rangeProgress       = 1.0f / expectedRangesCount;

      var tasksRanges                          = new List<Task<PageRequestResult>>();
      for(int rangeStart = request.RevisionStart; rangeStart <= request.RevisionEnd; rangeStart += rangeSize)
      {
        int rangeEnd                           = Math.Min(request.RevisionEnd, rangeStart + rangeSize - 1);
        var copyAndBisectedRequest             = request with
        {
          RevisionStart                        = rangeStart,
          RevisionEnd                          = rangeEnd,
          DataLimit                            = pageSize,
          Page                                 = 0, //zero page
          ProgressReporter                     = request.ProgressReporter?.CreateChild(rangeProgress), //each range can take (100.0f / <amount of ranges>)% percent of parent progress
          ProgressPerPage                      = 1.0f              //report 100% over whole range after it's processed
        };
        // Each subrange restarts at its own zero page and may itself be split again on failure.
        tasksRanges.Add(Task.Run(() => RequestAllPagesInRange(handler, ctx, copyAndBisectedRequest, callbackOnSuccess)));
      }
      PageRequestResult[] resultAll            = await Task.WhenAll(tasksRanges);
      var resultRanges                         = ParsePagedResults(resultAll);
      // Retried marks that this request's own attempt failed; its reported outcome comes only from
      // the subranges.
      return new PageRequestResult(PageRequestTaskResult.Retried, resultRanges, request, pagesCount);
    }
  }
}
