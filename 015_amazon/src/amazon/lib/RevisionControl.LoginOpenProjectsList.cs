/*
 * Wraps the cloud service requests for two-factor resend, logout, login finish, SSO tickets, link
 * presets, revision lists and revision diff sizes, each returning a ResultInfo. It keeps a shared
 * project list, guarded by _listLocker, that a background worker fills and that single-project
 * operations update. Most list edits and their Added/Changed/Deleted events are queued through
 * MainThreadActions; a few handlers raise events directly on the calling thread. Login and logout
 * cancel the list worker and empty the list. Lookups that arrive while the list is loading wait
 * for the worker's ended event.
 */
using Microsoft.IO;
using Sentry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.db;
using ralveto.Utility;
using vim;
using vim.AppOp;
using static vim.WorkersQueue;
using amazon.lib.db;
using static amazon.lib.Web;
using static amazon.lib.RevisionControl.ProjectItem;
using static vim.AppOp.ResourceGuard;
using Context = vim.AppOp.Context;

namespace amazon.lib
{
  public static partial class RevisionControl
  {
    /// <summary>
    /// Only the ResultInfo is needed, so the JSON reply is disposed at once instead of being handed
    /// back.
    /// </summary>
    public static async Task<ResultInfo> Request2faResendAsync(Context ctx, string key)
    {
      var (res, json) = await RequestTryAsync(ctx, Methods.userAuth2faResend, "key", key).ConfigureAwait(false);
      json?.Dispose();
      return res;
    }

    /// <summary>
    /// Runs the async version on the thread pool with a fresh App.NewContext, so the answer
    /// callback is invoked on a pool thread rather than the caller's.
    /// </summary>
    [Obsolete("Use Request2faResendAsync")]
    public static void Request2faResend(string key, Action<ResultInfo> answer)
    {
      Task.Run(async () => answer(await Request2faResendAsync(App.NewContext(), key).ConfigureAwait(false)));
    }

    /// <summary>
    /// Sign out, set session to null.
    /// </summary>
    public static async Task<ResultInfo> RequestLogoutAsync(Context ctx)
    {
      var (res, _) = await RequestTryAsync(ctx, Methods.userLogout).ConfigureAwait(false);
      // the session is set to null as LogoutAsync does it (the hub's Usr saves the login after this without a ticket)
      await AsyncUtil.UI;
      if (vim.UserInfo.CurrentUser != null)
      {
        vim.UserInfo.CurrentUser = null;
        InvokeOnCurrentUserLogout(false);
      }
      return res;
    }

    public static async Task<ResultInfo> RequestLoginFinishAsync(Context ctx)
    {
      var (res, _) = await RequestTryAsync(ctx, Methods.userLoginFinish).ConfigureAwait(false);
      // onUserLogedin is awaited whatever the request result was; the request result is still what
      // the caller gets.
      await (onUserLogedin());
      return res;
    }


    public static async Task<ResultInfo> SsoLogedinAsync(ServerNode region, string email, ITicket ticket)
    {
      // Finish setup: обработать полученный Ticket, отправить запрос в Middle и получить UserSessionToken.
      // No user is signed in yet: the ticket request goes out under a plain context (e-mail unused until the ticket is handled).
      var ctx = new Context("SsoLogedinAsync");
      // The callback parameter is sent as the integer value of SsoCallbackParam.SaasDesktopApp,
      // and the ticket as its raw Value string.
      var (res, _) = await RequestTryAsync(
        ctx,
        Methods.userRegionSsoTicket,
        "region", region.ToString(),
        "callback_param", ((int)SsoCallbackParam.SaasDesktopApp).ToString(),
        "ticket", ticket.Value
        ).ConfigureAwait(false);
      if (!res.IsOk)
      {
        return res;
      }
      // The login follow-up runs only after the ticket request succeeded. The method then reports
      // plain Ok rather than the request's own result.
      await (onUserLogedin());
      return ResultInfo.Ok;
    }


    
    /// <summary>
    /// Runs on the thread pool. The answer receives both the result and the url returned by
    /// RequestSsoLicenseInitAsync.
    /// </summary>
    [Obsolete("Use RequestSsoLicenseInitAsync(ctx)")]
    public static void RequestSsoLicenseInit(UserInfo.License? license, Action<ResultInfo, string> answer)
    {
      Task.Run(async () =>
      {
        var (res, url) = await RequestSsoLicenseInitAsync(App.NewContext(), license).ConfigureAwait(false);
        answer(res, url);
      });
    }


