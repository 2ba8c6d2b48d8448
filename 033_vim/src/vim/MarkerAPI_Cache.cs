/*
 * Keeps per-project marker state: a last-access record per project saved to a file in the working
 * folder, helpers that collect and translate imported BCF types, statuses and priorities, an
 * IEnvBCF that does nothing, and the Cache class over a project's SQLite database. OpenProject
 * closes any earlier project, opens the database, stores the project fields, runs load for tags,
 * permissions, custom types and (in OnlyMem mode) every marker, then opens each sub-store. Reads
 * go through get, All and GetComments, which use the in-memory map and list when OnlyMem is set
 * and otherwise query inside a rolled-back transaction. Writes run inside try_transaction_commit.
 * CloseProject clears the same state in reverse and closes the database.
 */
using bcf30;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using amazon.lib;
using ralveto;
using static ralveto.Utils;
using System.Diagnostics;
using Debug = System.Diagnostics.Debug;
using amazon;
using vim.AppOp;
using System.IO;
using File = System.IO.File;
using SQLite;
using System.Threading.Tasks;
using static vim.SMarker;
using static vim.MarkerAPI;
using static vim.MarkerAPI.Cache;


namespace vim
{
    public partial class MarkerAPI
    {



        /// <summary>
        /// Records the current UTC time for prj in memory only, without writing the file; the map
        /// is keyed by prj itself, and the value keeps a copy of its bucket name and file path.
        /// </summary>
        private void lastAccessOpen(ralveto.ProjectReference prj)
        {
            // lastAccessMap_updateTime stays DateTime.MinValue until a load or save has happened,
            // so it is used to detect a map that was never read from disk.
            if (lastAccessMap_updateTime == DateTime.MinValue) lastAccessLoad();

            var sprj = new SProjectReference()
            {
                bucketName = prj.BucketName,
                filePath = prj.FilePath,
            };

            var spr = new SProjectLastAccess()
            {
                projectReference = sprj,
                lastAccess = DateTime.UtcNow,
            };

            // Assigning by key replaces any earlier entry for the same project, so the map holds
            // at most one record per project.
            lastAccessMap[prj] = spr;
        }

        /// <summary>
        /// Refreshes the map from disk when needed, stamps prj with the current time, then rewrites
        /// the whole file from the map and advances lastAccessMap_updateTime.
        /// </summary>
        private void lastAccessSave(ralveto.ProjectReference prj)
        {
            var fn = Path.Combine(GlobalConfig.GetWorkingFolder(), lastAccessFileName);

            if (lastAccessMap_updateTime == DateTime.MinValue)
            {
                lastAccessLoad();
            } else
            {
                try
                {
                    if (File.Exists(fn))
                    {
                        // If the file was written after the last load or save, it is read again
                        // before being overwritten. For example, with updateTime at 10:00 and a
                        // file time of 10:05, lastAccessLoad runs first.
                        var dfile = File.GetLastWriteTimeUtc(fn);
                        if (dfile > lastAccessMap_updateTime) lastAccessLoad();
                    }
                } catch (Exception x)
                {
                    // A failure while checking the file is only logged; the save goes on with the
                    // map as it is in memory.
                    Log.Write("{0}", x); 
                }
            }

            try
            {

                var sprj = new SProjectReference()
                {
                    bucketName = prj.BucketName,
                    filePath = prj.FilePath,
                };

                var spr = new SProjectLastAccess()
                {
                    projectReference = sprj,
                    lastAccess = DateTime.UtcNow,
                };

                // The entry for prj is set after any reload, so the reload cannot drop it.
                lastAccessMap[prj] = spr;

                var projs = new SProjectsLastAccess()
                {
                     list = new List<SProjectLastAccess>(),
                };
                // Takes every value in the map, so the file holds all known projects, not just
                // prj.
                foreach (var item in lastAccessMap)
                {
                    projs.list.Add(item.Value);
                }

                var fold = Path.GetDirectoryName(fn);
                // Creates the working folder on first use so File.Open does not fail on a missing
                // directory.
                if (!Directory.Exists(fold)) Directory.CreateDirectory(fold);
                // FileMode.Create truncates an existing file, so the file ends up holding exactly
                // the serialized list.
                using (var fs = File.Open(fn, FileMode.Create, FileAccess.Write))
                {
                    SProjectsLastAccess.Serialize(fs, projs);
                }

                // Stamped after the file is closed, so the file's own write time is normally not
                // later than this, and the next save does not reload its own output.
                lastAccessMap_updateTime = DateTime.UtcNow;
            }
            catch (Exception x)
            {
                // On any failure here the error is logged and updateTime is left unchanged.
                Log.Write("{0}", x);
            }
        }



