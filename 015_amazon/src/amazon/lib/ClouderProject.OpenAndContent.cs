/*
 * Opens cloud-backed projects and fetches their content, from external document-provider links and
 * from the project's own cloud storage. For a single link, the string in link.Provider picks the
 * downloader: three providers are handled inline, and any other is looked up with
 * CDEBase.FindByName. Callback-style calls are wrapped into Tasks through a TaskCompletionSource
 * and a ProgressAsyncBridge. Cached file names and cache paths are read from provider JSON rows
 * inside cdesCache transactions. Batch requests are de-duplicated, then run in parallel under a
 * linked cancellation token, with results folded into one ResultInfo. Project statistics are
 * posted in the background and rescheduled through MainThreadActions until disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ralveto;
using sIO = System.IO;
using sLinq = System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using vim;
using static amazon.lib.RevisionControl;
using amazon.lib.CDE;
using SQLite;
using vim.AppOp;
using System.Threading;

namespace amazon.lib;

partial class ClouderProject : Project
{
  /// <summary>
  /// Reports through answer exactly once on every path except a null answer, which ends the call
  /// with no callback. Each downloader reports (project, result, path, file, version, ext); the
  /// lambdas pass on only result, path and ext. The fixed false argument is forwarded unchanged to
  /// each downloader.
  /// </summary>
  public override void RequestContent(Project.CDELink link, Project.CDELink.FileDownloadSrc src, int timeout, System.Action<ResultInfo, string, Project.CDEsCache.FileExt> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
  {
    if ( answer == null )
      return;

    if ( link == null )
    {
      answer(new ResultInfo(Result.InvalidArgument, "CDELink == null"), null, null);
      return;
    }

    // Downloaders take the vim.Marker.CDELink subtype, so a plain link is rebuilt from
    // link.create() rather than cast.
    vim.Marker.CDELink milink = link as vim.Marker.CDELink;
    if ( milink == null )
      milink            = new vim.Marker.CDELink(link.create());

    if (string.Equals(link.Provider, "procore"))
    {
      Procore.RequestLinkDownload(this, milink, (prj, resInfo, path, file, file_version, fileExt) =>
      {
        answer(resInfo, path, fileExt);
      },
      src, false, timeout, progress, numAttemps, priority, max_size);
    }
    else
      if (string.Equals(link.Provider, "box"))
      {
        Box.RequestLinkDownload(this, milink, (prj, resInfo, path, file, file_version, fileExt) =>
        {
          answer(resInfo, path, fileExt);
        },
        src, false, timeout, progress, numAttemps, priority, max_size);
      }
      else
        if (string.Equals(link.Provider, "forge"))
        {
          Forge.RequestLinkDownload(this, milink, (prj, resInfo, path, file, file_version, fileExt) =>
          {
            answer(resInfo, path, fileExt);
          },
          src, false, timeout, progress, numAttemps, priority, max_size);
        }
        else
          if (CDEBase.FindByName(link.Provider) is CDEBase cde)
          {
            cde.RequestLinkDownload(this, milink, (prj, resInfo, path, file, file_version, fileExt) =>
            {
              answer(resInfo, path, fileExt);
            },
            src, false, timeout, progress, numAttemps, priority, max_size);
          }
          else
          {
            answer(new ResultInfo(Result.InvalidArgument, "Unknown provider: '" + link.Provider + "'"), null, null);
          }
  }

  /// <summary>
  /// Completes the Task only when the callback fires. It passes timeout 0, numAttemps -1 and
  /// priority 1 to the callback overload. The bridge is disposed before the result is set, so
  /// awaiting code never sees a live bridge.
  /// </summary>
  public override System.Threading.Tasks.Task<(ResultInfo res, string path, Project.CDEsCache.FileExt fileExt)> RequestContentAsync(vim.AppOp.Context ctx
    , vim.AppOp.IProgressReporter pr, Project.CDELink link, Project.CDELink.FileDownloadSrc src, long max_size = -1)
  {
    ProgressAsyncBridge
                                   progress = new ProgressAsyncBridge(ctx, pr);

    System.Threading.Tasks.TaskCompletionSource<(ResultInfo resInfo, string path, Project.CDEsCache.FileExt fileExt)>
                                   tcs = new System.Threading.Tasks.TaskCompletionSource<(ResultInfo resInfo, string path, Project.CDEsCache.FileExt fileExt)>();

    RequestContent(link, src, 0, (ResultInfo resInfo, string path, Project.CDEsCache.FileExt ext) =>
    {
      progress.Dispose();
      tcs.SetResult((resInfo, path, ext));
    }, progress, -1, 1, max_size);

    return tcs.Task;
  }

  /// <summary>
  /// Returns the display name stored in the cached provider JSON, or null when the link is null,
  /// the provider is unknown, no row matches, or the name field is missing or not a string. Each
  /// provider stores the name at a different JSON path, which is why the branches differ.
  /// </summary>
  public override string GetCachedFilename(Project.CDELink link)
  {
    if ( link == null )
      return null;

    string filename   = null;
    if ( link.Provider == "procore" )
    {
      cdesCache.try_transaction_rollback((SQLiteConnection dbc) => 
      {
        long c_id, p_id;
        // The non-short-circuit & runs both TryParse calls, so c_id and p_id are always assigned.
        // The fallback to Params only happens when neither id parses; if just one fails, its value
        // stays 0 from TryParse.
        if ( !long.TryParse(link.CompanyId, out c_id) & !long.TryParse(link.ProjectId, out p_id) )
        {
          if ( Params?.ExternalLinks?.procore != null )
          {
            c_id        = Params.ExternalLinks.procore.externalCompanyId;
            p_id        = Params.ExternalLinks.procore.relatedId;
          };
        }
        // long.Parse throws on a null or non-numeric FileId, unlike the TryParse used for the
        // company and project ids.
        long file_id    = long.Parse(link.FileId);
        Project.CDEsCache.procoreFileInfo row = dbc.Table<Project.CDEsCache.procoreFileInfo>()
          .Where(row => (row.company_id == c_id && row.project_id == p_id && row.file_id == file_id)).FirstOrDefault();

        string json = row?.body;
        if ( !string.IsNullOrEmpty(json) )
        {
          JToken jToken = JToken.Parse(json);
          JToken name   = jToken?["name"];
          if ( name != null && name.Type == JTokenType.String )
            filename    = name.Value<string>();
        }
        
        return ResultInfo.Ok;
      });

    }
    else if ( link.Provider == "box" )
    {
      cdesCache.try_transaction_rollback((SQLiteConnection dbc) => 
      {
        Project.CDEsCache.boxFileInfo a = dbc.Table<Project.CDEsCache.boxFileInfo>()
          .Where(row => row.file_id == link.FileId).FirstOrDefault();

        string json = a?.body;
        if ( !string.IsNullOrEmpty(json) )
        {
          JToken jToken = JToken.Parse(json);
          JToken name   = jToken?["name"];
          if ( name != null && name.Type == JTokenType.String )
            filename    = name.Value<string>();
        }
        
        return ResultInfo.Ok;
      });
    }
    else if ( link.Provider == "forge" )
    {
      cdesCache.try_transaction_rollback((SQLiteConnection dbc) => 
      {
        string project_id = link.ProjectId;
        // An empty link.ProjectId falls back to the project's own stored external link id, so
        // links saved without a project still resolve.
        if ( string.IsNullOrEmpty(project_id) && Params != null && Params.ExternalLinks != null && Params.ExternalLinks.forge != null )
          project_id      = Params.ExternalLinks.forge.relatedIdString;

        Project.CDEsCache.forgeItemInfo row = dbc.Table<Project.CDEsCache.forgeItemInfo>()
          .Where(row => row.project_id == project_id && row.item_id == link.FileId).FirstOrDefault();

        string json = row?.body;
        if ( !string.IsNullOrEmpty(json) )
        {
          JToken jToken = JToken.Parse(json);
          JToken name   = jToken?["data"]?["attributes"]?["displayName"];
          if ( name != null && name.Type == JTokenType.String )
            filename    = name.Value<string>();
        }
        
        return ResultInfo.Ok;
      });
    }
    else if ( link.Provider == "sharepoint" )
    {
      cdesCache.try_transaction_rollback((SQLiteConnection dbc) => 
      {
        string cp_id    = link.CompanyId;
        string pr_id    = link.ProjectId;
        // Both ids are passed by ref, so the helper can replace them before the lookup uses them.
        CDE.SharePoint.CheckProjectHostNameAndSite(this, ref cp_id, ref pr_id);

        Project.CDEsCache.sharePointFileInfo a = CDE.SharePoint.SharepointGetFileInfo(dbc, link.FileId, cp_id, pr_id);

        string json = a?.body;
        if ( !string.IsNullOrEmpty(json) )
        {
          JToken jToken = JToken.Parse(json);
          JToken name   = jToken?["d"]?["Name"];
          if ( name != null && name.Type == JTokenType.String )
            filename    = name.Value<string>();
        }
        
        return ResultInfo.Ok;
      });
    }
    else if ( link.Provider == "asite" )
    {
      cdesCache.try_transaction_rollback((SQLiteConnection dbc) => 
      {
        string cp_id    = link.CompanyId;
        // link.ProjectId is assigned straight to a ShortId, which relies on a conversion from
        // string defined on that type.
        ralveto.CDE.Asite.ShortId pr_id = link.ProjectId;
        CDE.Asite.CheckProjectHostNameAndWorkspace(this, ref cp_id, ref pr_id);

        Project.CDEsCache.asiteFileInfo a = Project.CDEsCache.AsiteGetFileInfo(dbc, link.FileId, cp_id, pr_id);

        string json     = a?.body;
        if ( !string.IsNullOrEmpty(json) )
        {
          // Unlike the other branches, the name is read through the typed answer wrapper instead
          // of a JToken path.
          CDE.Asite.AnswerFileInfo fi = new CDE.Asite.AnswerFileInfo(json, null);
          filename      = fi.file?.name;
        }
        
        return ResultInfo.Ok;
      });
    }
    else
    {
      Log.Write("Unknown link.Provider: '" + link.Provider + "'");
    }

    return filename;
  }

  /// <summary>
  /// Builds the on-disk cache location of a link's current file version from the cached row, so the
  /// path changes when the stored version id changes. Returns null when no row or body exists.
  /// Providers without an inline branch delegate to their CDEBase implementation.
  /// </summary>
  public override string GetCacheFilePath(Project.CDELink link)
  {
    if ( link == null )
      return null;

    string path         = null;
    if ( link.Provider == "procore" )
    {
      Project.CDEsCache cache = cdesCache;

      cache.try_transaction_rollback((SQLiteConnection dbc) =>
      {
        long c_id       = 0, p_id = 0;
        if ( link.CompanyId != null )
          long.TryParse(link.CompanyId, out c_id);
        if ( link.ProjectId != null )
          long.TryParse(link.ProjectId, out p_id);

        // This fallback is looser than the one in GetCachedFilename: it applies when either id is
        // missing or zero. Example: CompanyId "12" with ProjectId null gives c_id 12 and p_id 0,
        // so both ids are replaced from Params.
        if ( c_id == 0 || p_id == 0 )
        {
          if ( Params != null && Params.ExternalLinks != null && Params.ExternalLinks.procore != null )
          {
            c_id        = Params.ExternalLinks.procore.externalCompanyId;
            p_id        = Params.ExternalLinks.procore.relatedId;
          }
        }

        long file_id    = long.Parse(link.FileId);
        
        Project.CDEsCache.procoreFileInfo row = dbc.Table<Project.CDEsCache.procoreFileInfo>()
          .Where(row => (row.company_id == c_id && row.project_id == p_id && row.file_id == file_id)).FirstOrDefault();

        if ( row != null && !string.IsNullOrEmpty(row.body) )
        {
          Procore.File file = JsonConvert.DeserializeObject<Procore.File>(row.body);
          // The name joins company, project, file and last-version ids. Example: 12, 34, 56 and 78
          // give "12_34_56_78", placed in a subfolder of cache.Folder named after the provider.
          string name       = string.Format("{0}_{1}_{2}_{3}", c_id, p_id, file.id, file.LastVersion.id);

          string provider_folder = Path.Combine(cache.Folder, "procore");

          path            = Path.Combine(provider_folder, name);
        }

        return ResultInfo.Ok;
      });
    }
    else if ( link.Provider == "box" )
    {
      Project.CDEsCache cache = cdesCache;

      cache.try_transaction_rollback((SQLiteConnection dbc) => 
      {
        Project.CDEsCache.boxFileInfo file_row = dbc.Table<Project.CDEsCache.boxFileInfo>()
          .Where(row => row.file_id == link.FileId).FirstOrDefault();

        if ( file_row != null && !string.IsNullOrEmpty(file_row.body) )
        {
          Box.File file     = JsonConvert.DeserializeObject<Box.File>(file_row.body);
          path              = Box.GetCachedFilePath(cache, file.id, file.file_version.id);
        }
        
        return ResultInfo.Ok;
      });
    }
    else if ( link.Provider == "forge" )
    {
      Project.CDEsCache cache = cdesCache;

      cache.try_transaction_rollback((SQLiteConnection dbc) => 
      {
        string project_id = link.ProjectId;
        if ( string.IsNullOrEmpty(project_id) && Params != null && Params.ExternalLinks != null && Params.ExternalLinks.forge != null )
          project_id = Params.ExternalLinks.forge.relatedIdString;

        Project.CDEsCache.forgeItemInfo row = dbc.Table<Project.CDEsCache.forgeItemInfo>()
          .Where(row => row.project_id == project_id && row.item_id == link.FileId).FirstOrDefault();

        if ( row != null && !string.IsNullOrEmpty(row.body) )
        {
          Forge.AnswerItemInfo item = new Forge.AnswerItemInfo(row.body);
          string name         = cache.ForgeFileName(project_id, item.item.id, item.item.version.id, false);
          string provider_folder = Path.Combine(cache.Folder, "forge");

          path              = Path.Combine(provider_folder, name);
        }
        
        return ResultInfo.Ok;
      });
    }
    else
    {
      amazon.lib.CDE.CDEBase cde      = amazon.lib.CDE.CDEBase.FindByName(link.Provider);
      if ( cde != null )
      {
        path            = cde.GetCachedFilePath(cdesCache, link);
      }
      else
      {
        Log.Write($"GetCacheFilePath: unknown link.Provider: '" + link.Provider + "'");
      }
    }

    return path;
  }

  /// <summary>
  /// Does nothing once the project is disposed. Each call posts one statistics event in the
  /// background, then registers the hourly-style follow-up action with MainThreadActions.
  /// </summary>
  internal void PostStatisticProject(StatisticProjectEvent event_id, DateTime dateTime)
  {
    if ( IsDisposed )
      return;

    // A repeated Open while a follow-up action is already registered is ignored, so only one
    // rescheduling chain exists per project.
    if ( postStatisticProjectAction != null && event_id == StatisticProjectEvent.Open )
      return;

    // Fire-and-forget: the Task is discarded, so failures inside it never reach this caller. When
    // the app guard refuses the subscription (null disposable), nothing is posted.
    _ = Task.Run(async () =>
    {
      vim.AppOp.Context ctx = new vim.AppOp.Context(nameof(PostStatisticProject));
      var (cancellationToken, disposeable) = vim.AppOp.ResourceGuard.App.Subscribe(ctx);
      if ( disposeable == null )
        return;

      ctx.CancellationToken
        = cancellationToken;

      using (disposeable)
      {
        var resultJson = await Web.RequestTryAsync(ctx, Web.Methods.statisticsProject
          , Web.PROJECT_ID_TAG  , GetProjectReference().BucketName
          , "event_id"          , ((int)event_id).ToString()
          , "datetime"          , dateTime.ConvertToUnixTimestamp().ToString());

        // Only the JSON handle is released; the response content is not used.
        resultJson.resJson?.Dispose();
      }
    });

    postStatisticProjectAction = postStatisticProject;
    statsRandom                = statsRandom ?? new Random();
    // Random.Next(-5, 5) yields -5 to 4, so the delay is 3595 to 3604. postStatisticProject calls
    // back here with Continue, which posts again and re-registers.
    MainThreadActions.Add(3600 + statsRandom.Next(-5, 5), postStatisticProjectAction);
  }

  /// <summary>
  /// Unregisters the follow-up action before the base dispose, so a later firing cannot post for a
  /// disposed project.
  /// </summary>
  protected override void doDispose()
  {
    if ( postStatisticProjectAction != null )
    {
      MainThreadActions.Rem(postStatisticProjectAction);
      postStatisticProjectAction = null;
    }

    base.doDispose();
  }

  void postStatisticProject()
  {
    PostStatisticProject(StatisticProjectEvent.Continue, DateTime.UtcNow);
  }

  /// <summary>
  /// A disposed client reads as null, so callers only need one null check before committing.
  /// </summary>
  internal amazon.lib.WebStorage.Client commitClient
  {
    get
    {
      return
        _client == null ? null : _client.IsDisposed ? null : _client;
    }
    
    set { _client = value; }
  }

  public override bool IsLocal
  {
    get { return false; }
  }

  /// <summary>
  /// Private: instances come only from the static OpenOrCreate, TryOpen and Open factories below.
  /// </summary>
  ClouderProject(string path) : base(path)
  {
  }

  public static ClouderProject OpenOrCreate(string pathOrName, string bucketName = null)
  {
    ClouderProject cp   = new ClouderProject(pathOrName);
    
    cp.openOrCreateFolderStorage(bucketName);
    
    return cp;
  }

  /// <summary>
  /// Swallows every exception and returns null, logging unless silent. The last logging argument is
  /// false only for DBNotFoundException.
  /// </summary>
  public static ClouderProject TryOpen(string pathOrName, string bucketName = null, bool readOnly = false, bool silent = false)
  {
    try
    {
      ClouderProject   cp      = new ClouderProject(pathOrName);
    
      cp.openFolderStorage(bucketName, readOnly);
      
      return cp;
    }
    catch (Exception ex)
    {
      if ( !silent )
        Log.WriteException(nameof(TryOpen), ex, null, !(ex is DBNotFoundException));
    }
    
    return null;
  }

  /// <summary>
  /// Same as TryOpen but lets exceptions from openFolderStorage propagate to the caller.
  /// </summary>
  public static ClouderProject Open(string pathOrName, string bucketName = null, bool readOnly = false)
  {
    ClouderProject   cp      = new ClouderProject(pathOrName);
    
    cp.openFolderStorage(bucketName, readOnly);
    
    return cp;
  }

  /// <summary>
  /// Resolves a content slot by subtype and does not check IsEmpty. For link entries cloudPath and
  /// localPath stay unset, and the location alone identifies the download.
  /// </summary>
  internal Task<(ResultInfo, string path)> RequestContentAsync(Context ctx, vim.AppOp.IProgressReporter pr, IContent content, Project.ContentSubtype subtype)
  {
    if ( content.project != this )
      return Task.FromResult<(ResultInfo, string)>((new ResultInfo(Result.InvalidArgument, "content does not belong to this project"), null));

    int indx          = content.GetIndexBySubtype(subtype);
    if ( indx < 0 )
      return Task.FromResult<(ResultInfo, string)>((new ResultInfo(Result.NotFound), null));

    RequestContentItem item   = new RequestContentItem { location = content.GetLocation(indx), content = content };
    if ( item.location == null )
      return Task.FromResult<(ResultInfo, string)>((new ResultInfo(Result.NotFound), null));
    
    if ( !content.IsCDELinkByIndex(indx) )
    {
      item.cloudPath  = content.CloudPathByIndex(indx);
      item.localPath  = content.FullLocalPathByIndex(indx);
    }

    return RequestContentAsync(ctx, pr, item);
  }

  /// <summary>
  /// The index overload checks IsEmpty before reading the location, and its NotFound results carry
  /// messages that tell the two failures apart.
  /// </summary>
  internal Task<(ResultInfo, string path)> RequestContentAsync(Context ctx, vim.AppOp.IProgressReporter pr, IContent content, int indx)
  {
    if ( content.project != this )
      return System.Threading.Tasks.Task.FromResult<(ResultInfo, string)>((new ResultInfo(Result.InvalidArgument, "content does not belong to this project"), null));

    if ( content.IsEmpty(indx) )
      return System.Threading.Tasks.Task.FromResult<(ResultInfo, string)>((new ResultInfo(Result.NotFound, "RequestContent is empty"), null));

    RequestContentItem item   = new RequestContentItem { location = content.GetLocation(indx), content = content };
    if ( item.location == null )
      return System.Threading.Tasks.Task.FromResult<(ResultInfo, string)>((new ResultInfo(Result.NotFound, "RequestContent location is empty"), null));
    
    if ( !content.IsCDELinkByIndex(indx) )
    {
      item.cloudPath  = content.CloudPathByIndex(indx);
      item.localPath  = content.FullLocalPathByIndex(indx);
    }
    
    return RequestContentAsync(ctx, pr, item);
  }

  /// <summary>
  /// Validation happens for every item before any download starts: the first foreign content,
  /// missing subtype or null location returns at once, and nothing is requested.
  /// </summary>
  internal Task<ResultInfo> RequestContentAsync(Context ctx, vim.AppOp.IProgressReporter pr, List<IContent> contents, Project.ContentSubtype subtype)
  {
    List<RequestContentItem>     _requests
                                  = new List<RequestContentItem>(contents.Count);
    foreach ( IContent content in contents )
    {
      if ( content.project != this )
        return Task.FromResult<ResultInfo>(new ResultInfo(Result.InvalidArgument, "content does not belong to this project"));

      int indx        = content.GetIndexBySubtype(subtype);
      if ( indx < 0 )
        return System.Threading.Tasks.Task.FromResult<ResultInfo>(new ResultInfo(Result.NotFound));

      RequestContentItem item = new RequestContentItem { location = content.GetLocation(indx), content = content };
      if ( item.location == null )
        return System.Threading.Tasks.Task.FromResult<ResultInfo>(new ResultInfo(Result.NotFound));

      if ( !content.IsCDELinkByIndex(indx) )
      {
        item.cloudPath  = content.CloudPathByIndex(indx);
        item.localPath  = content.FullLocalPathByIndex(indx);
      }

      _requests.Add(item);
    }

    return RequestContentAsync(ctx, pr, _requests);
  }

  /// <summary>
  /// Collects every non-empty slot of every content. A single null location aborts the whole call
  /// with NotFound before anything is fetched.
  /// </summary>
  internal Task<ResultInfo> RequestAllContentAsync(Context ctx, vim.AppOp.IProgressReporter pr, bool excludeScene = false)
  {
    List<IContent>                cons
                                  = AllContent(excludeScene);
    if ( cons == null )
      return Task.FromResult<ResultInfo>(new ResultInfo(Result.NotOpened));


    List<RequestContentItem>     _requests
                                  = new List<RequestContentItem>(cons.Count);
    foreach ( IContent con in cons )
    {
      for ( int pathes = con.Pathes(), i = 0; i < pathes; ++i )
      {
        if ( !con.IsEmpty(i) )
        {
          RequestContentItem   item
                                  = new RequestContentItem { location = con.GetLocation(i), content = con };

          if ( item.location == null )
            return Task.FromResult<ResultInfo>(new ResultInfo(Result.NotFound));

          if ( con.IsCDELinkByIndex(i) )
          {
            _requests.Add(item);
          }
          else
          {
            item.cloudPath= con.CloudPathByIndex(i);
            item.localPath= con.FullLocalPathByIndex(i);

            // Link entries are always queued; storage entries are queued only when bit value 2 of
            // cloud_flags is set and a local path exists.
            if ( (item.location.cloud_flags & 2) != 0 && !string.IsNullOrEmpty(item.localPath) )
              _requests.Add(item);
          }
        }
      }
    }

    return RequestContentAsync(ctx, pr, _requests);
  }

  /// <summary>
  /// Runs all requests at once and folds their outcomes into one result. Order of completion does
  /// not matter except that the first cancellation or Abort wins. An empty list reports progress 1
  /// and returns Ok.
  /// </summary>
  internal async Task<ResultInfo>
    RequestContentAsync(Context ctx, vim.AppOp.IProgressReporter pr_common, List<RequestContentItem> _requests)
  {
    ResultInfo  resInfoCommon
                = ResultInfo.Ok;

    if ( _requests.Count == 0 )
    {
      pr_common?.Report(new ProgressReporterCmd().SetProgress(1));
      return resInfoCommon;
    }

    List<RequestContentItem>
                requests;

    //
    // check unique
    //
    {
      requests  = new List<RequestContentItem>(_requests.Count);

      //
      // non case sensative
      //
      HashSet<string>
                uniques
                = new HashSet<string>();

      foreach ( RequestContentItem item in _requests )
      {
        bool    isCDE
                = item.location.IsCDELink;

        string  uniq
                = null;

        if ( isCDE )
        {
          // Link items key on provider plus file id; storage items key on the lower-cased local
          // path, so "C:\A.rvt" and "c:\a.rvt" count as one request. Items with neither key are
          // always kept.
          uniq  = item.location.cde_provider + item.location.cde_file_id;
        }
        else if ( item.localPath != null )
        {
          uniq  = item.localPath.ToLowerInvariant();
        }

        if ( uniq != null )
        {
          if ( !uniques.Contains(uniq) )
          {
            requests.Add(item);
            uniques.Add(uniq);
          }
        }
        else
        {
          requests.Add(item);
        }
      }
    }

    int         total
                = requests.Count;

    // requests has at least one item here, because the first item of a non-empty list is never a
    // duplicate. Example: 4 requests give each child reporter a share of 0.25.
    float       scale
                = 1f / total;

    SemaphoreSlim
                semaphore
                = new SemaphoreSlim(1);

    using (semaphore)
    using (CancellationTokenSource 
                                    cancellationTokenSource
                                  = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken))
    {
      CancellationToken
                cancellationTokenOrigin
                = ctx.CancellationToken;

      // Each child request observes the linked token through ctx. The original token is kept to
      // tell an outer cancellation apart from a single request's Abort.
      ctx.CancellationToken
                = cancellationTokenSource.Token;

      ISkipContentProgressReporter
                skipContentProgressReporter
                = pr_common as ISkipContentProgressReporter;

      vim.AppOp.ProgressReporterCmd.CmdEnum
                checkmask
                = ~ ProgressReporterCmd.CmdEnum.Progress;

      long      total_size
                = 0;

      List<Task>
                tasks
                = new List<Task>(total);

      foreach ( RequestContentItem request in requests )
      {
        // Sizes are summed before the total is reported. A missing location or size counts as 0.
        total_size    += request.location?.cloud_size ?? 0;

        tasks.Add(Task.Run(async () =>
        {
          (ResultInfo res_, string path_)
                request_result
                = await RequestContentAsync(ctx, pr_common == null ? null : pr_common.CreateChild(scale), request, false);

          bool    done
                = true;

          ResultInfo
                resInfo
                = request_result.Item1;

          //
          // check cancelled
          //
          if ( resInfoCommon.IsOk && (cancellationTokenOrigin.IsCancellationRequested || resInfo.res == Result.Abort) )
            resInfoCommon
                 = resInfo;
          else
          //
          // other error
          //
          if ( !resInfo.IsOk && skipContentProgressReporter == null )
            resInfoCommon
                = new ResultInfo(Result.Error);
          else
          //
          // skip
          //
          if ( !resInfo.IsOk )
          {
            // A failed item is offered to the skip reporter (the one question its interface asks);
            // a skipped item is not reported as done, so the reported total can exceed the sum of
            // done sizes. A Cancel answer turns the whole batch result into Abort.
            SkipEnum
                  skip
                  = await skipContentProgressReporter.RequestSkipContentAsync(this, request.content, request.location, resInfo);

            if ( skip == SkipEnum.Cancel )
            {
              resInfoCommon
                  = new ResultInfo(Result.Abort);
            }
            else if ( skip != SkipEnum.Skip )
            {
              // This batch has no retry loop: a Retry answer leaves the item failed.
              resInfoCommon
                  = new ResultInfo(Result.Error);
            }
            done
                  = false;
          }

          if ( done )
          {
            // The size is cast to uint for the increment, so only completed items advance the
            // reported completion.
            pr_common?.Report(new ProgressReporterCmd().IncComplete((uint)(request.location?.cloud_size ?? 0)));
          }
        }));
      }

      // The total is reported after all tasks have started, once every size has been added.
      pr_common?.Report(new ProgressReporterCmd().SetTotal(total_size));

      await Task.WhenAll(tasks).ConfigureAwait(false);

      //
      // for the last result
      //
      if ( resInfoCommon.IsOk && cancellationTokenOrigin.IsCancellationRequested )
        resInfoCommon 
              = new ResultInfo(Result.Abort);

      return resInfoCommon;
    }
  }

  /// <summary>
  /// Same callback-to-Task bridge as the link overload: the progress bridge is disposed before the
  /// result completes the Task.
  /// </summary>
  static Task<ResultInfo>
    RequestLzma2UncompressAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, string fromFilePath, string toFilePath)
  {
    ProgressAsyncBridge progress = new ProgressAsyncBridge(ctx, pr);

    System.Threading.Tasks.TaskCompletionSource<ResultInfo> tcs = new System.Threading.Tasks.TaskCompletionSource<ResultInfo>();

    LZMA.RequestLzma2Uncompress(fromFilePath, toFilePath, (ResultInfo res) =>
    {
      progress.Dispose();
      tcs.SetResult(res);
    }, progress, false);

    return tcs.Task;
  }


}