    [Obsolete("Use RequestSsoLicenseCheckAsync(ctx)")]
    public static void RequestSsoLicenseCheck(Action<ResultInfo> answer)
    {
      Task.Run(async () => answer(await RequestSsoLicenseCheckAsync(App.NewContext()).ConfigureAwait(false)));
    }

    /// <summary>
    /// On failure the list is null. On success it is the "link_presets" property of the reply,
    /// deserialized as a list of LinkPreset.
    /// </summary>
    public static async Task<(ResultInfo, List<LinkPreset>)> GetLinkPresetsAsync(Context ctx, string prj_uuid)
    {
      var (resulta, json) = await RequestTryAsync(ctx, Methods.projectGetLinkPresets, "project_uuid", prj_uuid).ConfigureAwait(false);
      if (!resulta.IsOk)
      {
        return (resulta, null);
      }
      List<LinkPreset> list = json.GetJsonProperty("link_presets").Deserialize<List<LinkPreset>>();
      return (ResultInfo.Ok, list);
    }

    /// <summary>
    /// The creation time is passed in separately because the caller reads it from the raw JSON
    /// element's "created" property. Only the author's fullname is kept.
    /// </summary>
    static Prj4_Revision ToRevision(this ProjectRevJson json, DateTime created) =>
      new Prj4_Revision()
      {
        number = json.number,
        author = json.author.fullname,
        created = created,
        notes = json.notes,
        project_version = json.project_version
      };

    /// <summary>
    /// Revisions are fetched in pages up to the revision number found in the project header, then
    /// returned sorted by number.
    /// </summary>
    public static async Task<(ResultInfo, List<Prj4_Revision>)> GetListRevisionsAsync(Context ctx, IProgressReporter pr, string bucketName)
    {
      // An empty or null bucket name fails early with EmptyReference, before any request is made.
      if (string.IsNullOrEmpty(bucketName))
      {
        return (new ResultInfo(Result.EmptyReference, "Invalid project id"), null);
      }

      var (res, info) = await ClouderProject.GetHeaderAsync(ctx, new ProjectReference(bucketName, null, null), true).ConfigureAwait(false);
      if (!res.IsOk)
      {
        return (res, null);
      }
      // rev_number is null when the header or its revision is missing; it is passed on as-is as
      // the upper bound of the paged fetch.
      var rev_number = info?.revision?.number;
      var list = new List<Prj4_Revision>();
      // A failed paged fetch returns its result and no list.
      var res3 = await ClouderProject.updateStepV6Async(
        ctx, pr, bucketName, Methods.projectGetRevisions, 0, rev_number,
        (json) =>
        {
          // The first delegate receives a JSON array of revision entries and appends each one to
          // the shared list; the second delegate only reports Ok.
          foreach (var item in json.EnumerateArray())
          {
            var itemJson = item.Deserialize<ProjectRevJson>();
            var itemRev = itemJson.ToRevision(item.GetProperty("created").GetDateTime());
            list.Add(itemRev);
          }
          return ResultInfo.Ok;
        },
        () => { return ResultInfo.Ok; },
        1000, 100).ConfigureAwait(false);
      if (!res3.IsOk)
      {
        return (res3, null);
      }

      // Ascending by revision number, for example 3, 1, 2 becomes 1, 2, 3.
      list.Sort((a, b) => a.number - b.number);

      return (ResultInfo.Ok, list);
    }

    [Obsolete("Use GetListRevisionsAsync")]
    public static List<Prj4_Revision> Prj4_GetListRevisions(string bucketName, out ResultInfo res)
    {
      var context = App.NewContext(nameof(Prj4_GetListRevisions));
      var (resultInfo, revisions) = GetListRevisionsAsync(context, null, bucketName).GetAwaiter().GetResult();
      res = resultInfo;
      return revisions;
    }