        /// <summary>
        /// Loads the markers from importedRawData and builds a map from each type name to the set
        /// of status names seen with it, resolving GUIDs through a CustomAPI made from the imported
        /// custom data. Returns a non-Ok result with all other members null when there are no
        /// markers or when cancelled, so callers must check the first member before using the rest.
        /// </summary>
        static (ResultInfo, CustomAPI, Dictionary<string, HashSet<string>>, HashSet<string>, HashSet<string>)
            collectCustomWundB(vimmrk importedRawData, ref ContextAndProgress operation)
        {
            var LEGACY_GUID = Guid.Empty;
            var LEGACY_NAME = string.Empty;

            // Falls back to the standard custom set when the imported data carries none.
            var custom = importedRawData.LoadCustom() ?? SMarker.SCustomStandard();

            // Built with the workflow flag false and no admin custom; here it is only used for
            // GUID-to-name lookups.
            var inCustom = new CustomAPI(false, custom, null);


            var loadedMarkers = importedRawData.Load();
            int n = loadedMarkers.Count;
            if (n == 0)
            {
                // An empty import is reported as UnexpectedError, not as an empty result.
                return (new ResultInfo(Result.UnexpectedError), null, null, null, null);
            }

            var diffTypes = new HashSet<string>();
            var diffStatuses = new HashSet<string>();

            var typeStatuses = new Dictionary<string, HashSet<string>>();
            for (int i = 0; i < n; i++)
            {
                // Cancellation is checked once per marker, before any work on it.
                if (operation.ctx.CancellationToken.IsCancellationRequested)
                {
                    return (ResultInfo.UserCancel, null, null, null, null);
                }

                // Reports i/n before each marker: with n = 4 the values are 0, 0.25, 0.5 and 0.75;
                // 1.0 is never reported from here.
                operation.pr?.Report(new ProgressReporterCmd().SetProgress((float)i / (float)n));

                var marker = loadedMarkers[i];
                (var typeGUID, var statusGUID) = (marker.custom_type_GUID, marker.custom_status_GUID);
                // A marker with the legacy type GUID that carries clash data is counted under
                // CustomAPI's clash type.
                if (typeGUID == LEGACY_GUID && marker.clash != null) typeGUID = CustomAPI.TypeNavisworksClashGUID;

                string stype = typeGUID != LEGACY_GUID ? inCustom.TypeByGuid[typeGUID].Name : LEGACY_NAME;

                if (!typeStatuses.TryGetValue(stype, out var statuses))
                {
                    statuses = new HashSet<string>();
                    typeStatuses[stype] = statuses;
                }

                // For a legacy status GUID the numeric marker.status is mapped to the matching
                // standard status GUID, and that status's name is used.
                string sstatus = statusGUID == LEGACY_GUID
                    ? inCustom.StatusByGuid[CustomAPI.StandardCustomStatusGUID((Marker.StatusEnum)marker.status)].Name
                    : inCustom.StatusByGuid[statusGUID].Name;

                if (!statuses.Contains(sstatus)) statuses.Add(sstatus);
            }

            // The dictionary has one key per distinct type name, each holding the distinct status
            // names met with that type.
            return (ResultInfo.Ok, inCustom, typeStatuses, diffTypes, diffStatuses);
        }


        /// <summary>
        /// Turns incoming BCF type, status and priority strings into the current project's values.
        /// PrepareAsync must run before Translate: it resets the state and, when the workflow is
        /// enabled, fills the translation table from the UI.
        /// </summary>
        public class BCFImportCustom
        {
            /// <summary>
            /// Keyed first by incoming type, then by incoming status.
            /// </summary>
            private Dictionary<string /*InType*/, Dictionary<string /*InStatus*/, TypeStatus>> translate
                = new(); 

            private bool isWorkflowEnabled = false;

