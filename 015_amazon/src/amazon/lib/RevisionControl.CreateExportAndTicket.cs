/*
 * Creates new local or cloud projects in a uniquely named subfolder of the working folder and
 * converts cloud projects to local. It also packages a project together with the viewer runtime
 * into a zip, raises the current-user session events, and builds login tickets, including the
 * two-factor step. CreateProjectAsync first calls createProjectFolder, then opens the project
 * file, initialises the first revision and selects it; a cloud project is also committed. Any
 * failure after the folder exists rolls everything back through deleteProject. exportToEXE works
 * inside a temporary folder that deleteTmp removes after copy failures, exceptions and
 * compression. CreateTicket and parseAnswerAuthRequest both set vim.UserInfo.CurrentUser, which is
 * shared state; CreateTicket then fires the login events.
 */
namespace amazon.lib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using ralveto;
    using ralveto.db;
    using vim;
    using vim.AppOp;

    public static partial class RevisionControl
    {
        /// <summary>
        /// Builds a folder name from the project name that is unique inside the working folder,
        /// then creates that directory. Exceptions are logged and returned as an UNKNOWN result
        /// rather than thrown, so callers should use folder_name only when the result is Ok.
        /// </summary>
        private static ResultInfo createProjectFolder(string name, out string folder_name)
        {
            // An out parameter must be assigned on every path, including the catch path, so it is
            // set before anything can throw.
            folder_name = null;
            try
            {
                // The "P_" prefix is added before the length cap below, so it counts toward the 32
                // characters.
                folder_name = "P_" + ralveto.Utils.GetValidFileName(ref name);
                if (folder_name.Length > 32)
                {
                    // Cutting at 32 characters can end the name on a space, which the TrimEnd on
                    // the next step removes.
                    folder_name = folder_name.Substring(0, 32);
                }
                folder_name = folder_name.TrimEnd();
                // On a clash, numbered suffixes are tried from 01 upward until a free name is
                // found: if "P_Test" exists, "P_Test_01" is tried, then "P_Test_02". The suffix is
                // added after truncation, so the final name can be longer than 32 characters.
                if (System.IO.Directory.Exists(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name)))
                {
                    int index = 1;
                    while (true)
                    {
                        // D2 pads to at least two digits, so index 1 gives "_01" and index 100
                        // gives "_100". The index is incremented after it has been formatted.
                        string candidate = $"{folder_name}_{index++:D2}";
                        if (!System.IO.Directory.Exists(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, candidate)))
                        {
                            folder_name = candidate;
                            break;
                        }
                    }
                }
                string path = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name);
                System.IO.Directory.CreateDirectory(path);
                return ResultInfo.Ok;
            }
            catch (System.Exception exception)
            {
                Log.Write(exception.ToString());
                return new ResultInfo(Result.UNKNOWN, "Don't create project cache folder", exception);
            }
        }

        /// <summary>
        /// Создает облачный или локальный проект, в зависимости от prms.is_cloud
        /// </summary>
        /// <returns_else>Результат и проект</returns_else>
        public static async Task<(ResultInfo, Project)> CreateProjectAsync(Context ctx, CreateProjectParams prms)
        {
            // rt_project is captured by the local deleteProject, so every failure path can release
            // whatever has been opened so far.
            Project rt_project = null;
            ResultInfo resInfo = ResultInfo.Ok;

            // An empty name is rejected before any folder is created, so there is nothing to roll
            // back.
            if (string.IsNullOrEmpty(prms.name))
            {
                return (new ResultInfo(Result.WRONG_DATA, "Project name is empty"), null);
            }

            string folder_name = null;
            // From here on, each failure path calls deleteProject, which removes the folder
            // created by this call.
            resInfo = createProjectFolder(prms.name, out folder_name);
            if (!resInfo.IsOk)
            {
                return (resInfo, null);
            }
            string folder_path = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name);

            // Rolls back a partial creation: disposes the project if one was opened, clears the
            // reference, then deletes the folder recursively. The delete is not inside a try, so
            // if it fails, that exception leaves CreateProjectAsync.
            void deleteProject()
            {
                rt_project?.Dispose();
                rt_project = null;
                System.IO.Directory.Delete(folder_path, true);
            }

            if (prms.is_cloud)
            {
                // For a cloud project the user capabilities are refreshed first; if that fails,
                // the folder that was just created is still removed.
                resInfo = await WaitUpdateUserCapsInfoAsync(ctx).ConfigureAwait(false);
                if (!resInfo.IsOk)
                {
                    deleteProject();
                    return (resInfo, null);
                }

                try
                {
                    // The reference path comes from the folder name chosen above, not from the
                    // display name in prms.name.
                    string ref_path = ProjectReference.MakeFilePath(folder_name);

                    rt_project = ClouderProject.OpenOrCreate(ref_path, null);
                }
                catch (Exception exception)
                {
                    Log.Write(exception.ToString());
                    deleteProject();
                    return (ResultInfo.FromException(exception), null);
                }

                // The cloud branch passes the shared location path and the license. A null
                // revision is reported as DB_ERROR and rolled back.
                ProjectRev rev = rt_project.initProjectV4(prms.name, prms.shared_location_path, prms.license);

                if (rev == null)
                {
                    deleteProject();
                    return (new ResultInfo(Result.DB_ERROR), null);
                }
                // The new revision is made current and its local parameters are loaded before the
                // first commit; the local branch does the same two steps in the same order.
                rt_project.SelectRevisonById(rev.id, false);
                rt_project.GetRevisionParamsLocal(null);

                // The initial state is committed with the license id as a string. If the commit
                // fails, the local copy is deleted too, so the working folder keeps no project
                // that failed its first commit.
                resInfo = await CommitAsync(ctx, null, true, rt_project as ClouderProject, prms.license.id.ToString(), true).ConfigureAwait(false);
                if (!resInfo.IsOk)
                {
                    deleteProject();
                    return (resInfo, null);
                }
            }
            else
            {
                try
                {
                    string ref_path = ProjectReference.MakeFilePath(folder_name);
                    rt_project = Project.OpenOrCreate(ref_path, null);
                }
                catch (Exception exception)
                {
                    Log.Write(exception.ToString());
                    deleteProject();
                    return (ResultInfo.FromException(exception, null), null);
                }

                // A local project gets no shared location and the default license value.
                ProjectRev rev = rt_project.initProjectV4(prms.name, null, default);
                if (rev == null)
                {
                    deleteProject();
                    return (new ResultInfo(Result.DB_ERROR), null);
                }
                rt_project.SelectRevisonById(rev.id, false);
                rt_project.GetRevisionParamsLocal(null);
            }

            // This line is reached only after every step has succeeded, so resInfo is Ok here and
            // the caller takes over the open project, including disposing it.
            return (resInfo, rt_project);
        }

        /// <summary>
        /// Callback form of CreateProjectAsync: runs on the thread pool with Context.Unsafe and
        /// calls answer from that task once creation finishes, passing the result and the project.
        /// </summary>
        [Obsolete("Use CreateProjectAsync")]
        public static void Prj4_RequestCreateProject(CreateProjectParams prms, Action<ResultInfo, Project> answer,
            bool answerInMainThread = true)
        {
            Task.Run(async delegate ()
            {
                var _res = await CreateProjectAsync(vim.AppOp.Context.Unsafe, prms).ConfigureAwait(false);
                answer?.Invoke(_res.Item1, _res.Item2);
            });
        }

        /// <summary>
        /// Detaches viewer project from cloud (converts project from cloud to local) and removes from projects list
        /// </summary>
        public static ResultInfo DetachFromCloud(ProjectReference item)
        {
            // Keeps the title-change flag on, passes an empty title and leaves the cache options
            // at their defaults.
            return DetachFromCloud(item, true, string.Empty);
        }

        /// <summary>
        /// Detaches viewer project from cloud (converts project from cloud to local) and removes from projects list
        /// </summary>
        public static ResultInfo DetachFromCloud(ProjectReference item, bool doesChangeTitle,
            string title = null, bool clear_cloud_cache = true, bool preserveItemsFromCache = false)
        {
            return Try(delegate ()
            {
                // The project is opened only for the conversion; the using block closes it before
                // the projects list and the reference are updated.
                using (Project project = Project.Open(item.FilePath))
                {
                    // A cleared project is refused with HAS_CHANGES_CANT_CONVERT, and the caller
                    // has to update it first.
                    if (project.IsCleared)
                    {
                        return new ResultInfo(Result.HAS_CHANGES_CANT_CONVERT, "Project cleared. Needs Update");
                    }

                    clear_cloud_cache = false;
                    // Here -1 is passed straight to CloudToLocal, whereas ConvertToLocal replaces
                    // -1 with the current revision number before making the same call.
                    ResultInfo result = project.CloudToLocal(-1);
                    if (result.IsOk)
                    {
                        // Cache garbage collection runs only after a successful conversion; a
                        // failed conversion returns its own result unchanged.
                        project.CacheGC();
                    }
                    else
                    {
                        return result;
                    }
                }

                if (clear_cloud_cache)
                {
                    DeleteCaches(item);
                }
                // The projects list and the reference itself are changed only after the project
                // has been closed and converted successfully.
                projectsListDoDetachFromCloud(item);
                item.DetachFromCloud();
                return ResultInfo.Ok;
            }, "DetachFromCloud");
        }

        /// <summary>
        /// Asks the server to delete a device, sending deviceId under the project-uuid tag. Only
        /// the status is returned, and the JSON response is disposed if one came back.
        /// </summary>
        public static async Task<ResultInfo> RequestDeviceDeleteAsync(Context ctx, string deviceId)
        {
            var (resInfo, resJson) = await Web.RequestTryAsync(ctx, Web.Methods.deviceDelete,
                Web.PROJECT_UUID_TAG, deviceId).ConfigureAwait(false);
            resJson?.Dispose();
            return resInfo;
        }

        /// <summary>
        /// Converts an open project to local at the given revision, then removes its ".cde" cache
        /// folder and converts the user properties. Each step runs only if the one before it
        /// succeeded, and the last result that ran is returned.
        /// </summary>
        public static ResultInfo ConvertToLocal(Project project, int revision)
        {
            // -1 stands for the current revision: if currentProjectRev.number is 7, the conversion
            // uses revision 7.
            if (revision == -1)
            {
                revision = project.currentProjectRev.number;
            }

            ResultInfo resInfo;
            using (new ralveto.Utils.LogStopwatch("TaskDublicate: convert db"))
            {
                resInfo = project.CloudToLocal(revision);
            }
            if (resInfo.IsOk)
            {
                // The cache is closed before its folder is deleted. A failed delete is ignored and
                // does not change the result.
                project.cdesCache.Close();
                try
                {
                    Directory.Delete(Path.Combine(project.Prj4_FolderPath(), ".cde"), true);
                }
                catch { }

                // User properties are converted only if opening them against the project succeeds.
                resInfo = project.UserProps.Open(project);
                if (resInfo.IsOk)
                {
                    resInfo = project.UserProps.CloudToLocal();
                }
            }

            return resInfo;
        }

        #region exportToEXE
        /// <summary>
        /// Builds a self-contained viewer package in four steps: copy the viewer runtime into a new
        /// temporary folder, copy the project files into its StreamingAssets, point viewer.config
        /// at the bundled project, and zip the folder to zipPath. Cancellation is checked after
        /// each copy step.
        /// </summary>
        static ResultInfo exportToEXE(Context ctx, IProgressReporter pr, ProjectReference projectReference, string zipPath, bool forOSX)
        {
            string name = null;
            string dirInContent = null;
            string pathLocationBin = null;
            string pathTemp7z = null;

            // Cancellation is turned into a USER_CANCEL result instead of an exception.
            ResultInfo checkCancel()
            {
                if (ctx.CancellationToken.IsCancellationRequested)
                {
                    Log.Write("ExportToEXE: canceled");
                    return new ResultInfo(Result.USER_CANCEL);
                }
                return ResultInfo.Ok;
            }

            // Cancellation takes priority: once it has been requested, USER_CANCEL is returned
            // even when res holds a different error. Other failures are logged and passed through
            // unchanged.
            ResultInfo checkResult(ResultInfo res)
            {
                var resCancel = checkCancel();
                if (!resCancel.IsOk)
                {
                    return resCancel;
                }
                if (!res.IsOk)
                {
                    Log.Write("ExportToEXE: result " + res.ToString());
                }
                return res;
            }

            // Errors while deleting are swallowed, including when pathTemp7z is still null, so
            // cleanup never replaces the result being returned.
            void deleteTmp()
            {
                try
                {
                    Directory.Delete(pathTemp7z, true);
                }
                catch { }
            }

            string path7z = null;
            string pathAssets = null;
            string pathConifg = null;

            try
            {
                // Progress goes to 0, then 0.1 after the runtime copy, 0.1–0.5 through a child
                // reporter weighted 0.4 during the project copy, 0.5 afterwards, and 1 after
                // zipping.
                pr?.Report(new ProgressReporterCmd().SetProgress(0));

                Log.Write("ExportToEXE: " + zipPath);

                // The install location is read from the current-user registry hive first and from
                // the local-machine hive as a fallback. Without it, neither the runtime DLLs nor
                // the macOS template can be found.
                pathLocationBin = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, "Software\\Evvirel SA\\Beldelin\\Service", "LocationBin");
                if (string.IsNullOrEmpty(pathLocationBin))
                {
                    pathLocationBin = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, "Software\\Evvirel SA\\Beldelin\\Service", "LocationBin");
                }
                if (string.IsNullOrEmpty(pathLocationBin))
                {
                    return new ResultInfo(Result.UNKNOWN, "Location Bin not found");
                }

                // GetTempFileName creates an empty file with a unique name; deleting that file and
                // creating a directory at the same path gives a unique, empty temporary folder.
                string pathTemp = System.IO.Path.GetTempFileName();
                File.Delete(pathTemp);
                Directory.CreateDirectory(pathTemp);

                pathTemp7z = pathTemp;

                if (forOSX)
                {
                    // On macOS the archive holds one top-level folder named after the zip file
                    // without ".zip": "Model.ZIP" gives "Model". Because the test is index > 0, a
                    // name that is just ".zip" is kept whole.
                    name = System.IO.Path.GetFileName(zipPath);
                    int index = name.LastIndexOf(".zip", System.StringComparison.InvariantCultureIgnoreCase);
                    if (index > 0)
                    {
                        name = name.Substring(0, index);
                    }
                    path7z = Path.Combine(pathTemp7z, name);
                    // The macOS runtime comes from a template under the install location; on
                    // Windows the installed viewer's own folder is copied.
                    dirInContent = Path.Combine(pathLocationBin, "templates/mac");
                }
                else
                {
                    var pathViewer = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, "Software\\Evvirel SA\\Beldelin\\Viewer", "Location");
                    if (string.IsNullOrEmpty(pathViewer))
                    {
                        pathViewer = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, "Software\\Evvirel SA\\Beldelin\\Viewer", "Location");
                    }
                    if (string.IsNullOrEmpty(pathViewer))
                    {
                        return new ResultInfo(Result.UNKNOWN, "Viewer not found");
                    }
                    // The registry value points to the viewer file itself, so its directory is
                    // what gets copied.
                    dirInContent = Path.GetDirectoryName(pathViewer);
                }

                Log.Write("ExportToEXE: copy runtime");
                // rt is the runtime root: the named subfolder on macOS, the temporary root itself
                // on Windows.
                var rt = forOSX ? path7z : pathTemp7z;
                var resCopy = ralveto.Utils.DirectoryCopy(dirInContent, rt, true);

                resCopy = checkResult(resCopy);
                if (!resCopy.IsOk)
                {
                    deleteTmp();
                    return resCopy;
                }

                if (forOSX)
                {
                    pathAssets = Path.Combine(rt, @"Contents\Resources\Data\StreamingAssets");
                }
                else
                {
                    try
                    {
                        // Removes any scene.vimproj that came with the copied viewer; if it is
                        // missing, the delete error is ignored.
                        Directory.Delete(Path.Combine(rt, "Beldelin_Data", "StreamingAssets", "scene.vimproj"), true);
                    }
                    catch { }
                    // The three C++ runtime DLLs are placed next to the viewer at the temporary
                    // root. File.Copy throws if a source is missing, and the outer catch cleans
                    // up.
                    File.Copy(Path.Combine(pathLocationBin, "msvcp140.dll"), Path.Combine(pathTemp, "msvcp140.dll"));
                    File.Copy(Path.Combine(pathLocationBin, "vcruntime140.dll"), Path.Combine(pathTemp, "vcruntime140.dll"));
                    File.Copy(Path.Combine(pathLocationBin, "vcruntime140_1.dll"), Path.Combine(pathTemp, "vcruntime140_1.dll"));
                    pathAssets = Path.Combine(rt, "Beldelin_Data", "StreamingAssets");
                }
                pr?.Report(new ProgressReporterCmd().SetProgress(0.1f));

                // Clash data is left out of the exported copy; both sets compare names without
                // regard to case.
                var excludeDir = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                {
                    ".clashes",
                };
                var excludeFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                {
                    "clashes.db",
                };

                Log.Write("ExportToEXE: copy project");
                // Copies the project's folder in the working folder to a "Project" folder inside
                // StreamingAssets, skipping the excluded names, with cancellation through ctx.
                resCopy = ralveto.Utils.DirectoryCopy(ctx, pr?.CreateChild(0.4f),
                    Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, projectReference.FolderName), Path.Combine(pathAssets, "Project"),
                    true, excludeDir, excludeFiles);

                resCopy = checkResult(resCopy);
                if (!resCopy.IsOk)
                {
                    deleteTmp();
                    return resCopy;
                }

                pr?.Report(new ProgressReporterCmd().SetProgress(0.5f));

                if (forOSX)
                {
                    pathConifg = Path.Combine(rt, @"Contents\Resources\Data\StreamingAssets\viewer.config");
                }
                else
                {
                    pathConifg = Path.Combine(rt, "Beldelin_Data", "StreamingAssets", "viewer.config");
                }

                string fileContent = string.Empty;
                using (StreamReader sr = new StreamReader(pathConifg))
                {
                    fileContent = sr.ReadToEnd();
                }

                // The config can hold the empty ProjectToOpen parameter either as an open/close
                // pair or as a self-closing tag. The pair is tried first; if neither form is
                // present, Replace changes nothing.
                string strMacro = "<parameter name=\"ProjectToOpen\"></parameter>";
                if (fileContent.IndexOf(strMacro) < 0)
                {
                    strMacro = "<parameter name=\"ProjectToOpen\"/>";
                }
                string strRes = null;
                if (forOSX)
                {
                    // The macOS viewer resolves the project through StreamingAssetsPath and the
                    // Windows viewer through CachePath; both point to Project.vimproj.
                    strRes = fileContent.Replace(strMacro, "<parameter name=\"ProjectToOpen\">${StreamingAssetsPath}/Project.vimproj</parameter>");
                }
                else
                {
                    strRes = fileContent.Replace(strMacro, "<parameter name=\"ProjectToOpen\">${CachePath}/Project.vimproj</parameter>");
                }

                // IsBinaryConsolidated is switched on only where it appears with exactly this
                // text.
                strRes = strRes.Replace("<parameter name=\"IsBinaryConsolidated\">false</parameter>", "<parameter name=\"IsBinaryConsolidated\">true</parameter>");
                File.WriteAllText(pathConifg, strRes);
            }
            catch (Exception exception)
            {
                Log.Write(exception.ToString());
                deleteTmp();
                return ResultInfo.FromException(exception);
            }

            Log.Write("ExportToEXE: compress");
            try
            {
                // ZipFile.CreateFromDirectory throws if the destination file already exists, so an
                // old archive is deleted first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                // With includeBaseDirectory false, the archive root is the contents of the
                // temporary folder: the named folder on macOS, the viewer files directly on
                // Windows. Entry names are encoded as UTF-8.
                System.IO.Compression.ZipFile.CreateFromDirectory(pathTemp7z, zipPath, System.IO.Compression.CompressionLevel.Optimal, false, Encoding.UTF8);

                pr?.Report(new ProgressReporterCmd().SetProgress(1));
            }
            catch (Exception exception)
            {
                Log.Write(exception.ToString());
                return new ResultInfo(Result.UNKNOWN, exception.Message, exception);
            }
            finally
            {
                // The temporary folder is removed whether zipping succeeded or failed.
                deleteTmp();
            }

            Log.Write("ExportToEXE: end");
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Runs the synchronous export on the thread pool; cancellation works only through ctx,
        /// which exportToEXE checks itself.
        /// </summary>
        public static Task<ResultInfo> ExportToEXEAsync(Context ctx, IProgressReporter pr, ProjectReference projectReference, string zipPath, bool forOSX)
        {
            return Task.Run(delegate ()
            {
                return exportToEXE(ctx, pr, projectReference, zipPath, forOSX);
            });
        }
        #endregion

        #region Public Events

        /// <summary>
        /// Event fires after user login to Evvirel Cloud
        /// </summary>
        public static event Action OnCurrentUserLogin;

        /// <summary>
        /// Event fires after user login to Evvirel Cloud as guest
        /// </summary>
        public static event Action OnCurrentUserLoginTemporary;

        /// <summary>
        /// Event fires after user download his avatar
        /// </summary>
        public static event Action OnCurrentUserAvatar;

        /// <summary>
        /// Event fires after all operations is done (i.e. all projects updated after offline works OR Cloud Service Status OK after cloud service problem)
        /// </summary>
        public static event Action OnCurrentUserReady;

        /// <summary>
        /// Event fires after user disconnect from CLoud
        /// </summary>
        public static event Action<bool> OnCurrentUserLogout;

        /// <summary>
        /// Raised by InvokeOnCurrentUserDataCanged, which, unlike the other raisers, does not catch
        /// exceptions thrown by handlers.
        /// </summary>
        public static event Action<UserDataInfo> OnCurrentUserDataChanged;
        #endregion

        #region Internals Methods
        /// <summary>
        /// The projects list is updated before subscribers run. Handler exceptions are swallowed,
        /// and an exception in one handler skips the handlers after it in the same invocation list.
        /// </summary>
        internal static void InvokeOnCurrentUserLogin()
        {
            projectsListDoUserLogin();
            if (OnCurrentUserLogin != null)
            {
                try { OnCurrentUserLogin.Invoke(); } catch { }
            }
        }

        internal static void InvokeOnCurrentUserLoginTemporary()
        {
            projectsListDoUserLogin();
            if (OnCurrentUserLoginTemporary != null)
            {
                try { OnCurrentUserLoginTemporary.Invoke(); } catch { }
            }
        }

        internal static void InvokeOnCurrentUserAvatar()
        {
            if (OnCurrentUserAvatar != null)
            {
                try { OnCurrentUserAvatar.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// The clock offset is refreshed and the account manager is notified before the event
        /// handlers run.
        /// </summary>
        internal static void InvokeOnCurrentUserReady()
        {
            Web.TryUpdateClockOffset();
            AccountManager.OnConnectionEstablished();

            if (OnCurrentUserReady != null)
            {
                try { OnCurrentUserReady.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// The projects list and the account manager learn of the logout first; doesErrorHappen is
        /// passed through to both the manager and the handlers.
        /// </summary>
        internal static void InvokeOnCurrentUserLogout(bool doesErrorHappen)
        {
            projectsListDoUserLogout();
            AccountManager.OnCurrentUserLogout(doesErrorHappen);
            if (OnCurrentUserLogout != null)
            {
                try { OnCurrentUserLogout.Invoke(doesErrorHappen); } catch { }
            }
        }

        /// <summary>
        /// There is no try here, so an exception from a handler reaches whoever raised the change.
        /// </summary>
        internal static void InvokeOnCurrentUserDataCanged(UserDataInfo ud)
        {
            if (OnCurrentUserDataChanged != null)
            {
                OnCurrentUserDataChanged.Invoke(ud);
            }
        }

        #endregion

        #region Ticket
        /// <param name="check">
        /// При <see langword="false"/> билет отпраляется врегион без проверки.
        /// Рекомендуется, если билет получен напрямую от миссии в рамках доверительных взаимоотношений.
        /// </param>
        public static ITicket CreateTicket(string ticketValue, bool ticketTemporary, string email, ServerNode region, out ResultInfo resInfo, bool check = true)
        {
            // resInfo starts as UNKNOWN, so each early null return that sets no result of its own
            // reports UNKNOWN.
            resInfo = new ResultInfo(Result.UNKNOWN);
            if (region == null)
            {
                return null;
            }
            // Only a non-temporary ticket needs an email. The email is lowercased with the
            // invariant culture before it is stored.
            if (string.IsNullOrEmpty(email) && !ticketTemporary)
            {
                return null;
            }
            email = email?.ToLowerInvariant();

            if (string.IsNullOrEmpty(ticketValue))
            {
                return null;
            }
            // If the value and the temporary flag match the current ticket, the current ticket is
            // returned without changing the region or firing any events.
            if (vim.UserInfo.CurrentTicket != null && vim.UserInfo.CurrentTicket.Value == ticketValue
                && vim.UserInfo.CurrentTicket.Temporary == ticketTemporary)
            {
                resInfo = ResultInfo.Ok;
                return vim.UserInfo.CurrentTicket;
            }

            if (check)
            {
                // A ticket value that cannot be split into its parts is rejected; only the expiry
                // field is used after that.
                if (!vim.UserInfo.ExtractUserNameAndToken(ticketValue, out _, out _, out _, out _, out _,
                    out string expired_date, out string created_date, out _))
                {
                    return null;
                }

                try
                {
                    // The expiry is read as DateTime ticks and compared with UtcNow. If parsing
                    // fails, the ticks stay 0, which gives DateTime.MinValue, so the ticket counts
                    // as expired. Ticks outside the DateTime range throw and end up in the catch,
                    // which returns UNKNOWN.
                    long.TryParse(expired_date, out long expired_ticks);
                    if (DateTime.UtcNow > new DateTime(expired_ticks))
                    {
                        resInfo = new ResultInfo(Result.TICKET_EXPIRED);
                        return null;
                    }
                }
                catch
                {
                    return null;
                }
            }

            ITicket ticket = ralveto.Utils.CreateTicket(ticketValue, ticketTemporary);

            // The region switch must succeed before the user becomes current; if it fails, its
            // result is returned and CurrentUser is left as it was.
            var rr = Web.ChangeRegion(region);
            if (!rr.IsOk)
            {
                resInfo = rr;
                return null;
            }

            // Setting the current user comes before the login events, so handlers already see the
            // new user.
            vim.UserInfo.CurrentUser = new vim.UserInfo(ticket, email, region);

            if (ticket.Temporary)
            {
                InvokeOnCurrentUserLoginTemporary();
            }
            else
            {
                InvokeOnCurrentUserLogin();
                if (Web.IsInsideDorviLin)
                {
                    RequestCheckTicket();
                }
            }
            resInfo = ResultInfo.Ok;
            return ticket;
        }

        /// <summary>
        /// Starts as false; only this class can change it.
        /// </summary>
        public static bool TicketCheckedAfterStartup { get; private set; } = false;

        #endregion

        #region 2 Factor Authentication
        /// <summary>
        /// Returns the result, the ticket, the region actually used, and the 2FA key and method.
        /// The key and method stay null unless the server answers NEED_2FA.
        /// </summary>
        private static async Task<(ResultInfo, ITicket, ServerNode, string, string)>
            GetAuth2faTicketAsync(Context ctx, string userName, char[] password, ServerNode region)
        {
            var resInfo = ResultInfo.Ok;
            string key2fa = null;
            string method2fa = null;

            // The current user is cleared first, so a failed attempt leaves no one logged in.
            vim.UserInfo.CurrentUser = null;

            ServerNodes nodes = null;

            // A region without urls or an API host is replaced by the server list's auto node;
            // that list is kept in nodes and reused below instead of being fetched twice.
            if (region == null || region.urls == null || string.IsNullOrEmpty(region.apiUrl.host))
            {
                var tuple = await Web.GetServersListAsync(ctx).ConfigureAwait(false);
                resInfo = tuple.Item1;
                nodes = tuple.Item2;
                if (!resInfo.IsOk)
                {
                    return (resInfo, null, region, key2fa, method2fa);
                }

                region = nodes.auto;
                if (region == null || region.urls == null || string.IsNullOrEmpty(region.apiUrl.host))
                {
                    resInfo = new ResultInfo(Result.UNKNOWN, "Auto region invalid");
                    return (resInfo, null, region, key2fa, method2fa);
                }
            }

            // An empty id or "auto" means the user's home region must be asked for with the
            // credentials, then looked up by id in the server list.
            if (string.IsNullOrEmpty(region.id) || region.id == "auto")
            {
                // Нужно получить локацию по email;
                var tuple = await Web.GetDefaultUserRegionAsync(ctx, region.apiUrl.host, userName, password).ConfigureAwait(false);
                resInfo = tuple.Item1;
                string regionId = tuple.Item2;

                if (!resInfo.IsOk)
                {
                    return (resInfo, null, region, key2fa, method2fa);
                }

                if (nodes == null)
                {
                    var t = await Web.GetServersListAsync(ctx).ConfigureAwait(false);
                    resInfo = t.Item1;
                    nodes = t.Item2;
                    if (!resInfo.IsOk)
                    {
                        return (resInfo, null, region, key2fa, method2fa);
                    }
                }
                region = nodes.GetServerInfoById(regionId);
            }

            Web.ChangeRegion(region);

            // The list holds name/value pairs in order; the password char array is copied into a
            // string for the request.
            List<string> _params = new List<string>()
            {
                "login", userName,
                "password", new string(password),
                "device_id", Web.DeviceId
            };

            var args = new Web.SendRequestAsyncArgs(true);

            Web.ResultJson resJson = null;
            var t1 = await Web.RequestAsync(ctx, Web.Methods.userAuth, args, _params.ToArray()).ConfigureAwait(false);
            resInfo = t1.Item1;
            resJson = t1.Item2;

            ITicket resTicket = null;
            if (resJson != null)
            {
                // Ok and WAIT_2FA_ANSWER both carry a ticket to parse, while NEED_2FA carries the
                // key and method handed back to the caller. Any other error is passed through
                // without touching the data.
                if (resInfo.IsOk || resInfo.res == Result.WAIT_2FA_ANSWER)
                {
                    resTicket = parseAnswerAuthRequest(resJson.Data, region, ref resInfo);
                }
                else if (resInfo.res == Result.NEED_2FA)
                {
                    var element = resJson.Data;
                    element.TryGetValue("key", out key2fa);
                    element.TryGetValue("twoFactorMethod", out method2fa);
                }
            }
            else if (resInfo.IsOk)
            {
                // A success status without a JSON body is turned into an UNKNOWN error, so the
                // caller never gets Ok without a ticket.
                resInfo = new ResultInfo(Result.UNKNOWN, "Unknown responce");
            }
            // The response is disposed only after every value needed from its data has been read.
            resJson?.Dispose();
            return (resInfo, resTicket, region, key2fa, method2fa);
        }

        /// <summary>
        /// Builds the ticket from the auth answer and makes it the current user, keeping the
        /// WAIT_2FA_ANSWER status so the caller knows an OTP answer is still needed.
        /// </summary>
        private static ITicket parseAnswerAuthRequest(JsonElement data, ServerNode region, ref ResultInfo resInfo)
        {
            ITicket ticket = null;
            string email = null;
            bool resIsWait2fa = resInfo.res == Result.WAIT_2FA_ANSWER;
            // CreateTicket overwrites resInfo, which would lose WAIT_2FA_ANSWER; the flag is saved
            // beforehand and the status is restored below.
            resInfo = ralveto.Utils.CreateTicket(data, resIsWait2fa, out ticket, out email);

            if (!resInfo.IsOk)
            {
                return null;
            }
            if (resIsWait2fa)
            {
                // Запрос OTP ключа (одноразовый пароль), сервер уже отправил его SMS на сотовый телефон
                resInfo = new ResultInfo(Result.WAIT_2FA_ANSWER);
            }

            // The user becomes current even while an OTP answer is still awaited.
            vim.UserInfo.CurrentUser = new vim.UserInfo(ticket, email, region);
            return ticket;
        }
        #endregion
    }
}