    /// <summary>
    /// The caller gets the byte difference reported by RequestProjectRevisionDiffSize for the
    /// current revision, or 0 together with the failing result.
    /// </summary>
    public static async Task<(ResultInfo result, long sizeDifference)> GetRevisionDiffSizeAsync(Context ctx, string prj_uuid, int currentRevisionNumber, List<string> sceneUxternalUuids)
    {
        var revNumber = currentRevisionNumber - 1;
        // projectRevisionDiffSize takes the current number and measures it against that previous revision.
        var revSizeRequestTask = RequestProjectRevisionDiffSize(prj_uuid, currentRevisionNumber, sceneUxternalUuids, ctx);
        var (prevRevResult, prevRevBytes) = await revSizeRequestTask;

        // A failure is written to the log and also sent to Sentry with the revision number, before
        // 0 is returned.
        if (!prevRevResult.IsOk)
        {
            var message = $"Cannot retrieve revision #{currentRevisionNumber}. {prevRevResult.info}";
            Log.Write($"{nameof(RevisionControl)}: {message}");
            SentrySdk.CaptureMessage(message);
            return (result: prevRevResult, sizeDifference: 0);
        }

        return (result: ResultInfo.Ok, sizeDifference: prevRevBytes);
    }
  }

  // PUBLIC METHODS
  public static partial class RevisionControl
  {
    /// <summary>
    /// A project name is appended in brackets, so "Open" with project "A" becomes "Open [A]". The
    /// text is then logged and added to the journal.
    /// </summary>
    static void Start(string userName, string operation, string projectName = null)
    {
      if (!String.IsNullOrEmpty(projectName))
      {
        operation += String.Format(" [{0}]", projectName);
      }

      Log.Write("RevisionControl.Start '{0}'", operation);
      AddLogEntry(userName, operation);
    }
    static void Start(string operation, string projectName = null)
    {
      // Falls back to "anonimous" when no user e-mail is known.
      string userName = UserInfo.CurrentUserEMail ?? "anonimous";
      Start(userName, operation, projectName);
    }

    static internal void AddLogEntry(string userName, string operation)
    {
      // The entry's user field holds Environment.UserName, or "Unknown" if reading it throws.
      string machineName = String.Empty;
      try
      {
        machineName = Environment.UserName;
      }
      catch
      {
        machineName = "Unknown";
      }
      LogJournalEntry entry = new LogJournalEntry
      {
        nick = userName,
        action = operation,
        user = machineName
      };
      // The journal can be written from several threads, so each append takes logJournalLock.
      lock (logJournalLock)
      {
        logJournal.Add(entry);
      }
    }

    // project openning op
    public static Project TryOpenProject(ProjectReference projectRef, bool readOnly = false, bool silent = false)
    {
      // Cloud references go to ClouderProject; all others go to Project. Both receive the same
      // path, bucket, read-only and silent flags.
      return projectRef.IsCloudProject()
        ? ClouderProject.TryOpen(projectRef.FilePath, projectRef.BucketName, readOnly, silent)
        : Project.TryOpen(projectRef.FilePath, projectRef.BucketName, readOnly, silent);
    }

    // cc is written from the scene deserializer's call; nothing in the open path reads it.
    public static Project OpenProject(ProjectReference projectRef, bool readOnly = false, bool cc = false)
    {
      return projectRef.IsCloudProject()
        ? ClouderProject.Open(projectRef.FilePath, projectRef.BucketName, readOnly)
        : Project.Open(projectRef.FilePath, projectRef.BucketName, readOnly);
    }
  }

  // event on current project editing by user finished
  public static partial class RevisionControl
  {
    /// <summary>
    /// Created on first access and reused for every later call.
    /// </summary>
    public static ICloudProjectClient CloudProjectClient => _cloudProjectClient ?? (_cloudProjectClient = new RevisionCloudProjectClient());

    /// <summary>
    /// Handler exceptions are caught and logged, so a failing subscriber does not interrupt the
    /// property update that raised the event.
    /// </summary>
    static internal void onProjectPropsChanged(Project project)
    {
      try
      {
        OnProjectPropsChanged?.Invoke(project);
      }
      catch (Exception ex)
      {
        Log.Write(ex.ToString());
      }
    }