            public TypeStatus Translate(string InType, string InStatus)
            {
                // In workflow mode the pair is looked up in the table from PrepareAsync; a type or
                // status missing from it makes the Dictionary indexer throw KeyNotFoundException.
                if (isWorkflowEnabled)
                {
                    return translate[InType][InStatus];
                } else
                {
                    // Without the workflow every item becomes the standard issue type, and the
                    // status is matched after ToLower, so InStatus must not be null. For example
                    // "ReOpened" maps to the standard open status, and an unknown value such as
                    // "Done" falls through to open as well.
                    var InTypeRes = Marker.api.Custom.TypeStandardIssue.Name;
                    string InStatusRes = null;
                    switch (InStatus.ToLower())
                    {
                        case "open":
                        case "reopened":
                            InStatusRes = Marker.api.Custom.StatusStandardOpen.Name;
                            break;
                        case "inprogress":
                        case "in progress":
                        case "assigned":
                            InStatusRes = Marker.api.Custom.StatusStandardInProgress.Name;
                            break;
                        case "solved":
                        case "resolved":
                            InStatusRes = Marker.api.Custom.StatusStandardSolved.Name;
                            break;
                        case "closed":
                            InStatusRes = Marker.api.Custom.StatusStandardClosed.Name;
                            break;
                        default:
                            InStatusRes = Marker.api.Custom.StatusStandardOpen.Name;
                            break;
                    }
                    return new TypeStatus(InTypeRes, InStatusRes);
                }
            }

            internal SMarker.PriorityEnum TranslatePriority(string priority)
            {
                // Accepts the names or the digits 0 to 5, case-sensitive; "major", unknown text
                // and null all reach the final return and give None.
                switch (priority)
                {
                    case "None":
                    case "0":
                        return SMarker.PriorityEnum.None;
                    case "Trivial":
                    case "1":
                        return SMarker.PriorityEnum.Trivial;
                    case "Minor":
                    case "2":
                        return SMarker.PriorityEnum.Minor;
                    case "Major":
                    case "3":
                        return SMarker.PriorityEnum.Major;
                    case "Critical":
                    case "4":
                        return SMarker.PriorityEnum.Critical;
                    case "Blocker":
                    case "5":
                        return SMarker.PriorityEnum.Blocker;
                }
                return SMarker.PriorityEnum.None;
            }

            private void Clear()
            {
                translate.Clear();
                isWorkflowEnabled = false;
            }

            internal async Task<ResultInfo> PrepareAsync(AppOp.Context ctx, ITypeAndStatusMappingUI importCustomGui, Dictionary<string, HashSet<string>> typeStatuses, bool isWorkflowEnabled)
            {
                // Clearing first means a table from an earlier import cannot leak into this one.
                Clear();
                // The flag is stored before the open check, so after a WrongParameters return with
                // the workflow enabled the table is still empty.
                this.isWorkflowEnabled = isWorkflowEnabled;

                if (Marker.api.IsOpen() != true) return new ResultInfo(Result.WrongParameters, "Marker.api.IsOpen() != true");

                if (isWorkflowEnabled)
                {
                    (var res, var tr) = await importCustomGui.MatchToCurrentWorkflowBcfAsync(ctx, typeStatuses);
                    // The table from the UI replaces the field whatever result the UI returns.
                    this.translate = tr;
                    return res;
                } else
                {
                    return ResultInfo.Ok;
                }
            }
        }

        /// <summary>
        /// IEnvBCF with no host view: every call succeeds at once and carries no view or model
        /// data.
        /// </summary>
        public class EnvBCFEmpty : IEnvBCF
        {
            public bool AllowRClashExport => false;

            public Task<EnvBCFExportResult> ExportVisualAsync(Marker marker)
            {
                return Task.FromResult(new EnvBCFExportResult()
                {
                    Result = ResultInfo.Ok,
                    Components = bcf30.Components.Default,
                });
            }

            public Task<EnvBCF21ExportResult> Export21VisualAsync(Marker marker)
            {
                // BCF 2.1 hints show spaces and hide space boundaries and openings; each
                // *Specified flag is true so the XML serializer writes the value. Selection,
                // visibility exceptions and coloring are empty arrays, with everything visible by
                // default.
                var comps = new bcf21.Components()
                {
                    ViewSetupHints = new bcf21.ViewSetupHints()
                    {
                        SpacesVisible = true,
                        SpacesVisibleSpecified = true,
                        SpaceBoundariesVisible = false,
                        SpaceBoundariesVisibleSpecified = true,
                        OpeningsVisible = false,
                        OpeningsVisibleSpecified = true
                    },
                    Selection = new bcf21.Component[0],
                    Visibility = new bcf21.ComponentVisibility
                    {
                        DefaultVisibility = true,
                        DefaultVisibilitySpecified = true,
                        Exceptions = new bcf21.Component[0],
                    },
                    Coloring = new bcf21.ComponentColoringColor[0],
                };
                var res = new EnvBCF21ExportResult()
                {
                    Result = ResultInfo.Ok,
                    Components = comps,
                };
                return Task.FromResult(res);
            }

