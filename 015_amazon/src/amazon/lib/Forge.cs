/*
 * Static client for the Forge REST API that tracks login state, fetches a bearer token from the
 * application's own server and wraps every API call with validation, authorization and retries.
 * Public Request* methods check login and project state, then pass a URL builder to requestApi,
 * which gets a token through requestToken, sends the request and retries on failure. The folder
 * queries cache successful responses in the project's cdesCache database and fall back to that
 * cache for offline, permission or login failures. Results normally go to the caller through
 * vim.MainThreadActions. Attach and detach calls go to the application server and update the
 * project's external links.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Runtime.CompilerServices;
using LitJson;
using IO = System.IO;
using SQLite;
using ralveto;
using Web = amazon.lib.Web;

namespace amazon.lib
{
  public partial class Forge
  {
    /// <summary>
    /// Service key passed to AccountManager when deleting the external connection on logout.
    /// </summary>
    public const string ExternalServiceName = "forge";

    /// <summary>
    /// Raised from setLogged only when the login state actually flips; handler exceptions are
    /// caught and logged there.
    /// </summary>
    public static event Action
      OnLoggedIn,
      OnLoggedOut;

    /// <summary>
    /// Base URL for Autodesk Forge API.
    /// </summary>
    public static string URL { get; set; } = "https://developer.api.autodesk.com/";
    /// <summary>
    /// Set only through setLogged; checkLogin turns a false value into LOGGED_OUT_FORGE before any
    /// API call is made.
    /// </summary>
    public static bool IsLoggedIn { get; private set; }

    /// <summary>
    /// Cached bearer token shared by all requests. requestToken fills it, and setLogged, attach and
    /// detach clear it so the next call fetches a fresh one.
    /// </summary>
    static string Token;

    public static string UserName { get; set; }
    public static string UserLogin { get; set; }
    /// <summary>
    /// Applies a login or logout; a call that repeats the current state does nothing, so the events
    /// fire once per real transition.
    /// </summary>
    internal static void setLogged(bool In, string name, string login)
    {
      if(IsLoggedIn == In) {
        return;
      }
      IsLoggedIn = In;
      UserName = name;
      UserLogin = login;
      // Handlers are wrapped so an exception in a subscriber is logged rather than skipping the
      // token reset below.
      try {
        if(IsLoggedIn) {
          if(OnLoggedIn != null) {
            OnLoggedIn();
          }
        } else {
          if(OnLoggedOut != null) {
            OnLoggedOut();
          }
        }
      } catch(Exception e) {
        Log.Write(e.ToString());
      }
      // Runs on both login and logout, so a token from a previous account is never reused.
      Token = null;
    }
    /// <summary>
    /// Asks the server to set the user's default region, then returns on the main thread the login
    /// page address. The address is built only when that call succeeded; otherwise the string is
    /// null.
    /// </summary>
    public static void RequestLoggedInUrl(Action<ResultInfo, string> answer)
    {
      Web.RequestTry(Web.Methods.userRegionSetDefault, (resInfo, data, CompletedSynchronously) =>
      {
        if(answer != null) {
          vim.MainThreadActions.Add(() =>
          {
            answer(resInfo, resInfo.IsOk ? Web.EvvirelDomain + Web.MakeMethodString(Web.Methods.forgeLoggedIn, true) : null);
          });
        }
      });
    }
    /// <summary>
    /// Logout is done by deleting the external service connection from the main thread; this method
    /// does not call setLogged itself.
    /// </summary>
    public static void RequestLoggedOut(Action<ResultInfo> answer)
    {
      vim.MainThreadActions.Add(() =>
      {
        AccountManager.RequestExternalServiceConnectionDelete(ExternalServiceName, answer: answer);
      });
    }
    /// <summary>
    /// Shared guard used by requestApi and the public entry points; it depends only on IsLoggedIn,
    /// not on whether a token is cached.
    /// </summary>
    static ResultInfo checkLogin()
    {
      if(IsLoggedIn == false) {
        return new ResultInfo(Result.LOGGED_OUT_FORGE, "LoggedOut Forge");
      }
      return ResultInfo.Ok;
    }
    /// <summary>
    /// Returns the cached token, or asks the server for one. A non-empty prev_token is the token
    /// that was just rejected, and it forces a server round trip even when Token is set.
    /// </summary>
    static void requestToken(string prev_token, Action<ResultInfo, string> answer)
    {
      string token = Token;
      // Discarding the cache here is what makes the token-invalid retry in requestApi actually
      // fetch a new token.
      if(string.IsNullOrEmpty(prev_token) == false) {
        token = null;
      }
      if(token != null) {
        answer(ResultInfo.Ok, token);
        return;
      }
      Web.RequestTry(Web.Methods.forgeTokenInformation, (resInfo, response, CompletedSynchronously) =>
      {
        if(resInfo.IsOk) {
          response.TryGetValue("token", out token);
          // If the server hands back the same token that was just rejected, retrying would loop,
          // so the call ends with FORGE_INVALID_TOKEN and the cache is cleared.
          if(string.Equals(token, prev_token)) {//обновили токен в сервере, но не в клиенте
            Token = null;
            answer(new ResultInfo(Result.FORGE_INVALID_TOKEN, "token invalid"), null);
            return;
          }
          // On success the token is cached for later calls; on any failure the cache is emptied
          // and the failure goes to the caller with a null or unchanged token.
          Token = token;
        } else {
          Token = null;
        }
        answer(resInfo, token);
      });
    }
    /// <summary>
    /// Core pipeline for every Forge GET. It validates the project, connectivity and login, then
    /// runs a self-referencing request delegate that gets a token, builds the arguments with
    /// makeArgs, sends them and either answers or schedules itself again. A null project passes
    /// validation, which is how hub and project listings call it. answer may be invoked on a
    /// network or thread-pool thread.
    /// </summary>
    static void requestApi(ralveto.Project project, Func<Web.SendRequestAsyncArgs, Web.SendRequestAsyncArgs> makeArgs, Action<ResultInfo, string> answer)
    {
      // Shared by every retry of this call through the closure; the token-invalid branch resets it
      // to zero.
      int retryCounter = 0;
      var res = checkProject(project);
      if(res.IsOk == false) {
        answer(res, null);
        return;
      }
      // Uses the last known connection state, so an offline client fails at once with
      // FAIL_INTERNET and sends no request.
      if(Web.LastConnected == false) {
        answer(new ResultInfo(Result.FAIL_INTERNET), null);
        return;
      }
      res = checkLogin();
      if(res.IsOk == false) {
        answer(res, null);
        return;
      }
      // Declared as null first so the lambda can refer to itself when it schedules a retry.
      Action<string> request = null;
      request = prev_token =>
      {
        requestToken(prev_token, (resInfo, token) =>
        {
          if(resInfo.IsOk) {
            var args = new Web.SendRequestAsyncArgs();
            if(makeArgs != null) {
              args = makeArgs(args);
            }
            // makeArgs may return arguments without headers; a dictionary is created so the
            // Authorization header can always be set.
            if(args.headers == null) {
              args.headers = new Dictionary<string, object>();
            }
            // keepToken is forced off and the Forge bearer token is set explicitly, whatever
            // makeArgs supplied.
            args.keepToken = false;
            args.headers["Authorization"] = "Bearer " + token;
            Web.SendRequestAsync(args, (resInfo2, response) =>
            {
              if(resInfo2.IsOk) {
                answer(resInfo2, response.ToString());
              } else {
                // Linear backoff: counter 0 gives 1 ms, 1 gives 10001 ms, 2 gives 20001 ms, and
                // any value above Web.MAX_RETRY_TIME is capped to it.
                var retryTime = retryCounter * 10 * 1000 + 1;
                if(retryTime > Web.MAX_RETRY_TIME) {
                  retryTime = Web.MAX_RETRY_TIME;
                }
                Log.Write<int, string>("RTRY {0} {1}", retryCounter + 1, response);
                // A token-invalid response restarts the cycle with the rejected token as
                // prev_token. requestToken then fetches a new one and stops with
                // FORGE_INVALID_TOKEN if the server returns the same token again.
                if(Convert.ToString(response).IndexOf("token invalid") >= 0) {
                  retryTime = 0;
                  retryCounter = 0;
                  // The retry is queued through the main-thread queue with retryTime, and the
                  // request itself runs on a thread-pool thread, so network work stays off the
                  // main thread.
                  var delayed_request = request;
                  vim.MainThreadActions.Add(() =>
                  {
                    ThreadPool.QueueUserWorkItem(_ => delayed_request(token));
                  }, retryTime);
                } else if(resInfo2.res == Result.FAIL_INTERNET) {
                  // Connectivity failures use a fixed 11000 ms interval and their own limit,
                  // Web.RETRY_FAIL_INTERNET_NUMBERS, instead of the growing backoff.
                  if(retryCounter < Web.RETRY_FAIL_INTERNET_NUMBERS) {
                    retryTime = 11000;
                    retryCounter++;
                    var delayed_request = request;
                    vim.MainThreadActions.Add(() =>
                    {
                      ThreadPool.QueueUserWorkItem(_ => delayed_request(null));
                    }, retryTime);
                  } else {
                    answer(resInfo2, response.ToString());
                  }
                } else {
                  // All other failures retry up to Web.RETRY_NUMBERS times with the backoff
                  // computed above. After that the last error and response go to the caller.
                  if(retryCounter < Web.RETRY_NUMBERS) {
                    retryCounter++;
                    var delayed_request = request;
                    vim.MainThreadActions.Add(() =>
                    {
                      ThreadPool.QueueUserWorkItem(_ => delayed_request(null));
                    }, retryTime);
                  } else {
                    answer(resInfo2, response.ToString());
                  }
                }
              }
            }, null);
          } else {
            answer(resInfo, null);
          }
        });
      };
      // A null prev_token lets the first attempt use the cached token when there is one.
      request(null);
    }

    #region Api GET
    /// <summary>
    /// Retrieves a list of hubs (accounts) which the authenticated user is a member of.
    /// Hubs are the root containers for projects or libraries.
    /// </summary>
    public static void RequestHubs(Action<ResultInfo, AnswerHubs> answer)
    {
      // Sends the result back on the main thread and skips the dispatch when the caller passed no
      // callback.
      Action<ResultInfo, AnswerHubs> doAnswer = delegate (ResultInfo resInfo, AnswerHubs answerHubs)
      {
        if(answer != null) {
          vim.MainThreadActions.Add(() =>
          {
            answer(resInfo, answerHubs);
          });
        }
      };
      var resInfo = checkLogin();
      if(resInfo.IsOk == false) {
        doAnswer(resInfo, null);
        return;
      }
      // A null project skips the project checks in requestApi, since hubs belong to the account
      // rather than to a project.
      requestApi(null, args =>
      {
        args.requestString = URL + "project/v1/hubs";
        return args;
      }, (resInfo2, response) =>
      {
        if(resInfo2.IsOk) {
          try {
            doAnswer(resInfo2, new AnswerHubs(response));
          } catch(Exception exp) {
            Log.Write("Forge.RequestHubs.Error: {0} parse response: {1}", exp.Message, response);
            doAnswer(new ResultInfo(Result.FORGE_ERROR_PARSE_RESPONSE, "Forge.RequestHubs.Error parse response", exp), null);
          }
        } else {
          doAnswer(resInfo2, null);
        }
      });
    }

    /// <summary>
    /// Retrieves a list of projects that a user has access to.
    /// Projects are located in a hub.
    /// </summary>
    public static void RequestProjects(string hub_id, Action<ResultInfo, AnswerProjects> answer)
    {
      // Unlike RequestHubs, this wrapper always queues the callback and has no null check on
      // answer.
      Action<ResultInfo, AnswerProjects> doAnswer = delegate (ResultInfo resInfo, AnswerProjects projects)
      {
        vim.MainThreadActions.Add(() =>
        {
          answer(resInfo, projects);
        });
      };
      var resInfo = checkLogin();
      if(resInfo.IsOk == false) {
        doAnswer(resInfo, null);
        return;
      }
      requestApi(null, args =>
      {
        // hub_id is inserted into the URL unchanged; this overload does not look up a default hub
        // from project links.
        args.requestString = URL + string.Format("project/v1/hubs/{0}/projects", hub_id);
        return args;
      }, (resInfo2, response) =>
      {
        if(resInfo2.IsOk) {
          try {
            doAnswer(resInfo2, new AnswerProjects(response));
          } catch(Exception exp) {
            Log.Write("Forge.RequestProjects.Error: {0} parse response: {1}", exp.Message, response);
            doAnswer(new ResultInfo(Result.FORGE_ERROR_PARSE_RESPONSE, "Forge.RequestProjects.Error parse response", exp), null);
          }
        } else {
          doAnswer(resInfo2, null);
        }
      });
    }
    #endregion

    #region Api POST (link project evvirel with bim360) 
    /// <summary>
    /// Links the current evvirel project with a bim360 project.
    /// </summary>
    public static void RequestAttachCurrentProjectToForge(Hub hub, Project project, Action<ResultInfo> answer)
    {
      // Callers of attach get the result directly, with no extra dispatch; the result is produced
      // on the main thread in either case.
      Action<ResultInfo> doAnswer = delegate (ResultInfo _resInfo)
      {
        if(answer != null) {
          answer(_resInfo);
        }
      };
      // Everything runs on the main thread because it reads and changes vim.UserInfo.Project and
      // its links.
      vim.MainThreadActions.Add(() =>
      {
        var resInfo = checkLogin();
        if(resInfo.IsOk == false) {
          doAnswer(resInfo);
          return;
        }
        // Only an enabled cloud project whose AttachUAFProject operation is allowed can be linked;
        // otherwise the result is NOT_PERMITTED and no server call is made.
        var prj = vim.UserInfo.Project;
        if(prj == null ||
           prj.IsLocal ||
           !prj.IsEnable(vim.Marker.OP.AttachUAFProject, true)) {
          doAnswer(new ResultInfo(Result.NOT_PERMITTED, null));
          return;
        }
        // The trailing arguments are key and value pairs sent to the server: the project bucket,
        // then the Forge project id, hub id, hub name and project name.
        Web.RequestTry(Web.Methods.projectAttachForge, (resInfo2, response, CompletedSynchronously) =>
        {
          vim.MainThreadActions.Add(() =>
          {
            if(resInfo2.IsOk) {
              // Links are cloned and then replaced through onExternalLinksChanged, so the project
              // sees one complete update. A project with no links gets a new set stamped with the
              // current user's email.
              var links = vim.ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
              if(links == null) {
                links = new vim.ProjectExternalLinks()
                {
                  email = vim.UserInfo.CurrentUserEMail,
                };
              }
              var fLinks = new vim.ProjectExternalLinks.Forge()
              {
                relatedIdString = project.id,
                externalCompanyName = hub.name,
                externalCompanyIdString = hub.id,
                externalProjectName = project.name
              };
              links.forge = fLinks;
              prj.onExternalLinksChanged(links);
            }
            // The token is reset after every attach attempt, success or failure, so the next Forge
            // call gets a new one from the server.
            Token = null;
            doAnswer(resInfo2);
          });
        }, Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName,
          "relatedId", project.id,
          "externalCompanyId", hub.id,
          "externalCompanyName", hub.name,
          "externalProjectName", project.name);
      });
    }
    #endregion

    #region Api DELETE (unlink project from bim360)
    /// <summary>
    /// Unlinks the current evvirel project from bim360.
    /// </summary>
    public static void RequestDetachCurrentProjectToForge(Action<ResultInfo> answer)
    {
      // Passes the result straight through, since the whole operation already runs on the main
      // thread.
      Action<ResultInfo> doAnswer = delegate (ResultInfo _resInfo)
      {
        if(answer != null) {
          answer(_resInfo);
        }
      };
      // Same structure as attach, except there is no login check and the server call carries only
      // the project bucket.
      vim.MainThreadActions.Add(() =>
      {
        var prj = vim.UserInfo.Project;
        if(prj == null ||
           prj.IsLocal ||
           !prj.IsEnable(vim.Marker.OP.DetachUAFProject, true)) {
          doAnswer(new ResultInfo(Result.NOT_PERMITTED, null));
          return;
        }
        Web.RequestTry(Web.Methods.projectDetachForge, (resInfo, response, CompletedSynchronously) =>
        {
          vim.MainThreadActions.Add(() =>
          {
            if(resInfo.IsOk) {
              var links = vim.ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
              if(links == null) {
                links = new vim.ProjectExternalLinks()
                {
                  email = vim.UserInfo.CurrentUserEMail,
                };
              }
              // Clearing only the forge entry keeps every other link in the cloned set intact.
              links.forge = null;
              prj.onExternalLinksChanged(links);
            }
            Token = null;
            doAnswer(resInfo);
          });
        }, Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName);
      });
    }
    #endregion

		/// <summary>
		/// Stricter than checkProject: a null project fails here, so cache reads and writes only
		/// happen when there is a real open cloud project.
		/// </summary>
		static bool isProjectOk(ralveto.Project project)
		{
			return project != null && project.IsDisposed == false && !project.IsLocal;
		}
    /// <summary>
    /// Failure kinds for which stale cached data is still handed back. The caller still gets the
    /// failing ResultInfo together with the cached object.
    /// </summary>
    static bool useCache(ResultInfo resInfo)
    {
      return (
        resInfo.res == Result.FAIL_INTERNET ||
        resInfo.res == Result.NOT_IDENTIFIED_USER ||
        resInfo.res == Result.NOT_PERMITTED ||
        resInfo.res == Result.LOGGED_OUT_FORGE
        );
    }

		/// <summary>
		/// Null counts as OK so calls without a project can proceed; only a disposed or local
		/// project is rejected.
		/// </summary>
		static ResultInfo checkProject(ralveto.Project project)
		{
			if(project != null) {
				if(project.IsDisposed == true) {
					return new ResultInfo(Result.NO_CLOUD_PROJECT, "Project disposed");
				}
				if(project.IsLocal) {
					return new ResultInfo(Result.NO_CLOUD_PROJECT, "Not cloud project");
				}
			}
			return ResultInfo.Ok;
		}

    /// <summary>
    /// Fills an empty hub_id from the project's stored Forge link. It fails with NOT_PERMITTED when
    /// the project has no such link, and leaves the value empty when project is null.
    /// </summary>
    static ResultInfo checkHubId(ralveto.Project project, ref string hub_id)
    {
      if(string.IsNullOrEmpty(hub_id) && project != null) {
        var externalLinks = project.Params.ExternalLinks;
        if(externalLinks == null || externalLinks.forge == null || externalLinks.forge.externalCompanyIdString == null) {
          return new ResultInfo(Result.NOT_PERMITTED, "Not exist forge link");
        }
        hub_id = externalLinks.forge.externalCompanyIdString;
      }
      return ResultInfo.Ok;
    }

    /// <summary>
    /// Like checkHubId but for the Forge project id; it also rejects disposed or local projects
    /// before reading their links.
    /// </summary>
    static ResultInfo checkProjectId(ralveto.Project project, ref string project_id)
    {
      if(string.IsNullOrEmpty(project_id) && project != null) {
				var resInfo = checkProject(project);
				if(resInfo.IsOk == false) {
					return resInfo;
				}
				var externalLinks = project.Params.ExternalLinks;
				if(externalLinks == null || externalLinks.forge == null || externalLinks.forge.relatedIdString == null) {
          return new ResultInfo(Result.NOT_PERMITTED, "Not exist forge link");
        }
        project_id = externalLinks.forge.relatedIdString;
      }
      return ResultInfo.Ok;
    }

    #region Api GET

    /// <summary>
    /// Retrieves the top level folders from the root folder of the project.
    /// </summary>
    public static void RequestTopFolders(ralveto.Project project, Action<ralveto.Project, ResultInfo, AnswerTopFolders> answer, bool answerToMainThread = true, bool from_cache = false)
    {
      // Passing null ids makes the full overload take both ids from the project's stored Forge
      // link.
      RequestTopFolders(project, null, null, answer, answerToMainThread, from_cache);
    }
    /// <summary>
    /// Fetches a project's top folders, or reads them from the cache when from_cache is set. The
    /// cache row key is the resolved hub_id and project_id, so the ids must be resolved before any
    /// cache access.
    /// </summary>
    public static void RequestTopFolders(ralveto.Project project, string hub_id, string project_id, Action<ralveto.Project, ResultInfo, AnswerTopFolders> answer, bool answerToMainThread = true, bool from_cache = false)
    {
      // Single exit point for every outcome. For a live call on a valid project it first upserts a
      // successful result into the cache, or replaces the result with the cached copy on a
      // cacheable failure, then dispatches to the caller.
      Action<ResultInfo, AnswerTopFolders> doAnswer = (ResultInfo resInfo, AnswerTopFolders topFolders) =>
      {
        // from_cache is excluded so a cache read never writes itself back and never falls back a
        // second time.
        if(isProjectOk(project) && !from_cache) {
          if(resInfo.IsOk) {
            var cdesCache = project.cdesCache;
            cdesCache.try_transaction_commit(dbc=>
						{
							// Upsert: the row for this hub and project pair is updated in place if
							// found, otherwise inserted, so there is at most one row per pair from
							// this code.
							string s = topFolders.ToJson();
							var cache_row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row => row.hub_id == hub_id && row.project_id == project_id).FirstOrDefault();
							if(cache_row != null) {
								cache_row.body = s;
								cache_row.updated_at = DateTime.UtcNow;
								dbc.Update(cache_row);
							} else {
								cache_row = new ralveto.Project.CDEsCache.forgeTopFolders() { hub_id = hub_id, project_id = project_id, body = s, updated_at = DateTime.UtcNow };
								dbc.Insert(cache_row);
							}
							return ResultInfo.Ok;
						});
          } else if(useCache(resInfo)) {
						// The read goes through try_transaction_rollback, so nothing is persisted;
						// an empty or missing body leaves topFolders as null.
						var cdesCache = project.cdesCache;
						cdesCache.try_transaction_rollback(dbc=>
						{
							var cache_row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row => row.hub_id == hub_id && row.project_id == project_id).FirstOrDefault();
							if(cache_row != null && !string.IsNullOrEmpty(cache_row.body)) {
								topFolders = new AnswerTopFolders(cache_row.body);
							}
							return ResultInfo.Ok;
						});
          }
        }
        // answerToMainThread false delivers on the calling thread, which may be a network or
        // thread-pool thread.
        if(answer != null) {
          if(answerToMainThread) {
            vim.MainThreadActions.Add(() =>
            {
              answer(project, resInfo, topFolders);
            });
          } else {
            answer(project, resInfo, topFolders);
          }
        }
      };
      // Validation order matters: ids are resolved from project links only after the project
      // itself is known to be usable.
      var res = checkProject(project);
      if(res.IsOk == false) {
        doAnswer(res, null);
        return;
      }
			res = checkHubId(project, ref hub_id);
			if(res.IsOk == false) {
        doAnswer(res, null);
        return;
      }
      res = checkProjectId(project, ref project_id);
      if(res.IsOk == false) {
        doAnswer(res, null);
        return;
      }
      // A cache read needs a real project for its database, so null is rejected here even though
      // checkProject allowed it.
      if(from_cache) {
        if(project == null) {
          doAnswer(new ResultInfo(Result.NO_CLOUD_PROJECT, "Not cloud project"), null);
          return;
        }
        AnswerTopFolders topFolders = null;
        var cdesCache = project.cdesCache;
        res = cdesCache.try_transaction_rollback(dbc=>
        {
          var row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(it => it.hub_id == hub_id && it.project_id == project_id).FirstOrDefault();
          if(row != null && !string.IsNullOrEmpty(row.body)) {
            topFolders = new AnswerTopFolders(row.body);
          }
          return ResultInfo.Ok;
        });
        // The result of the cache transaction is reported even when no row was found, so callers
        // can get OK with null data.
        doAnswer(res, topFolders);
        return;
      }
      // Ids are captured after resolution, so the URL and any cache write use the same values.
      requestApi(project, args =>
      {
        args.requestString = URL + string.Format("project/v1/hubs/{0}/projects/{1}/topFolders", hub_id, project_id);
        return args;
      }, (resInfo, response) =>
      {
        if(resInfo.IsOk) {
          try {
            var topFolders = new AnswerTopFolders(response);
            doAnswer(resInfo, topFolders);
          } catch(Exception exp) {
            Log.Write("Forge.RequestTopFolders.Error: {0} parse response: {1}", exp.Message, response);
            doAnswer(new ResultInfo(Result.FORGE_ERROR_PARSE_RESPONSE, "Forge.RequestTopFolders.Error parse response", exp), null);
          }
        } else {
          doAnswer(resInfo, null);
        }
      });
    }

    /// <summary>
    /// Retrieves information about a specified folder.
    /// </summary>
    public static void RequestFolderInfo(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = true, bool from_cache = false)
    {
      // Uses a null project_id so the full overload takes it from the project's Forge link.
      RequestFolderInfo(project, null, folder_id, answer, answerToMainThread, from_cache);
    }
    /// <summary>
    /// Same cache and fetch flow as RequestTopFolders, but keyed by project_id and folder_id and
    /// with no hub id. folder_id is never resolved and is used as given.
    /// </summary>
    public static void RequestFolderInfo(ralveto.Project project, string project_id, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = true, bool from_cache = false)
    {
      Action<ResultInfo, AnswerFolderInfo> doAnswer = (ResultInfo resInfo, AnswerFolderInfo folder) =>
      {
        // Writes a successful result to the forgeFolderInfo table, or on a cacheable failure
        // replaces the null result with the cached copy while keeping the failing status.
        if(isProjectOk(project) && !from_cache) {
          if(resInfo.IsOk) {
            var cdesCache = project.cdesCache;
            cdesCache.try_transaction_commit(dbc =>
            {
              string s = folder.ToJson();
              var cache_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
              if(cache_row != null) {
                cache_row.body = s;
                cache_row.updated_at = DateTime.UtcNow;
                dbc.Update(cache_row);
              } else {
                cache_row = new ralveto.Project.CDEsCache.forgeFolderInfo() { project_id = project_id, folder_id = folder_id, body = s, updated_at = DateTime.UtcNow };
                dbc.Insert(cache_row);
              }
              return ResultInfo.Ok;
            });
          } else if(useCache(resInfo)) {
            var cdesCache = project.cdesCache;
            cdesCache.try_transaction_rollback(dbc =>
            {
              var cache_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
              if(cache_row != null && !string.IsNullOrEmpty(cache_row.body)) {
                folder = new AnswerFolderInfo(cache_row.body);
              }
              return ResultInfo.Ok;
            });
          }
        }
        if(answer != null) {
          if(answerToMainThread) {
            vim.MainThreadActions.Add(() =>
            {
              answer(project, resInfo, folder);
            });
          } else {
            answer(project, resInfo, folder);
          }
        }
      };
      var res = checkProject(project);
      if(res.IsOk == false) {
        doAnswer(res, null);
        return;
      }
      res = checkProjectId(project, ref project_id);
      if(res.IsOk == false) {
        doAnswer(res, null);
        return;
      }
      // Cache-only path: one rollback transaction reads the row, and a missing row gives a null
      // folder with the transaction's status.
      if(from_cache) {
        if(project == null) {
          doAnswer(new ResultInfo(Result.NO_CLOUD_PROJECT, "Not cloud project"), null);
          return;
        }
        AnswerFolderInfo folder = null;
        var cdesCache = project.cdesCache;
        res = cdesCache.try_transaction_rollback(dbc =>
        {
          var row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(it => it.project_id == project_id && it.folder_id == folder_id).FirstOrDefault();
          if(row != null && !string.IsNullOrEmpty(row.body)) {
            folder = new AnswerFolderInfo(row.body);
          }
          return ResultInfo.Ok;
        });
        doAnswer(res, folder);
        return;
      }
      // One request per call; folder info is not paged.
      requestApi(project, args =>
      {
        args.requestString = URL + string.Format("data/v1/projects/{0}/folders/{1}", project_id, folder_id);
        return args;
      }, (resInfo, response) =>
      {
        if(resInfo.IsOk) {
          try {
            var folder = new AnswerFolderInfo(response);
            doAnswer(resInfo, folder);
          } catch(Exception exp) {
            Log.Write("Forge.RequestFolderInfo.Error: {0} parse response: {1}", exp.Message, response);
            doAnswer(new ResultInfo(Result.FORGE_ERROR_PARSE_RESPONSE, "Forge.RequestFolderInfo.Error parse response", exp), null);
          }
        } else {
          doAnswer(resInfo, null);
        }
      });
    }

    /// <summary>
    /// Retrieves the content of a specified folder.
    /// </summary>
    public static void RequestFolderContents(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false)
    {
      // Uses a null project_id so the full overload takes it from the project's Forge link.
      RequestFolderContents(project, null, folder_id, answer, answerToMainThread, from_cache);
    }
    /// <summary>
    /// Lists a folder's contents across all pages and caches the combined result as one row per
    /// project and folder.
    /// </summary>
    public static void RequestFolderContents(ralveto.Project project, string project_id, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false)
    {
      Action<ResultInfo, AnswerFolderContents> doAnswer = (ResultInfo resInfo, AnswerFolderContents folder) =>
      {
        if(isProjectOk(project) && !from_cache) {
          if(resInfo.IsOk) {
            var cdesCache = project.cdesCache;
            cdesCache.try_transaction_commit(dbc =>
            {
              string s = folder.ToJson();
              var cache_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
              if(cache_row != null) {
                cache_row.body = s;
                cache_row.updated_at = DateTime.UtcNow;
                dbc.Update(cache_row);
              } else {
                cache_row = new ralveto.Project.CDEsCache.forgeFolderContents() { project_id = project_id, folder_id = folder_id, body = s, updated_at = DateTime.UtcNow };
                dbc.Insert(cache_row);
              }
              return ResultInfo.Ok;
            });
          } else if(useCache(resInfo)) {
            var cdesCache = project.cdesCache;
            cdesCache.try_transaction_rollback(dbc =>
            {
              var cache_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
              if(cache_row != null && !string.IsNullOrEmpty(cache_row.body)) {
                // Cached bodies hold the merged pages, so the fallback returns the whole listing
                // from the last success.
                folder = new AnswerFolderContents(cache_row.body, false);
              }
              return ResultInfo.Ok;
            });
          }
        }
        if(answer != null) {
          if(answerToMainThread) {
            vim.MainThreadActions.Add(() =>
            {
              answer(project, resInfo, folder);
            });
          } else {
            answer(project, resInfo, folder);
          }
        }
      };
			var res = checkProject(project);
			if(res.IsOk == false) {
        doAnswer(res, null);
        return;
      }
      res = checkProjectId(project, ref project_id);
      if(res.IsOk == false) {
        doAnswer(res, null);
        return;
      }
			if(from_cache) {
				if(project == null) {
					doAnswer(new ResultInfo(Result.NO_CLOUD_PROJECT, "Not cloud project"), null);
					return;
				}
				AnswerFolderContents folder = null;
				var cdesCache = project.cdesCache;
				res = cdesCache.try_transaction_rollback(dbc =>
				{
					var row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(it => it.project_id == project_id && it.folder_id == folder_id).FirstOrDefault();
					if(row != null && !string.IsNullOrEmpty(row.body)) {
						folder = new AnswerFolderContents(row.body, false);
					}
					return ResultInfo.Ok;
				});
				doAnswer(res, folder);
				return;
			}
			// Recursive pager: each page request calls step again from its callback until the
			// server stops returning a next link.
			Action<AnswerFolderContents, long> step = null;
      step = (collection, page_number) =>
      {
        requestApi(project, args =>
        {
          // Page numbers start at 0 with a fixed size of 100; if the server reports a next link
          // after pages 0 and 1 but not after page 2, three requests are made and all are merged.
          args.requestString = URL + string.Format("data/v1/projects/{0}/folders/{1}/contents?page[number]={2}&page[limit]={3}", project_id, folder_id, page_number, 100);
          return args;
        }, (resInfo, response) =>
        {
          if(resInfo.IsOk) {
            try {
              var folder = new AnswerFolderContents(response, false);
              // The first page becomes the accumulator and later pages are appended to it in
              // request order.
              if(collection == null) {
                collection = folder;
              } else {
                collection.Append(folder);
              }
              // A missing links.next ends the paging and delivers the whole collection. A response
              // without a links object throws and is reported as FORGE_ERROR_PARSE_RESPONSE.
              if(folder.json["links"]["next"] == null) {
                doAnswer(resInfo, collection);
              } else {
                step(collection, page_number + 1);
              }
            } catch(Exception exp) {
              Log.Write("Forge.RequestFolderContents.Error: {0} parse response: {1}", exp.Message, response);
              doAnswer(new ResultInfo(Result.FORGE_ERROR_PARSE_RESPONSE, "Forge.RequestFolderContents.Error parse response", exp), null);
            }
          } else {
            // A failure on any page discards the pages gathered so far; doAnswer may still fill in
            // the cached listing when the failure kind allows it.
            doAnswer(resInfo, null);
          }
        });
      };
      step(null, 0);
    }

    /// <summary>
    /// Retrieves the content of a specified folder and info of this folder.
    /// </summary>
    public static void RequestFolderInfoAndContents(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false)
    {
      // Passes a null project_id, so the project id comes from the project's Forge link as in the
      // other single-id overloads.
      RequestFolderInfoAndContents(project, null, folder_id, answer, answerToMainThread, from_cache);
    }
    #endregion
  }
}