    /// <summary>
    /// Merges cloud header values into the project only when it is the current UserInfo.Project.
    /// The props-changed event is raised once at the end if any value differed.
    /// </summary>
    public static void TryUpdateProjectProps(Project project, ClouderProjectInfo info)
    {
      if (project == UserInfo.Project)
      {
        bool needUpdate = false;

        if (project.Params.RegularIssuesCreationDisabled != info.RegularIssuesCreationDisabled)
        {
          project.Params.RegularIssuesCreationDisabled = info.RegularIssuesCreationDisabled;
          project.updateProjectRegularIssuesCreationDisabled();
          needUpdate = true;
        }

        if (project.Params.ownerFullName != info.ownerFullName)
        {
          project.Params.ownerFullName = info.ownerFullName;
          project.updateProjectOwnerFullName();
          needUpdate = true;
        }

        // A locked title is never overwritten. For example, if the cloud name differs but
        // TitleLocked is set, this step is skipped.
        if (project.Params.title != info.Name 
          && !project.ParamAsBool(ProjectParamType.TitleLocked))
        {
          project.Prj4_UpdateTitle(info.Name, false);
          projectsListDoProjectTitleChanged(project);
          needUpdate = true;
        }


        var cloudTrumb = info.SmallPreviewLink;
        var ptTrumb = project.ParamAsString(ProjectParamType.TrumbUrl);
        // The stored thumbnail URL is replaced whenever it differs from the cloud preview link.
        if (ptTrumb != cloudTrumb)
        {
          project.updateProjectThumbUrl(cloudTrumb);

          var trumb = project.Prj4_GetTrumb();
          string file_name = null;
          bool is_this_revision = false;
          // The list is not notified when a local thumbnail file exists and belongs to the current
          // revision. Otherwise the list item is told that the thumbnail URL changed.
          if (trumb != null && trumb.IsLocalExist())
          {
            file_name = trumb.FullLocalPath();
            is_this_revision = trumb.revision_id == project.currentProjectRev.id;
          }
          if (!is_this_revision)
          {
            projectsListDoProjectTrumbUrlChanged(project);
          }
          needUpdate = true;
        }


        if (needUpdate)
        {
          onProjectPropsChanged(project);
        }
      }
    }
    public static ResultInfo ProjectEditTitle(Project project, string new_title)
    {
      return project.Prj4_UpdateTitle(new_title, true);
    }

    /// <summary>
    /// Returns EmptyReference for a null project. A local project is moved to the cloud first,
    /// because the setting request needs its bucket name as project_uuid.
    /// </summary>
    public static async Task<ResultInfo> SetRegularIssuesCreationDisabledAsync(Context ctx, Project project, bool RegularIssuesCreationDisabled)
    {
      if (project == null)
      {
        return new ResultInfo(Result.EmptyReference);
      }

      if (!project.GetProjectReference().IsCloudProject())
      {
        await ProjectLocalToCloudAsync(ctx, project).ConfigureAwait(false);
      }

      // The parameter is sent as the integer value of its ProjectParamType, with status "1" or
      // "0".
      var (res, _) = await RequestTryAsync(ctx, Methods.projectSettings,
        "project_uuid", project.GetProjectReference().BucketName,
        "param", ((int)ProjectParamType.RegularIssuesCreationDisabled).ToString(),
        "status", RegularIssuesCreationDisabled ? "1" : "0"
        ).ConfigureAwait(false);

      if (!res.IsOk)
      {
        return res;
      }

      // The local parameter and the props-changed event are updated only after the server accepted
      // the change.
      project.Params.RegularIssuesCreationDisabled = RegularIssuesCreationDisabled;
      project.updateProjectRegularIssuesCreationDisabled();

      onProjectPropsChanged(project);

      return ResultInfo.Ok;
    }
    /// <summary>
    /// The list is notified of the thumbnail change whatever result the update returned.
    /// </summary>
    public static ResultInfo EditThumbnail(MemoryStream screenshotStream, string contentType, Project project)
    {
      var res = project.Prj4_UpdateTrumb(screenshotStream, contentType, project.IsLocal);
      projectsListDoProjectTrumbChanged(project);
      return res;
    }
  }

  public static partial class RevisionControl
  {
    // Projects list changes
    // event on projects list loading is started

    public static event Action<List<ProjectItem>> OnProjectsListAdded;

    // event on projects list item is changed
    public static event Action<List<ProjectItem>> OnProjectsListChanged;