            public EnvBCFImportResult ImportVisual(string title, bcf30.Components components)
            {
                // Reports success and applies nothing to any view.
                return new EnvBCFImportResult()
                {
                    Result = ResultInfo.Ok,
                };
            }

            public EnvBCFFindTargetResult FindTarget(Marker.CameraTransform marker_camera, List<Marker.Plane> marker_sectioncuts)
            {
                // Reports success with no target fields set.
                return new EnvBCFFindTargetResult()
                { 
                    Result = ResultInfo.Ok,
                };
            }
        }

        

        

        


        public partial class Cache
        {

            
            /// <summary>
            /// Reads the project team from parameter row 8 of a read-only connection. Returns null
            /// when the database cannot be opened, the blob is null, or reading fails; a missing
            /// row leaves param null, and the resulting exception is caught and logged.
            /// </summary>
            static public List<ralveto.Project.TeamUser> TeamLoad(ralveto.ProjectReference reference)
            {
                if (OpenDB_RO(reference, out var dbc))
                {
                    try
                    {
                        // The using block disposes the connection on every path, including the
                        // return inside it.
                        using (dbc)
                        {
                            var param = dbc.Find<ParamAsBlob>(8);
                            if (param.value != null)
                            {
                                var team = SProjectTeam.Deserialize(param.value);
                                var list_users = team.users.Select(item => new ralveto.Project.TeamUser(item)).ToList();

                                return list_users;
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Write(x.ToString());
                    }
                }
                return null;
            }

            /// <summary>
            /// The single open connection; IsOpen only tests that it is non-null.
            /// </summary>
            internal SQLiteConnection sqlc;
            /// <summary>
            /// markersMap and markersList hold the same marker objects and are only filled by load
            /// in OnlyMem mode; the map serves lookups by GUID and the list is what All returns.
            /// </summary>
            Dictionary<Guid, SMarker> markersMap = new Dictionary<Guid, SMarker>();
            List<SMarker> markersList = new List<SMarker>();
            public bool OnlyMem { get; private set; } = false;
            LinkedList<SMarkerOperation> log_mem = new LinkedList<SMarkerOperation>();
            List<string> tagsList = new List<string>();
            List<string> added_tagsList = new List<string>();
            FolderStorage storage;

            public CustomAPI Custom = null;
            bool isEnableRenameCustomGuids = false;

            public FilterPresets filterPresets;
            public Presets presets;
            public SearchSets searchsets;
            public FavoriteAttribs favoriteattribs;
            public LinkPresets linkpresets;
            public AppearSets appearsets;

            /// <summary>
            /// OpenProject sets this to true only for cloud projects.
            /// </summary>
            public bool UseLog;

            public const string DB_NAME = "markers.db";

            ProjectReference projectReference = null;
            ralveto.Project project = null;


            public const int MARKERS_FORMAT = 1;
            public const int SEARCHSETS_FORMAT = 1;
            public const int FAVORITEATTRIBS_FORMAT = 1;
            public const int PRESETS_FORMAT = 1;
            public const int FILTERPRESETS_FORMAT = 1;
            public const int LINKPRESETS_FORMAT = 1;
            public const int APPEARSETS_FORMAT = 1;

            public bool IsReadOnly
            {
                // Read-only if OpenProject was asked for it or the project itself reports
                // read-only, for example a writable open of a read-only cloud project.
                get => is_read_only || (project?.IsReadOnly ?? false);
            }
            bool is_read_only = false;

            /// <summary>
            /// Keyed by marker GUID; CloseProject empties it.
            /// </summary>
            protected internal Dictionary<Guid, SMarkerOperation> upload_ops = new Dictionary<Guid, SMarkerOperation>();

            /// <summary>
            /// Stays null unless load accepts stored permissions for the current user.
            /// </summary>
            protected internal SPermissions permissions = null;

            /// <summary>
            /// Highest MarkerLog row count seen since it last reached zero.
            /// </summary>
            internal int max_log_count = 0;

            /// <summary>
            /// Counts MarkerLog rows and updates the high-water mark: counts of 5 then 3 leave
            /// max_log_count at 5, and a count of 0 resets it to 0. Returns 0 if the query fails
            /// before assignment.
            /// </summary>
            private int checkMaxLogCount()
            {
                int log_count = 0;
                this.try_transaction_rollback((dbc) =>
                {
                    log_count = dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerLog");
                    if (max_log_count < log_count) max_log_count = log_count;
                    if (log_count == 0) max_log_count = 0;


                    return ResultInfo.Ok;
                },false);
                return log_count;
            }


            bool log_changed_posted = false;
            /// <summary>
            /// Posts at most one pending main-thread action at a time. The flag is cleared when the
            /// action starts, so changes after that post again; the action does nothing if the
            /// cache was closed in the meantime.
            /// </summary>
            internal void postLogChanged()
            {
                if (Marker.api.IsEnableEvents && !log_changed_posted)
                {
                    log_changed_posted = true;
                    MainThreadActions.Add(() =>
                    {
                        log_changed_posted = false;

                        if (!IsOpen) return;
                        var c = checkMaxLogCount();

                        Marker.api.sendOnLogChanged(c, max_log_count);
                    });
                }
            }

            /// <summary>
            /// Cloud projects fall back to the bucket name when FolderName is null or empty; local
            /// projects return FolderName unchanged, which may be null.
            /// </summary>
            public static string folderName(ralveto.ProjectReference projectReference)
            {
                string name = null;
                if (projectReference.IsCloudProject())
                {
                    name = projectReference.FolderName;
                    if (string.IsNullOrEmpty(name)) name = projectReference.BucketName;
                }
                else
                {
                    name = projectReference.FolderName;
                }
                return name;
            }


            public Cache()
            {
                // Each sub-store gets this cache, lives as long as it, and is opened and closed
                // with every project.
                filterPresets = new FilterPresets(this);
                presets = new Presets(this);
                searchsets = new SearchSets(this);
                favoriteattribs = new FavoriteAttribs(this);
                linkpresets = new LinkPresets(this);
                appearsets = new AppearSets(this);
            }

            /// <summary>
            /// Load() - etract metadata from DB, load data in memory if OnlyMem==true
            /// </summary>
            /// <returns>ResultInfo.OK - if succeeded, otherwise see ResultInfo exmpl</returns>
            ResultInfo load()
            {

                // Runs in a rolled-back transaction, so load never writes to the database.
                return this.try_transaction_rollback((dbc) =>
                {
                    // load expects the collections that CloseProject empties, which OpenProject
                    // calls first.
                    Debug.Assert(markersMap.Count == 0);
                    Debug.Assert(markersList.Count == 0);
                    Debug.Assert(tagsList.Count == 0);
                    Debug.Assert(added_tagsList.Count == 0);
                    Debug.Assert(log_mem.Count == 0);

                    byte[] value = dbc.Find<ParamAsBlob>((int)ParamType.Tags).value;
                    if (value != null)
                    {
                        try
                        {
                            SProjectTag tags = SProjectTag.Deserialize(value);
                            // Lists missing from the blob leave the existing empty lists in place;
                            // a blob that fails to deserialize is logged and skipped.
                            if (tags.tags != null) tagsList = tags.tags;
                            if (tags.added_tags != null) added_tagsList = tags.added_tags;
                        }
                        catch (Exception x)
                        {
                            Log.Write(x.ToString());
                        }
                    }

                    value = dbc.Find<ParamAsBlob>((int)ParamType.Permissions).value;
                    if (value != null)
                    {
                        try
                        {
                            SPermissions perm = SPermissions.Deserialize(value);
                            // Stored permissions are used only when their list covers every
                            // operation up to Marker.OP.SIZE and they belong to the current
                            // user; otherwise permissions stays null.
                            if (perm.ops != null && perm.ops.Count >= (int)Marker.OP.SIZE && UserInfo.IsUserEmailSameAsCurrent(perm.email))
                            {
                                permissions = perm;
                            }
                        } catch (Exception x)
                        {
                            Log.Write(x.ToString());
                        }
                        
                    }

                    if (OnlyMem)
                    {

                        // In OnlyMem mode every marker row is read with its comments. A row that
                        // fails to deserialize, or whose GUID is already in the map
                        // (Dictionary.Add throws), is logged and skipped, and it is then not added
                        // to the list either, since the map is filled first.
                        foreach (var rec in dbc.Table<dbMarker>().Deferred())
                        {
                            try
                            {
                                if (rec.marker != null)
                                {
                                    SMarker m = SMarker.Deserialize(rec.marker);
                                    m.db_id = rec.id;
                                    m.comments = getComments(dbc, m.guid);
                                    markersMap.Add(m.GUID, m);
                                    markersList.Add(m);
                                    // Marker tags are merged into the tag list only for local
                                    // projects or when no reference is set.
                                    if (projectReference == null || !projectReference.IsCloudProject()) addTags(m.tags);
                                }
                                else
                                    Log.Write("Failed OpenEntry '{0}' : record is null", rec.guid);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Failed open marker '{1}' [{0}]", ex.Message, rec.guid);
                            }
                        }
                    }

                    // Custom is only built when the custom blob exists; otherwise it stays null as
                    // CloseProject left it. The admin blob is optional.
                    value = dbc.Find<ParamAsBlob>((int)ParamType.Custom).value;
                    if (value != null)
                    {
                        var custom_admin_value = dbc.Find<ParamAsBlob>((int)ParamType.CustomAdded).value;
                        try
                        {
                            var collabCustom = SCustom.Deserialize(value);
                            SCustom adminCustom = null;
                            if (custom_admin_value != null) adminCustom = SCustom.Deserialize(custom_admin_value);
                            Custom = new CustomAPI(IsWorkflowEnabled, collabCustom, adminCustom);
                        }
                        catch (Exception x)
                        {
                            Log.Write(x.ToString());
                        }
                    }


                    // Individual read failures above are only logged, so this lambda always
                    // reports Ok.
                    return ResultInfo.Ok;
                }, false);
            }

            public bool IsOpen { get => sqlc != null; }


            /// <summary>
            /// False when there is no project or it has no Params.
            /// </summary>
            public bool IsWorkflowEnabled { get => project?.Params?.isWorkflowEnabled ?? false;  }

            /// <summary>
            /// Opens project, allows only 1 project opened at time
            /// </summary>
            /// <param name="_project">if provided will be used instead of creating it</param>
            public ResultInfo OpenProject(ProjectReference _projectReference, ralveto.Project _project = null, bool onlyMem = false, bool isReadOnly = false)
            {
                // Closing first keeps only one project open; if OpenDB then fails, the earlier
                // project stays closed and the fields stay cleared.
                CloseProject();

                var r = OpenDB(_projectReference, out sqlc);
                if (!r.IsOk) return r;

                // These fields are set only after the database opened, and before load, which
                // reads OnlyMem and projectReference.
                projectReference = _projectReference;
                project = _project;
                is_read_only = isReadOnly;
                OnlyMem = onlyMem;
                storage = new FolderStorage(folderName(_projectReference));

                UseLog = _projectReference.IsCloudProject();

                load();
                


                // Each sub-store is opened after the connection and project fields are in place.
                filterPresets.OpenProject();
                presets.OpenProject();
                searchsets.OpenProject();
                favoriteattribs.OpenProject();
                linkpresets.OpenProject();
                appearsets.OpenProject();


                return ResultInfo.Ok;
            }

            /// <summary>
            /// If any marker cache is opened it will be closed. Always allow call.
            /// </summary>
            public void CloseProject()
            {
                // In-memory state is cleared first, the sub-stores are closed while the connection
                // is still open, and CloseDB runs last.
                Custom = null;
                isEnableRenameCustomGuids = false;


                markersList.Clear();
                markersMap.Clear();
                tagsList.Clear();
                added_tagsList.Clear();
                upload_ops.Clear();
                permissions = null;
                storage = null;


                projectReference = null;
                project = null;

                filterPresets.CloseProject();
                presets.CloseProject();
                searchsets.CloseProject();
                favoriteattribs.CloseProject();
                linkpresets.CloseProject();
                appearsets.CloseProject();


                CloseDB();
                // Reset last, so IsReadOnly stays as it was until the close is done.
                is_read_only = false;
            }

            

            /// <summary>
            /// Deletes only the markers.db file in the project folder; an empty FolderName or a
            /// missing file counts as success. Errors are logged, rethrown when isThrow is set, and
            /// otherwise returned as a ResultInfo.
            /// </summary>
            internal static ResultInfo DeleteProject(ProjectReference projectReference, bool isThrow = false)
            {
                try
                {
                    if (string.IsNullOrEmpty(projectReference.FolderName)) return ResultInfo.Ok;
                    var fn = Path.Combine(ProjectReference.MakeProjectDir(projectReference.FolderName), DB_NAME);
                    if (File.Exists(fn)) File.Delete(fn);
                    return ResultInfo.Ok;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    if (isThrow) throw;
                    return ResultInfo.FromException(ex);
                }
            }

            /// <summary>
            /// In one committing transaction: clears the log, resets the sync state, merges custom
            /// data, then sets the id field to 0 in every stored marker and comment body and writes
            /// them back.
            /// </summary>
            ResultInfo convertCloudToLocal()
            {
                return this.try_transaction_commit((dbc) =>
                {
                    logClear(dbc);
                    syncSave(dbc, null);

                    mergeCustom(dbc);

                    foreach (var rec in dbc.Table<dbMarker>().Deferred())
                    {
                        SMarker m = SMarker.Deserialize(rec.marker);
                        m.id = 0;
                        rec.marker = SMarker.SerializeToBytes(m);
                        dbc.Update(rec);
                    }

                    foreach (var rec in dbc.Table<dbMarkerCommentBody>().Deferred())
                    {
                        var comm = SMarker.Comment.Deserialize(rec.comment);
                        comm.id = 0;
                        rec.comment = SMarker.Comment.SerializeToBytes(comm);
                        dbc.Update(rec);
                    }

                    return ResultInfo.Ok;
                }, false, true);
            }

            /// <summary>
            /// do/while(false) lets each break skip the remaining steps, so r holds the first
            /// failing result. The marker tables' conversion is committed before the sub-stores
            /// run, so a later failure leaves it in place.
            /// </summary>
            public ResultInfo ConvertCloudToLocal()
            {
                ResultInfo r = new ResultInfo();
                do
                {
                    r = convertCloudToLocal();
                    if (!r.IsOk) { Debug.WriteLine("memCache.Save() : failed - {0}", r); break; }
                    r = filterPresets.ConvertCloudToLocal();
                    if (!r.IsOk) { Debug.WriteLine("memCache.Save() : failed - {0}", r); break; }
                    r = presets.ConvertCloudToLocal();
                    if (!r.IsOk) { Debug.WriteLine("memCache.Save() : failed - {0}", r); break; }
                    r = searchsets.ConvertCloudToLocal();
                    if (!r.IsOk) { Debug.WriteLine("memCache.Save() : failed - {0}", r); break; }
                    r = favoriteattribs.ConvertCloudToLocal();
                    if (!r.IsOk) { Debug.WriteLine("memCache.Save() : failed - {0}", r); break; }
                    r = linkpresets.ConvertCloudToLocal();
                    if (!r.IsOk) { Debug.WriteLine("memCache.Save() : failed - {0}", r); break; }
                    r = appearsets.ConvertCloudToLocal();
                    if (!r.IsOk) { Debug.WriteLine("memCache.Save() : failed - {0}", r); break; }
                    break;
                } while (false);
                return r;
            }


            /// <summary>
            /// Deletes all markers from cache.
            /// Always allow call
            /// </summary>
            public ResultInfo DeleteAllMarkers()
            {
                // Removes all marker, comment and log rows and resets the sync state in one
                // transaction; markersMap and markersList are not touched here.
                return this.try_transaction_commit((dbc) =>
                {
                    deleteAllMarkers(dbc);

                    syncSave(dbc, null);

                    return ResultInfo.Ok;
                }, false, true);
            }

            private void deleteAllMarkers(SQLiteConnection dbc)
            {
                dbc.Execute("DELETE FROM Marker");
                dbc.Execute("DELETE FROM MarkerComment");
                dbc.Execute("DELETE FROM MarkerCommentBody");
                dbc.Execute("DELETE FROM MarkerLog");
                dbc.Execute("DELETE FROM MarkerLogBody");
                dbc.Execute("DELETE FROM MarkerLogOnline");
            }


            /// <summary>
            /// Get marker from cache. If marker not present in cache then returns null.
            /// </summary>
            /// <param name="GUID">Marker GUID</param>
            /// <param name="db_id">Marker database id or 0, if you have db_id then fastest way to get body from cache</param>
            /// <returns>SMarker or null</returns>
            public SMarker Get(Guid GUID, long db_id)
            {
                // Returns the marker with its comments; in OnlyMem mode this is the cached object
                // itself.
                return get(GUID, db_id, includeComments: true);
            }

            public SMarker GetBody(Guid GUID, long db_id)
            {
                // Skips loading comments from the database; in OnlyMem mode it returns the same
                // cached object as Get, comments included.
                return get(GUID, db_id, includeComments: false);
            }
            public List<SMarker.Comment> GetComments(Guid GUID)
            {
                // In OnlyMem mode the marker's own list is returned, shared with the cache, or a
                // new empty list when the marker or its comments are missing.
                if (OnlyMem)
                {
                    var m = get(GUID, 0, true);
                    if (m?.comments != null) return m.comments;
                    else return new List<SMarker.Comment>();
                }
                else
                {
                    var lst = new List<SMarker.Comment>();
                    this.try_transaction_rollback((dbc) =>
                    {
                        // In database mode an empty list is returned if the transaction fails
                        // before the assignment.
                        lst = getComments(dbc, GUID);
                        return ResultInfo.Ok;
                    }, false);
                    return lst;
                }
            }
            public List<SMarker> All(bool includeComments = true)
            {
                if (OnlyMem)
                {
                    // Returns the internal list itself, so changes by the caller change the cache;
                    // includeComments is not used in this mode.
                    return markersList;
                }
                else
                {
                    var lst = new List<SMarker>();
                    this.try_transaction_rollback((dbc) =>
                    {
                        // Database mode builds a new list on every call.
                        lst = all(dbc, includeComments);
                        return ResultInfo.Ok;
                    }, false);
                    return lst;
                }
            }

            SMarker @get(Guid GUID, long db_id, bool includeComments)
            {
                // OnlyMem mode only checks the map and ignores db_id and includeComments.
                if (OnlyMem)
                {
                    if (markersMap.ContainsKey(GUID)) return markersMap[GUID];
                    else return null;
                }
                else
                {
                    SMarker marker = null;
                    this.try_transaction_rollback((dbc) =>
                    {
                        marker = @get(dbc, GUID, db_id);
                        if (includeComments && marker != null)
                            marker.comments = getComments(dbc, GUID);
                        return ResultInfo.Ok;
                    }, false); ;
                    // (no connection pool to check here: the cache holds one connection, sqlc)
                    return marker;
                }
            }

            /// <summary>
            /// Loads the timestamp override maps once, deserializes rows in parallel with the list
            /// locked on each add, and then fetches comments one marker at a time on the same
            /// connection. Rows with a null marker blob are skipped, and the order of the result is
            /// not fixed.
            /// </summary>
            private List<SMarker> all(SQLiteConnection dbc, bool includeComments)
            {
                var lst = new List<SMarker>();

                var mapUpdated = fixUpdated(dbc);
                var mapCommented = fixCommented(dbc);

                Parallel.ForEach(dbc.Table<dbMarker>(), rec =>
                {
                    if (rec.marker != null)
                    {
                        SMarker m = SMarker.Deserialize(rec.marker);
                        m.db_id = rec.id;

                        // The maps from fixUpdated and fixCommented replace the stored updated and
                        // commented times for the markers they contain.
                        if (mapUpdated.TryGetValue(m.guid, out var utcUpdated)) m.updated = utcUpdated;
                        if (mapCommented.TryGetValue(m.guid, out var utcCommented)) m.commented = utcCommented;

                        lock (lst)
                        {
                            lst.Add(m);
                        }
                    }
                
                });

                if (includeComments)
                {
                    foreach (var m in lst) m.comments = getComments(dbc, m.guid);
                }

                return lst;
            }

            


            private SMarker @get(SQLiteConnection dbc, Guid GUID, long db_id)
            {
                // Reading data from db with saving to Body
                dbMarker rec = null;
                // A non-zero db_id is tried first as the primary key; if that finds nothing, for
                // example because the id is stale, the GUID lookup below runs.
                if (db_id != 0)
                    rec = dbc.Find<dbMarker>(db_id);

                if (rec == null)
                {
                    // The GUID column holds text, so the comparison uses the string form.
                    var guid = GUID.ToString();
                    rec = dbc.Table<dbMarker>().FirstOrDefault(rec => rec.guid == guid);
                }
                if (rec == null) return null;

                SMarker m = SMarker.Deserialize(rec.marker);
                m.db_id = rec.id;

                return m;
            }


            public ResultInfo SaveCustom(SCustom scustom)
            {
                // Replaces the Custom parameter and rebuilds Custom from the new data plus the
                // admin custom read from the same transaction.
                return this.try_transaction_commit((dbc) =>
                {
                    var parbl = dbc.Find<ParamAsBlob>((int)ParamType.CustomAdded);
                    SCustom adminCustom = null;
                    if (parbl.value != null) adminCustom = SCustom.Deserialize(parbl.value);

                    dbc.Update(new ParamAsBlob { id = (int)ParamType.Custom, value = SCustom.SerializeToBytes(scustom) });
                    
                    
                    
                    Custom = new CustomAPI(IsWorkflowEnabled, scustom, adminCustom);
                    return ResultInfo.Ok;
                }, false, true);
            }

            private SCustom DBUpdateCustomAdded(SQLiteConnection dbc, SCustom scustomAdded)
            {
                // An empty added-custom is stored as null, so load treats it as absent; the stored
                // value is returned so callers can use it.
                if (scustomAdded?.IsEmpty ?? false) scustomAdded = null;
                dbc.Update(new ParamAsBlob { id = (int)ParamType.CustomAdded, value = scustomAdded != null ? SCustom.SerializeToBytes(scustomAdded) : null });
                return scustomAdded;
            }
        }
    }
}
