using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SQLite;
using ST = System.Threading.Tasks;

namespace amazon.lib;

internal partial class ClouderProject
  : ralveto.Project
{
#if NET5_0_OR_GREATER
  private System.Action? postStatisticProjectAction;
#else
  private System.Action postStatisticProjectAction;
#endif

  internal WebStorage.CredentialsProvider? credentialsProviderCache;
  private WebStorage.Client? _client;
  private static ClouderProjectInfo? _currentHeader;

  public override void CacheGC()  // must call from marker API GUI thread
  {
    if (!gc_branches())
      return;

    bool openned = vim.Marker.api.IsOpen();
    if (!openned)
    {
      ResultInfo open_res = vim.Marker.api.OpenProject(new() {project=this,is_read_only=true});
      if (!open_res.IsOk)
        return;
    }
    try
    {
      List<IContent> all_content = AllContent(false);
      HashSet<string> exceptions = new(StringComparer.InvariantCultureIgnoreCase) {".cde",".markers",".clashes"};
      vim.LoadFullCahceAndGCSettings load_gc_settings = ralveto.WorkingFolderDB.ReadLoadFullCahceAndGCSettings();
      List<IContent>? compare_sheets = vim.Marker.api.GetAllCompareSheetsContent(load_gc_settings.LoadClosedIssuesContent);
      if (compare_sheets is not null)
        all_content.AddRange(compare_sheets);
      gc_folders(all_content,exceptions);

      if (load_gc_settings.UnloadClosedIssuesContent)
        vim.Marker.api.UnloadClosedIssuesContent();
    
      List<ralveto.Project.GCLastOpenFile> last_gcs = Procore.GC(this,vim.Marker.api,load_gc_settings,all_content);
      List<ralveto.Project.GCLastOpenFile> tmp_gcs = Box.GC(this,vim.Marker.api,load_gc_settings,all_content);
      last_gcs.AddRange(tmp_gcs);
      tmp_gcs = Forge.GC(this,vim.Marker.api,load_gc_settings,all_content);
      last_gcs.AddRange(tmp_gcs);
      IReadOnlyList<ralveto.Project.GCLastOpenFile> last_gc2 = CDE.SharePoint.GC(this,vim.Marker.api,load_gc_settings,all_content);
      last_gcs.AddRange(last_gc2);
      IReadOnlyList<ralveto.Project.GCLastOpenFile> last_gc3 = CDE.Asite.GC(this,vim.Marker.api,load_gc_settings,all_content);
      last_gcs.AddRange(last_gc3);

      if (last_gcs.Count > 0 && load_gc_settings.cde.EnableMaxTempSize)
      {
        long max_allow_folder_size_inBytes = load_gc_settings.cde.MaxTempSizeMB * 1024L * 1024L;

        last_gcs.Sort(delegate (ralveto.Project.GCLastOpenFile f0,ralveto.Project.GCLastOpenFile f1)
        {
          long d = (f1.last_open - f0.last_open).Ticks;
          return d<0 ? -1 : (d>0 ? 1 : 0);
        });
        long sz = 0;
        foreach (ralveto.Project.GCLastOpenFile last_gc in last_gcs)
        {
          sz += last_gc.file.Length;
          if (sz>max_allow_folder_size_inBytes)
          {
            try
            {
              last_gc.file.Delete();
            }
            catch (Exception e)
            {
              Log.Write(e.ToString());
            }
          }
        }
      }

      vim.CDETmp.Clean();
    }
    finally
    {
      if (!openned)
        vim.Marker.api.CloseProject();
    }
  }

  // cloud specific //

  internal async ST.Task<ResultInfo> CommitAsync(vim.AppOp.Context ctx,vim.AppOp.IProgressReporter? pr,ralveto.db.ProjectRev branch,bool checkPermissions=true)
  {
    if (branch.branch_type!=ralveto.db.ProjectBranchType.Viewer)
      return new ResultInfo(Result.TryCommitError,"try commit not viewer branch");

    if (checkPermissions && Params.Permissions!=null)
    {
      if (!RightChangesCheck())
        return new ResultInfo(Result.Forbidden);
    }

    ResultInfo res = await userPropsCommitBeginAsync(ctx,pr?.CreateChild(0),checkPermissions).ConfigureAwait(false);
    if (!res.IsOk)
      return res;

    ResultInfo res2 = await commitAsync(ctx,pr,branch,checkPermissions).ConfigureAwait(false);

    userPropsCommitEnd(res2.IsOk);

    return res2;
  }

  private async ST.Task<ResultInfo> commitAsync(vim.AppOp.Context ctx,vim.AppOp.IProgressReporter? pr,ralveto.db.ProjectRev branch,bool checkPermissions=true)
  {
    pr?.Report(new vim.AppOp.ProgressReporterCmd().CustomOperation(vim.AppOp.ProgressCustomOperation.Uploading));

    // Step 1
    // get content params
    // we want all_content be assigned before try_transaction_commit to make sure all content data moved load to RAM
    List<IContent> all_content = new();

    ralveto.Project.IContent? trumbContent = null;
    ResultInfo resTransaction = try_transaction_commit((dbc) =>
    {
      all_content.AddRange(AllContent(false));

      // we must check thumbnails content here (m5 viewer upload preview automatically)
      trumbContent = GetContent(ralveto.db.ContentType.Thumbnail,null);
      
      return ResultInfo.Ok;
    });
    if (!resTransaction.IsOk)
      return resTransaction;


    // Step 2
    // upload contents

    if (all_content.Count>0)
    {
      if (!vim.HostApp.IsRuntimePcOrUnity && IsLocalStorage)
        return ResultInfo.IosLocalStorage;

      vim.ItemLocation.Flags compressionMethod = vim.ItemLocation.Flags.CompressionMethodZstd;
      if (vim.HostApp.IsRuntimePcOrUnity)
      {
        IContent? linksettings = GetContent(ralveto.db.ContentType.RevitLinkSettings,null);
        if (linksettings is not null)
        {
          (ResultInfo, string) result=await RevisionControl.RequestContentByIndexAsync(ctx,pr?.CreateChild(0),linksettings,0).ConfigureAwait(false);
          ResultInfo res=result.Item1;
          string json_txt=result.Item2;
          if (!res.IsOk)
            return res;
        }

        ralveto.JsonSerializable.EditorSettings? editor_settings = Prj5_EditorSceneSettings();
        if (editor_settings is null)
          compressionMethod = vim.ItemLocation.Flags.CompressionMethodIndirect;
        else
        {
          if (editor_settings.LmSettings.LastHopeOptimization)
            compressionMethod = vim.ItemLocation.Flags.CompressionMethodIndirect;
          else switch (editor_settings.ProjectSettings.CompressionMethod)
          {
          case 1: // bigger size
            compressionMethod = vim.ItemLocation.Flags.CompressionMethodIndirect;
            break;
          };
        }
      }

      // Step 2.0
      // Update item location size (we need actual size after LM bake and previews save)
      foreach (var content in all_content)
      {
        int pathes=content.Pathes();
        for (int i=0;i<pathes;++i)
        {
          var location=content.GetLocation(i);
          if (location is null)
            continue;

          if (content.IsEmpty(i))
            continue;

          if (content.IsCDELinkByIndex(i))
            continue;

          if (!content.IsLocalExistByIndex(i,branch.branch_folder))
          {
            if ((location.cloud_flags & (int)vim.ItemLocation.Flags.External)!=0)
              continue;

            string message=string.Format(PellaTia.Resources.Project_Commit_ContentNotFound,content.FullLocalPathByIndex(i,branch.branch_folder));
            Log.Write(message);
            return new ResultInfo(Result.ErrorOpenFile,message);
          }

          if ((location.cloud_flags & (int)vim.ItemLocation.Flags.External)==0)
          {
            location.size=new FileInfo(content.FullLocalPathByIndex(i,branch.branch_folder)).Length;
            if ((location.cloud_flags & ((int)vim.ItemLocation.Flags.CompressionMethodZstd|(int)vim.ItemLocation.Flags.CompressionMethodIndirect|(int)vim.ItemLocation.Flags.CompressionMethodLz4))!=0)
              location.cloud_flags = (location.cloud_flags & ~((int)vim.ItemLocation.Flags.CompressionMethodZstd|(int)vim.ItemLocation.Flags.CompressionMethodIndirect|(int)vim.ItemLocation.Flags.CompressionMethodLz4)) | (int)compressionMethod;
          }
        }
      }

      // Step 2.1
      ResultInfo resContentUpload = await uploadContentAsync(ctx,pr?.CreateChild(0.95f),branch,all_content).ConfigureAwait(false);
      Log.Write("upload contents result: {0}",resContentUpload.ToString());
      if (!resContentUpload.IsOk)
        return resContentUpload;
      if (trumbContent is not null)
      {
        ResultInfo resTrumbContentUpload = await uploadThumbnail(ctx,trumbContent.FullLocalPath(ralveto.Project.ContentSubtype.Main)).ConfigureAwait(false);
      }
    }

    pr?.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(0.96f));

    // Step 3
    // try set project title
    await tryCommitTitle(ctx).ConfigureAwait(false);

    // Step 3.1
    ResultInfo resFillRevisionSceneStats = fillRevisionSceneStats(ref branch);
    if (!resFillRevisionSceneStats.IsOk)
      return resFillRevisionSceneStats;

    // Step 4
    // make revision on api3
    (ResultInfo resAddRevision, Web.ResultJson? revision) = await Web.RequestTryAsync(ctx,Web.Methods.projectAddRevision,Web.PROJECT_ID_TAG,
      Params.bucketName, "uuid", branch.uuid, "notes", branch.notes??"", "description", branch.description??"",
      "project_version", branch.project_version
      ).ConfigureAwait(false);

    revision?.Dispose();
    if (!resAddRevision.IsOk)
      return resAddRevision;

    // Step 4.1
    // commit db for remote redmine db

    ResultInfo resCommitDB = await commitDb(ctx,pr?.CreateChild(0.04f),branch).ConfigureAwait(false);
    if (!resCommitDB.IsOk)
      return resCommitDB;

    // Step 5
    // edit local db on revision made action

    ResultInfo resRevisionLocal = try_transaction_commit((SQLite.SQLiteConnection dbc) =>
    {
      dbc.Update(branch);
      return ResultInfo.Ok;
    });
    if (!resRevisionLocal.IsOk)
      return resRevisionLocal;

    // Step 6

    ResultInfo resCommitRevisionOnAPI = ResultInfo.Ok;
    Web.ResultJson? tmp = null;
    ralveto.db.ProjectRev? last_revision = Prj4_GetLastRevision();
    if (last_revision is not null)
    {
      (resCommitRevisionOnAPI, tmp) = await Web.RequestTryAsync(ctx,Web.Methods.projectCommitRevision,Web.PROJECT_ID_TAG,branch.uuid, "home_viewpoint_uuid", branch.home_viewpoint_uuid??"", "last_revision_uuid", last_revision.uuid).ConfigureAwait(false);
    }
    else
    {
      (resCommitRevisionOnAPI, tmp) = await Web.RequestTryAsync(ctx,Web.Methods.projectCommitRevision,Web.PROJECT_ID_TAG,branch.uuid, "home_viewpoint_uuid", branch.home_viewpoint_uuid??"").ConfigureAwait(false);
    }
    ResultInfo res6 = resCommitRevisionOnAPI;
    Web.ResultJson? resCommitRevisionOnAPIvalue = tmp;
    if (!res6.IsOk)
    {
      resCommitRevisionOnAPIvalue?.Dispose();

      // undo step 5 revert old revision uuid
      // all file locations exist in to revision dir

      resRevisionLocal = try_transaction_commit((arg) =>
      {
        var rev=Prj4_GetLastRevision();
        if (rev is not null)
        {
          foreach (var loc in Prj4_AllLocations(null,rev,branch.uuid))
          {
            if (!string.IsNullOrEmpty(loc.revision_dir))
              loc.revision_dir=null;
          }
        }

        arg.Update(branch);
        return ResultInfo.Ok;
      });

      return res6;
    }
    

    int commit_branch_number=0;
    try
    {
      using (resCommitRevisionOnAPIvalue)
      {
        var data_commit = (vim.JsonElementExt)resCommitRevisionOnAPIvalue.Data!;
        commit_branch_number=(int)data_commit["number"];
        vim.JsonElementExt commiter_props=(vim.JsonElementExt)data_commit["author"];
        branch.author=(string)commiter_props["email"];
        string created_date=(string)data_commit["created"];
        branch.created=DateTime.Parse(created_date,System.Globalization.DateTimeFormatInfo.InvariantInfo);
      }
    }
    catch (Exception e)
    {
      Log.Write(e.ToString());
      return new ResultInfo(Result.ErrorParseResponse,null,e);
    }

    if (!string.IsNullOrEmpty(branch.branch_folder))
    {
      foreach (IContent content in all_content)
      {
        for (int i_location=content.Pathes(),i=0;i!=i_location;++i)
        {
          if (content.IsEmpty(i))
            continue;
          if (content.IsCDELinkByIndex(i))
            continue;

          string promote_file_path = content.FullLocalPathByIndex(i,branch.branch_folder);
          if (string.IsNullOrEmpty(promote_file_path))
            continue;
          if (!File.Exists(promote_file_path))
            continue;

          string common_file_path = content.FullLocalPathByIndex(i,"");
          try
          {
            if (!File.Exists(common_file_path))
            {
              try
              {
                ralveto.Utils.EnsureDirectory(common_file_path);
                File.Move(promote_file_path,common_file_path);
                continue;
              }
              catch (Exception e)
              {
                Log.Write(e.ToString());
                //if promote file collected on another disk
                File.Copy(promote_file_path,common_file_path,true);
              }
            }
          }
          catch (Exception e)
          {
            Log.Write(e.ToString());
          }
        }
      }

      try
      {
        string promote_content_path=System.IO.Path.Combine(Prj4_FolderPath(),branch.branch_folder);
        if (System.IO.Directory.Exists(promote_content_path))
          System.IO.Directory.Delete(promote_content_path,true);
      }
      catch (Exception e)
      {
        Log.Write(e.ToString());
      }

    }

    // Step 7
    // edit local db settings and location properties

    resRevisionLocal = try_transaction_commit((arg) =>
    {
      arg.Update(branch);
      return ResultInfo.Ok;
    });
    if (!resRevisionLocal.IsOk)
      return resRevisionLocal;

    return ResultInfo.Ok;
  }

  private async ST.Task<ResultInfo> userPropsCommitBeginAsync(vim.AppOp.Context ctx,vim.AppOp.IProgressReporter? pr,bool checkPermissions)
  {
    bool openned = UserProps.IsOpen;
    if (!openned)
    {
      ResultInfo res = UserProps.Open(this,null,false);
      if (!res.IsOk)
        return res;

      if (checkPermissions)
      {
        if (!IsEnable(vim.Marker.OP.OwnIssueCreateAttribute,true) && UserProps.IsChangedAttribs)
        {
          UserProps.Close();
          Log.Write($"No Right '{vim.Marker.OP.OwnIssueCreateAttribute}'");
          return new ResultInfo(Result.Forbidden);
        }
        if (!IsEnable(vim.Marker.OP.OwnIssueCreateAttribute,true) && !IsEnable(vim.Marker.OP.OwnIssueUpdateAttribute,true) && UserProps.IsChangedValues)
        {
          UserProps.Close();
          Log.Write($"No Right '{vim.Marker.OP.OwnIssueUpdateAttribute}'");
          return new ResultInfo(Result.Forbidden);
        }
      }
    }

    ralveto.db.ProjectRev? lastMainRevision = Prj4_GetLastRevision();
    if (lastMainRevision is not null)
    {
      // download user props between revisions
      ResultInfo res = await RevisionControl.requestUserPropsAsync(ctx,pr,this,lastMainRevision).ConfigureAwait(false);
      if (!res.IsOk)
      {
        if (!openned)
          UserProps.Close();
        return res;
      }
    }

    var tmp=UserPropsCommitBegin(lastMainRevision);

    if (!openned)
      UserProps.Close();

    return tmp;
  }

  private void userPropsCommitEnd(bool ok)
  {
    bool openned=UserProps.IsOpen;
    try
    {
      if (!openned && UserProps.Open(this,null,false).IsOk==false)
      {
        return;
      }

      UserPropsCommitEnd(ok);
      return;
    }
    catch (Exception e)
    {
      Log.Write(e.ToString());
      return;
    }
    finally
    {
      if (!openned)
        UserProps.Close();
    }
  }

  private async ST.Task<ResultInfo> uploadThumbnail(vim.AppOp.Context ctx,string content_file_path)
  {
    if (string.IsNullOrEmpty(content_file_path))
      return ResultInfo.Ok;

    Web.MultipartFormDataItem item1=new()
    {
      content_file_path = content_file_path,
      content_type = ralveto.Utils.MimeTypeFromExtension(Path.GetExtension(content_file_path)),
      name = "pic",
      filename = "s1",
    };
    (ResultInfo res, Web.ResultJson? result2) = await Web.RequestTryAsync(ctx,Web.Methods.screenShotUploadPreview,new List<Web.MultipartFormDataItem>(){item1},
      Web.PROJECT_ID_TAG, Params.bucketName, "title", DateTime.Now.Ticks.ToString()
      ).ConfigureAwait(false);
    result2?.Dispose();
    if (!res.IsOk)
      return res;

    (ResultInfo res2, ClouderProjectInfo header) = await GetHeaderAsync(ctx,GetProjectReference(),true).ConfigureAwait(false);
    if (res2.IsOk)
      ParamSet(ralveto.db.ProjectParamType.PreviewLink,header.PreviewLink);

    return res2;
  }

  private async ValueTask<ResultInfo> tryCommitTitle(vim.AppOp.Context ctx)
  {
    if (ParamAsBool(ralveto.db.ProjectParamType.TitleCommited))
    {
      string title=ParamAsString(ralveto.db.ProjectParamType.Title);
      (ResultInfo res, Web.ResultJson? result2) = await Web.RequestTryAsync(ctx,Web.Methods.projectEdit, Web.PROJECT_ID_TAG,
        projectReference.BucketName,"title",title).ConfigureAwait(false);
      result2?.Dispose();
      if (res.IsOk)
      {
        ParamSet(ralveto.db.ProjectParamType.TitleCommited,false);
        ClearProjectInfoCache();
      }
      else
        Log.Write($"Commit Title error: {res}");

      return res;
    }

    return ResultInfo.Ok;
  }

  private ResultInfo fillRevisionSceneStats(ref ralveto.db.ProjectRev branch)
  {
    RevisionDesc4 revDesc;
    ClouderProjectHelper.readParamsFromDesc(branch.description,out revDesc);

    revDesc.productVersion=ralveto.Utils.ProductVer;

    try
    {
      List<ralveto.Project.Cad> cads=Prj4_GetCads();
      foreach (ralveto.Project.Cad cad in cads)
      {
        if (cad.link is not null && cad.link.root is not null)
        {
          cad.link.root.traverseChilds((node) =>
          {
            if (node.stats is not null)
            {
              revDesc.sceneStats ??= new vim.SceneStats();

              revDesc.sceneStats.faces+=node.stats.faces;
              revDesc.sceneStats.meshes+=node.stats.meshes;
              revDesc.sceneStats.objects+=node.stats.objects;
            }
          },99999);
        }
      }
    }
    catch (Exception e)
    {
      Log.WriteError("Written revDesc.sceneStats",e);
    }

    ralveto.db.ProjectRev _branch=branch;
    ResultInfo resTransaction = try_transaction_commit((dbc) =>
    {
      _branch = base.updateRevisionFields(dbc,_branch,(rev) =>
        {
          rev.description=ClouderProjectHelper.writeParamsToDesc(revDesc);
          rev.uuid = Guid.NewGuid().ToString("N");
        }
      );

      return ResultInfo.Ok;
    });
    branch=_branch;
    return resTransaction;
  }

  // The rows created in this branch revision are exported by ClouderProject.ImportExport's ExportProject* helpers
  // (rows whose revision id is the branch's), the db models this tree has.
  private async ST.Task<ResultInfo> commitDb(vim.AppOp.Context ctx,vim.AppOp.IProgressReporter? pr,ralveto.db.ProjectRev branch)
  {
    ResultInfo res = ResultInfo.Ok;
    float pr_step=1.0f/4.0f;

    // contents
    List<amazon.lib.db.ContentJsonTo> contentsJson=new();

    res=try_transaction_rollback((dbc) => ExportProjectContents(dbc,branch,contentsJson));
    if (!res.IsOk)
      return res;

    if (contentsJson.Count>0)
      res=await commitListAsync(ctx,Web.Methods.projectAddContents,contentsJson,revision_uuid: branch.uuid,amazon.lib.db.ListContentJsonToContext.Default.ListContentJsonTo).ConfigureAwait(false);

    pr?.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(pr_step));
    if (!res.IsOk)
      return res;

    // documents
    List<amazon.lib.db.DocumentJsonTo> docsJson=new();

    res=try_transaction_rollback((dbc) => ExportProjectDocuments(dbc,branch,docsJson));
    if (!res.IsOk)
      return res;

    if (docsJson.Count>0)
      res=await commitListAsync(ctx,Web.Methods.projectAddDocuments,docsJson,revision_uuid: branch.uuid,amazon.lib.db.ListDocumentJsonToContext.Default.ListDocumentJsonTo).ConfigureAwait(false);

    pr?.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(pr_step*2.0f));
    if (!res.IsOk)
      return res;

    // document contents
    List<amazon.lib.db.DocumentContentJsonTo> documentContentsJson=new();

    res=try_transaction_rollback((dbc) => ExportProjectDocumentContents(dbc,branch,documentContentsJson));
    if (!res.IsOk)
      return res;

    if (documentContentsJson.Count>0)
      res=await commitListAsync(ctx,Web.Methods.projectAddDocumentContents,documentContentsJson,revision_uuid: branch.uuid,amazon.lib.db.ListDocumentContentJsonToContext.Default.ListDocumentContentJsonTo).ConfigureAwait(false);

    pr?.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(pr_step*3.0f));
    if (!res.IsOk)
      return res;

    // document parts
    List<amazon.lib.db.DocumentPartJsonTo> docPartsJson=new();

    res=try_transaction_rollback((dbc) => ExportProjectDocumentParts(dbc,branch,docPartsJson));
    if (!res.IsOk)
      return res;

    if (docPartsJson.Count>0)
      res=await commitListAsync(ctx,Web.Methods.projectAddDocumentParts,docPartsJson,revision_uuid: branch.uuid,amazon.lib.db.ListDocumentPartJsonToContext.Default.ListDocumentPartJsonTo).ConfigureAwait(false);

    pr?.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(pr_step*4.0f));
    if (!res.IsOk)
      return res;

    // document partrs contents
    List<amazon.lib.db.DocumentPartContentJsonTo> documentPartContentsJson=new();

    res=try_transaction_rollback((dbc) => ExportProjectDocumentPartContents(dbc,branch,documentPartContentsJson));
    if (!res.IsOk)
      return res;

    if (documentPartContentsJson.Count>0)
      res=await commitListAsync(ctx,Web.Methods.projectAddDocumentPartContents,documentPartContentsJson,revision_uuid: branch.uuid,amazon.lib.db.ListDocumentPartContentJsonToContext.Default.ListDocumentPartContentJsonTo).ConfigureAwait(false);

    pr?.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(1.0f));

    return res;
  }

  private async ST.Task<ResultInfo> commitListAsync<T>(vim.AppOp.Context ctx,Web.Methods method,List<T> list,string revision_uuid,System.Text.Json.Serialization.Metadata.JsonTypeInfo<List<T>> typeInfo)
  {
    const int page=100;

    int count = list.Count;
    for (int i=0;i<count;)
    {
      int page_count=count-i;
      if (page_count>page)
        page_count = page;
      List<T> page_content=new(page_count);
      for (int page_it=0;page_it!=page_count;++page_it)
        page_content.Add(list[i++]);
      string json1=System.Text.Json.JsonSerializer.Serialize(page_content,typeInfo);
      (ResultInfo res, Web.ResultJson? result) = await Web.RequestTryAsync(ctx,
        method, "data", json1, "revision_uuid", revision_uuid ).ConfigureAwait(false);
      result?.Dispose();
      if (!res.IsOk)
        return res;
    }

    return ResultInfo.Ok;
  }


  // upload - if true, will be used in put request
  // lifeTimeMinutes - allow minutes for request (hour max)
  [Obsolete("Use getPresignedUrlAsync")]
  internal string? getPresignedUrl(bool upload,string cloud_path,int lifeTimeMinutes)
  {
    vim.AppOp.Context ctx=vim.AppOp.ResourceGuard.App.NewContext("getPresignedUrl");
    (ResultInfo res,string? url)=getPresignedUrlAsync(ctx,upload,cloud_path,lifeTimeMinutes).GetAwaiter().GetResult();
    return url;
  }

  internal async ST.Task<(ResultInfo,string?)> getPresignedUrlAsync(vim.AppOp.Context ctx,bool upload,string cloud_path,int lifeTimeMinutes)
  {
    if (IsDisposed)
      return (new ResultInfo((Result)Result.Disposed,"Project disposed"),null);

    WebStorage.CredentialsProvider? provider=null;
    if (!IsLocalStorage)
    {
      (ResultInfo res, provider) = await WebStorage.CredentialsProvider.GetAsync(ctx,this).ConfigureAwait(false);
      if (!res.IsOk)
      {
        Log.Write($"getPresignedUrl: IdentificationFailed failed. Result: {res}");
        return (res, null);
      }
    }

    try
    {
      using var client = WebStorage.ClientFactory.New(this,provider);
      string url = await client.GetPreSignedUrl(upload,cloud_path,lifeTimeMinutes).ConfigureAwait(false);
      return (ResultInfo.Ok, url);
    }
    catch (Exception e)
    {
      Log.Write(e.ToString());
      return (RevisionControl.ProcessAsyncExceptionInfo(e),null);
    }
  }
}