    // event on projects list is removed
    public static event Action<List<ProjectItem>> OnProjectsListDeleted;

    public static event Action<ResultInfo> OnProjectsListCloudError;

    // event on projects list loading is finished
    public static event Action OnProjectsListLoadEnded;

    // Projects list
    public static IReadOnlyList<ProjectItem> ProjectList
    {
      // Returns a snapshot taken under the lock, so callers can enumerate it while the worker or
      // queued actions keep changing the list.
      get
      {
        lock (_listLocker)
        {
          // copy of list
          return new List<ProjectItem>(projectsList);
        }
      }
    }

    /// <summary>
    /// False when there is no worker. True only while the worker is Active or Starting.
    /// </summary>
    public static bool IsLoadingProjectsList => projectsList_worker?.state == Worker.State.Active || projectsList_worker?.state == Worker.State.Starting;

    /// <summary>
    /// The argument, including Init(), is evaluated on every call before GetOrAdd, as C# evaluates
    /// arguments first.
    /// </summary>
    public static ProjectItemProvider GetProjectItemProvider(this ProjectReferenceV2 projectReference) // also called on the reference (020)
    {
      return _cachedProjectItemProviders.GetOrAdd(projectReference, new ProjectItemProvider(projectReference).Init());
    }

    /// <summary>
    /// No cancellation token is passed, so this wait cannot be cancelled.
    /// </summary>
    public static Task<ProjectItem> GetProjectItemAsync(ProjectReferenceV2 taskProject) => GetProjectItemBySchemaReferenceAsync(taskProject.Schema, taskProject.Value);

    /// <summary>
    /// Starts the list load if it has never run, and tries the loaded list. For an unfound cloud
    /// project after loading ended, it checks the cloud: it returns default for archived, suspended
    /// or unknown projects and reloads in the background for invited ones. Otherwise it waits for a
    /// running load to end.
    /// </summary>
    public static async Task<ProjectItem> GetProjectItemBySchemaReferenceAsync(ProjectReferenceSchema schema, string referenceValue, CancellationToken cancellationToken = default)
    {
      if (projectsList_worker == null)
      {
        await LoadProjectsListAsync(cancellationToken);
      }

      var resultItem = GetProjectItemBySchemaReference(schema, referenceValue);

      if (resultItem != default)
      {
        return resultItem;
      }
      else if (projectsList_worker?.state == Worker.State.Ended && schema == ProjectReferenceSchema.Cloud)
      {
        // check if projec is invited or suspend
        var (res, info) = await CloudProjectClient.GetProjectInfoAsync(new Context(nameof(GetProjectItemBySchemaReferenceAsync)), new ProjectReferenceV2 { Schema = schema, Value = referenceValue });
        // An info request failure is only logged; a null info then leads to the default return
        // below.
        if (!res.IsOk)
        {
          Log.Write($"Getting cloud project info error: {res}");
        }

        if (info == null || info.archived || info.suspended)
        {
          return default;
        }

        // fix wrong project items after projects list worker is started
        if (info != null && info.UserIsInvited && !info.suspended && !info.archived)
        {
          // The reload is fired without being awaited, so the loading check below may still see
          // the old worker state.
          Task.Run(() => LoadProjectsListAsync(default));
        }
      }

      // Nothing is loading, so the list cannot change and there is nothing to wait for.
      if (!IsLoadingProjectsList)
      {
        return default;
      }

      var tcs = new TaskCompletionSource<ProjectItem>();
      // The handler is attached only while the worker is active or starting; if the worker ends
      // before it is attached, the state is checked again right after.
      projectsList_worker.OnEnded += (s) =>
      {
        var result = GetProjectItemBySchemaReference(schema, referenceValue);
        // TrySetResult runs on the worker's ended event; it does nothing if a cancellation
        // already completed the task.
        tcs.TrySetResult(result);
      };
      // Covers the worker ending between the first loading check and attaching the handler; the
      // result is then read straight from the list.
      if (!IsLoadingProjectsList)
      {
        tcs.TrySetResult(GetProjectItemBySchemaReference(schema, referenceValue));
      }

      // Cancelling the token ends the wait with a cancelled task; TrySetCanceled does nothing if
      // the result was already set.
      cancellationToken.Register(() =>
      {
        tcs.TrySetCanceled();
      });

      return await tcs.Task;
    }

    public static ProjectItem GetProjectItemBySchemaReference(ProjectReferenceSchema schema, string referenceValue)
    {
      // An empty reference value never matches, whatever the schema.
      if (StrHelper.NullOrEmpty(referenceValue))
      {
        return default;
      }

      lock (_listLocker)
      {
        // File references match any item by path. Cloud and Bucket references match only items
        // passing the Active filter, so archived or suspended entries are not returned.
        return schema switch
        {
          ProjectReferenceSchema.File => projectsList.FirstOrDefault(p => p.FilePath == referenceValue),
          ProjectReferenceSchema.Cloud => projectsList.FirstOrDefault(p => p.CloudUUID == referenceValue && p.MatchesFilter(ProjectsFilterType.Active)),
          ProjectReferenceSchema.Bucket => projectsList.FirstOrDefault(p => p.BucketName == referenceValue && p.MatchesFilter(ProjectsFilterType.Active)),
          _ => default,
        };
      }
    }

    // do opWorkersQueue tasks
    public static void OpProjectListProjectCreated(Project project)
    {
      // ignore if list loading in progress
      if (IsLoadingProjectsList)
        return;

      // With no subscribers the item is not built, and it is not added to the list either.
      if (OnProjectsListAdded == null)
        return; // no subscribers

      var projRef = project.GetProjectReference();
      if (String.IsNullOrEmpty(projRef.FilePath))
        return; // wrong reference

      // is already exist?
      if (GetProjectsListItem(projRef) != null)
        return;

      try
      {
        // The item is built from the project's folder under cloudProjectsPath.
        string path = Path.Combine(cloudProjectsPath, projRef.FolderName);
        var dir = new DirectoryInfo(path);
        ProjectItem item = new ProjectItem(dir, project);

        if (projRef.IsCloudProject())
        {
          // The header is fetched synchronously. If it fails, the item is dropped and neither the
          // list nor subscribers see it.
          var res = ClouderProject.GetHeader(projRef, out var info);
          if (!res.IsOk)
            return; // project does not exist

          // The cloud fields copy the item's own cache dates, version and revision, since the
          // header just confirmed the fresh cache. Access, license, owner, title and preview come
          // from the header.
          var ch = new ProjectItem(item)
          {
            CloudCreated = item.CacheCreated,
            CloudModified = item.CacheModified,
            CloudVersion = item.CacheVersion,
            CloudRevizion = item.CacheRevizion,
            CloudAccess = info.accessLevel,
            CloudLicenseId = info.license_id,
            CloudLicenseRole = info.license_role,
            CloudOwnerFullName = info.ownerFullName,
            CloudArchived = false,
            CloudSuspended = false,

            cloud_title = info.Name,
            cloud_trumb = info.SmallPreviewLink
          };

          item.changeFromCloud(ch);
        }

        // The list addition and the Added event are queued together, so subscribers see the item
        // in ProjectList when the event arrives.
        MainThreadActions.Add(() =>
        {
          lock (_listLocker)
          {
            projectsList.Add(item);
          }

          var list = new List<ProjectItem>(1) { item };
          OnProjectsListAdded?.Invoke(list);
        });
      }
      catch (Exception err1)
      {
        Log.Write(err1.ToString());
      }
    }

    public static void OpProjectListProjectUploaded(Project project)
    {
      // ignore if list loading in progress
      if (IsLoadingProjectsList)
        return;

      // The update time is stamped before the subscriber check, so it is set even when no one
      // listens.
      project.LastDateUpdateDB = DateTime.Now;

      if (OnProjectsListChanged == null)
        return; // no subscribers

      var prjRef = project.GetProjectReference();
      if (String.IsNullOrEmpty(prjRef.FilePath))
        return; // wrong reference

      // The lookup uses a reference built from the file path alone, so it matches the list item's
      // stored reference.
      var item = GetProjectsListItem(new ProjectReference(prjRef.FilePath));
      if (item == null)
        return; // not in projects list

      try
      {
        var request_result = ClouderProject.GetHeader(prjRef, out var info);
        if (request_result.IsOk)
        {
          // Version and revision come from the project's own params rather than the cache. The
          // item's reference is replaced with the project's full reference before merging.
          var newItem = new ProjectItem(item)
          {
            Reference = prjRef,
            Title = project.Title,
            CloudCreated = item.CacheCreated,
            CloudModified = item.CacheModified,
            CloudVersion = project.Params.version,
            CloudRevizion = project.Params.revision,
            CloudAccess = info.accessLevel,
            CloudLicenseId = info.license_id,
            CloudLicenseRole = info.license_role,
            CloudOwnerFullName = info.ownerFullName,
            CloudArchived = false,
            CloudSuspended = false,

            cloud_title = info.Name,
            cloud_trumb = info.SmallPreviewLink
          };
          item.Reference = newItem.Reference;
          item.changeFromCloud(newItem);

          // Only the Changed event is queued; the item itself was already updated on the calling
          // thread.
          MainThreadActions.Add(() =>
          {
            var list = new List<ProjectItem>(1) { item };
            OnProjectsListChanged?.Invoke(list);
          });
        }
      }
      catch (Exception err1)
      {
        Log.Write(err1.ToString());
      }
    }

    /// <summary>
    /// Unlike the queued handlers, this one updates the item and raises Changed directly on the
    /// calling thread.
    /// </summary>
    static void OpLastDateLoadFullCache(Project project)
    {
      // ignore if list loading in progress
      if (IsLoadingProjectsList)
        return;

      if (OnProjectsListChanged == null)
        return; // no subscribers

      var prjRef = project.GetProjectReference();
      if (String.IsNullOrEmpty(prjRef.FilePath))
        return; // wrong reference
      else
        prjRef = new ProjectReference(prjRef.FilePath);

      ProjectItem item = GetProjectsListItem(prjRef);
      if (item == null)
        return; // not in projects list

      // Only the full-cache load date is copied; nothing else on the item changes.
      item.CacheLastLoadFull = project.LastDateLoadFullCache;
      var list = new List<ProjectItem>(1) { item };
      OnProjectsListChanged(list);
    }

    /// <summary>
    /// Raises Changed directly on the calling thread, after copying the project's database update
    /// time into the item.
    /// </summary>
    static void OpLastDateUpdateDB(Project project)
    {
      // ignore if list loading in progress
      if (IsLoadingProjectsList)
        return;

      if (OnProjectsListChanged == null)
        return; // no subscribers

      var prjRef = project.GetProjectReference();
      if (String.IsNullOrEmpty(prjRef.FilePath))
        return; // wrong reference
      else
        prjRef = new ProjectReference(prjRef.FilePath);

      ProjectItem item = GetProjectsListItem(prjRef);
      if (item == null)
        return; // not in projects list

      item.CacheLastUpdateDB = project.LastDateUpdateDB;
      var list = new List<ProjectItem>(1) { item };
      OnProjectsListChanged(list);
    }

    /// <summary>
    /// Linear search under the lock, using the reference's Equals. The first match wins and null
    /// means not listed.
    /// </summary>
    public static ProjectItem GetProjectsListItem(ProjectReference item)
    {
      lock (_listLocker)
      {
        foreach (var p in projectsList)
          if (p.Reference.Equals(item))
            return p;
      }
      return null;
    }

    /// <summary>
    /// Matches the first item whose reference has this bucket name; items with a null reference
    /// compare as a null bucket.
    /// </summary>
    static ProjectItem findProject(string bucketName)
    {
      lock (_listLocker)
      {
        foreach (var p in projectsList)
          if (String.Equals(bucketName, p.Reference?.BucketName))
            return p;
      }
      return null;
    }

    static void projectsListDoUnsubscribeProject(string backedName)
    {
      // Runs on the main-thread queue, so the lookup and removal happen when the queue is
      // processed, not when this is called.
      MainThreadActions.Add(() =>
      {
        // remove
        var projectItem = findProject(backedName);
        if (projectItem != null)
        {
          // Only valid cloud items are removed. The Deleted event fires before the item's own
          // unsubscribe runs.
          if (projectItem.IsValidCloud)
          {
            lock (_listLocker)
            {
              projectsList.Remove(projectItem);
            }
            if (OnProjectsListDeleted != null)
            {
              var list = new List<ProjectItem>(1) { projectItem };
              OnProjectsListDeleted(list);
            }
            projectItem.unsubscribe();
          }
        }
      });
    }

    static void projectsListDoArchiveProject(string backedName)
    {
      MainThreadActions.Add(() =>
      {
        // archive
        var projectItem = findProject(backedName);
        // Marks the item archived and keeps it in the list, so filters decide whether it is shown.
        if (projectItem?.IsValidCloud == true)
        {
          projectItem.CloudArchived = true;

          if (OnProjectsListChanged != null)
          {
            var list = new List<ProjectItem>(1) { projectItem };
            OnProjectsListChanged(list);
          }
        }
      });
    }

    static void projectsListDoClearCache(ProjectReference reference, ClearCacheOptions options)
    {
      // With neither Delete nor ClearDB set, nothing is cleared. Subscribers are only notified at
      // once on the calling thread.
      if (!options.Delete && !options.ClearDB)
      {
        var projectItem = GetProjectsListItem(reference);
        if (projectItem != null)
        {
          OnProjectsListChanged?.Invoke(new List<ProjectItem>(1) { projectItem });
        }
        return;
      }


      MainThreadActions.Add(() =>
      {
        var projectItem = GetProjectsListItem(reference);
        if (projectItem != null)
        {
          // A cloud item keeps its list entry and only has its cache cleared, if it has one. A
          // non-cloud item has nothing left once its files go, so it is removed.
          if (projectItem.IsCloud)
          {
            if (projectItem.HasCache)
            {
              projectItem.clearCache(options.Delete);
              if (OnProjectsListChanged != null)
              {
                var list = new List<ProjectItem>(1) { projectItem };
                OnProjectsListChanged(list);
              }
            }
          }
          else
          {
            // remove
            lock (_listLocker)
            {
              projectsList.Remove(projectItem);
            }
            if (OnProjectsListDeleted != null)
            {
              var list = new List<ProjectItem>(1) { projectItem };
              OnProjectsListDeleted(list);
            }
          }
        }
      });
    }

    static void projectsListDoDetachFromCloud(ProjectReference item)
    {
      var projectItem = GetProjectsListItem(item);
      // Only an item with a valid cache is unsubscribed. It stays in the list and Changed is
      // raised directly.
      if (projectItem?.IsValidCache == true)
      {
        projectItem.unsubscribe();

        if (OnProjectsListChanged != null)
        {
          var list = new List<ProjectItem>(1) { projectItem };
          OnProjectsListChanged(list);
        }
      }
    }

    static void projectsListDoClearProjects()
    {
      // Cancelling and dropping the worker makes IsLoadingProjectsList false, so the
      // single-project handlers stop ignoring updates.
      if (projectsList_worker != null)
      {
        projectsList_worker.cancel();
        projectsList_worker = null;
      }

      lock (_listLocker)
      {
        // An empty list raises no Deleted event.
        if (projectsList.Count == 0)
          return;

        // Subscribers get a copy of the removed items, because the list itself is cleared next.
        // The event runs while the lock is still held.
        var list = new List<ProjectItem>(projectsList);
        projectsList.Clear();

        if (OnProjectsListDeleted != null)
        {
          try
          {
            OnProjectsListDeleted(list);
          }
          catch (Exception err)
          {
            Log.Write(err.ToString());
          }
        }
      }
    }

    /// <summary>
    /// Login and logout both start from an empty list with no running worker.
    /// </summary>
    static void projectsListDoUserLogin()
    {
      projectsListDoClearProjects();
    }

    static void projectsListDoUserLogout()
    {
      projectsListDoClearProjects();
    }

    internal static void projectsListDoProjectTrumbChanged(Project project)
    {
      ProjectItem projectItem = GetProjectsListItem(project.GetProjectReference());
      if (projectItem != null)
      {
        var trumb = project.Prj4_GetTrumb();
        // The preview link points at the local thumbnail file when it exists, and is set to null
        // otherwise.
        if (trumb != null && trumb.IsLocalExist())
        {
          projectItem.SmallPreviewLink = trumb.FullLocalPath();
        }
        else
        {
          projectItem.SmallPreviewLink = null;
        }

        if (OnProjectsListChanged != null)
        {
          var list = new List<ProjectItem>(1) { projectItem };
          OnProjectsListChanged(list);
        }
      }
    }
  }

}
