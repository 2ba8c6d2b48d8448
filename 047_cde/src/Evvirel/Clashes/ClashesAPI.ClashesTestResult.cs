using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Data.Common;
using System.Linq; 
using System.Text;
using System.Text.RegularExpressions;
using SQLite;
using ralveto;
using amazon.lib;
using amazon;
using vim;
using Math = System.Math;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;
using Quaternion = UnityEngine.Quaternion;
using Mathf = UnityEngine.Mathf;
using cie = System.Runtime.CompilerServices.ConfiguredTaskAwaitable<bool>;
using static ralveto.Project;
using static ralveto.Project.Props5;

namespace Evvirel.Clashes 
{
public partial class ClashesAPI
{
    public sealed partial class ClashesTestResult : IClashesTestResult
    {
        /// <summary>
        /// Runs func inside a transaction and commits only when the result is Ok, otherwise rolls
        /// back. When the connection is already inside a transaction, func joins it and the outer
        /// caller decides on commit or rollback, so nested calls never end the outer transaction
        /// early.
        /// </summary>
        public async Task<ResultInfo> try_transaction_commit_async(Func<SQLiteConnection, Task<ResultInfo>> func, bool isThrow = false)
        {
            // Reads the field once so that a concurrent Close cannot change the connection between
            // the null check and its use.
            var dbc = sqlc;
            if (dbc is null)
            {
                Log.Write("ClashesTest.try_transaction_commit_async: closed");
                Log.Write($"{Environment.StackTrace}");
                if (isThrow is false)
                    return new ResultInfo(Result.FailedPrecondition, "ClashesTest is closed");
            }
            // Records whether this call opened the transaction; only the opener may commit or roll
            // back.
            bool isInTransaction = false;
            try
            {
                isInTransaction = dbc!.IsInTransaction;
                if (isInTransaction is false)
                    dbc.BeginTransaction();
                var res = await func(dbc);
                if (isInTransaction is false)
                {

                    if (res.res == Result.Ok)
                        dbc.Commit();
                    else
                        dbc.Rollback();
                }
                return res;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                if (isInTransaction is false)
                {
                    // The rollback can itself throw, for example when the failure already ended
                    // the transaction. That error is swallowed so the original exception is the
                    // one logged and returned.
                    try
                    {
                        dbc.Rollback();
                    }
                    catch { }
                }
                if (isThrow)
                    throw;
                else
                    return ResultInfo.FromException(ex);
            }
        }

        /// <summary>
        /// Parameter row 1 holds the storage format id. Only format 1 is accepted, so a file
        /// written with another layout is refused instead of being read wrongly.
        /// </summary>
        bool validateDB(SQLiteConnection dbc)
        {
            var formatID = dbc.Find<ClashesTestResult.ParamAsInt>((int)1)!.value;
            if (formatID != 1)
            {
                Log.Write($"ClashesTest.validateDB: unknown format: {formatID}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pre-inserts parameter rows 1 to 31 so later writes can use Update by id. sqlite-net
        /// Update changes only an existing row, so a parameter with no inserted row would never be
        /// stored.
        /// </summary>
        void initDB(SQLiteConnection dbc)
        {
            dbc.CreateTable<ClashesTestResult.ParamAsBlob>();
            var param = new ClashesTestResult.ParamAsBlob();
            for (int pid = 1; pid < 32; ++pid)
            {
                param.id = pid;
                dbc.Insert(param);
            }
            // Stamps format 1, which validateDB checks on every open.
            dbc.Update(new ClashesTestResult.ParamAsInt
            {
                id = (int)1,
                value = 1
            });
            dbc.CreateTable<ClashesTestResult.dbClash>();
            dbc.CreateTable<ClashesTestResult.dbGroup>();
        }

        /// <summary>
        /// Always starts from an empty database. An existing file at dbPath is deleted first;
        /// otherwise the parent directory is created so the connection can create the file.
        /// </summary>
        ResultInfo CreateDB(string dbPath, out SQLiteConnection sqlc)
        {
            sqlc = null;
            try
            {
                if (File.Exists(dbPath))
                    File.Delete(dbPath);
                else
                    ralveto.Utils.EnsureDirectory(dbPath);
                sqlc = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                // Lets a locked database wait up to 10 seconds before a call fails as busy.
                sqlc.BusyTimeout = TimeSpan.FromSeconds(10);
                // isThrow is true so an init failure reaches the catch below, which disposes the
                // half-made connection and returns the error.
                try_transaction_commit(dbc =>
                {
                    initDB(dbc);
                    return ResultInfo.Ok;
                }, true);
            }
            catch (Exception ex)
            {
                if (sqlc != null)
                {
                    try { sqlc.Dispose(); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
                    sqlc = null;
                }
                Log.Write(ex.ToString());
                return ResultInfo.FromException(ex);
            }
            // A new database has no clashes or groups, so numbering restarts. The first group
            // created gets number 1.
            lastClashNumber = 0;
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Opens an existing result database and checks its format. On any failure sqlc is null and
        /// the connection is disposed.
        /// </summary>
        ResultInfo OpenDB(string dbPath, bool isRO, out SQLiteConnection sqlc)
        {
            sqlc = null;
            try
            {
                SQLiteOpenFlags flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex;
                if (isRO)
                {
                    // The read-only flags leave out Create, so opening a missing file fails
                    // instead of creating an empty database.
                    flags = SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex;
                }
                sqlc = new SQLiteConnection(dbPath, flags, true);
                // A database that opens but has the wrong format id is closed and reported as
                // FailedPrecondition, not as an exception.
                if (validateDB(sqlc) is false)
                {
                    try { sqlc.Dispose(); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
                    sqlc = null;
                    return new ResultInfo(Result.FailedPrecondition, "db is invalid");
                }
                sqlc.BusyTimeout = TimeSpan.FromSeconds(10);
            }
            catch (Exception ex)
            {
                if (sqlc != null)
                {
                    try { sqlc.Dispose(); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
                    sqlc = null;
                }
                Log.Write(ex.ToString());
                return ResultInfo.FromException(ex);
            }
            return ResultInfo.Ok;
        }

        void CloseDB()
        {
            if (sqlc != null)
            {
                try { sqlc.Dispose(); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
                sqlc = null;
            }
        }

        public bool IsOpen
        {
            get { return sqlc != null; }
        }

        Clash? getClash(Guid guid)
        {
            Clash? clash = null;
            clashes.TryGetValue(guid, out clash);
            return clash;
        }

        Group? getGroup(Guid guid)
        {
            Group? group = null;
            groups.TryGetValue(guid, out group);
            return group;
        }

        GroupExt? getGroupExt(Guid guid)
        {
            var groupEx = default(GroupExt);
            groupExts?.TryGetValue(guid, out groupEx);
            return groupEx;
        }

        /// <summary>
        /// Rebuilds the group-to-clashes index from the loaded groups and clashes. Clashes with an
        /// empty GroupGUID belong to no group and are skipped. A clash that points at a group that
        /// is not loaded is only logged and stays out of every group.
        /// </summary>
        void makeGroupExts()
        {
            groupExts = new Dictionary<Guid, GroupExt>();
            foreach (var (_, group) in groups)
                groupExts.Add(group.GUID, new (group));
            foreach (var (_, clash) in clashes)
            {
                if (clash.GroupGUID == Guid.Empty)
                    continue;
                if (groupExts.TryGetValue(clash.GroupGUID, out var groupExt))
                {
                    groupExt = groupExts[clash.GroupGUID];
                    groupExt.clashes.Add(clash.GUID, clash);
                }
                else
                    Log.Write($"ERROR: clash group is missing: {clash.Name} {clash.Number}");
            }
        }

        public IEnumerable<IClash> Clashes
        {
            get
            {
                foreach (var (_, clash) in clashes)
                    yield return clash;
            }
        }

        public IEnumerable<IClashGroup> Groups
        {
            get
            {
                foreach (var (_, session) in groups)
                    yield return session;
            }
        }

        /// <summary>
        /// Each list item is cast to Clash, so it must come from this result's Clashes. Items not
        /// held in this result are ignored by removeClash.
        /// </summary>
        public ResultInfo RemoveClashes(List<IClash> list)
        {
            ResultInfo resErr = checkModify();
            if (resErr.IsOk is false)
                return resErr;
            lock (sqlc!)
                removeClashes(list.ConvertAll(x => x as Clash)!);
            return ResultInfo.Ok;
        }

        void removeClashes(List<Clash> list)
        {
            foreach (Clash clash in list)
                removeClash(clash);
        }

        /// <summary>
        /// Only removes the clash in memory. Its database row is deleted by the next flush through
        /// clashesRemoved.
        /// </summary>
        void removeClash(Clash clash)
        {
            if (clashes.ContainsKey(clash.internal_body.GUID))
            {
                clashes.Remove(clash.internal_body.GUID);
                // db_id 0 marks a clash that was never saved, so it has no row to delete.
                if (clash.internal_body.db_id != 0)
                {
                    clashesRemoved.Add(clash.internal_body.db_id);
                }
                // groupExts is null until makeGroupExts runs. Before that there is no index to
                // update.
                if (clash.GroupGUID != Guid.Empty && groupExts != null)
                {
                    var groupExt = getGroupExt(clash.GroupGUID);
                    groupExt!.clashes.Remove(clash.GUID);
                    // Marks the owning group changed so the next flush saves its new membership.
                    groupExt.group!.internal_body.changed = true;
                }
            }
        }

        public ResultInfo RemoveGroups(List<IClashGroup> list)
        {
            ResultInfo resErr = checkModify();
            if (resErr.IsOk is false)
                return resErr;
            lock (sqlc!)
                removeGroups(list.ConvertAll(x => x as Group)!);
            return ResultInfo.Ok;
        }

        void removeGroups(List<Group> list)
        {
            foreach (Group group in list)
                removeGroup(group);
        }

        /// <summary>
        /// Removing a group does not remove its clashes. They stay in the result with no group.
        /// </summary>
        void removeGroup(Group group)
        {
            if (groups.ContainsKey(group.internal_body.GUID))
            {
                groups.Remove(group.internal_body.GUID);
                groupsRemoved.Add(group.internal_body.db_id);
                if (groupExts != null)
                {
                    var groupExt = getGroupExt(group.GUID);
                    /// clear clash.groupGUID
                    foreach (var (_, cl) in groupExt!.clashes)
                        cl.GroupGUID = Guid.Empty;
                    groupExts.Remove(group.GUID);
                }
            }
        }

        public ResultInfo RemoveGroup(IClashGroup igroup)
        {
            ResultInfo resErr = checkModify();
            if (resErr.IsOk is false)
                return resErr;
            lock (sqlc!)
            {
                var group = igroup as Group;
                removeGroup(group!);
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Group numbers come from lastClashNumber, the same counter clashes use, so groups and
        /// clashes never share a number. The counter only grows; removed numbers are not reused.
        /// Passing fillNumber false leaves Number at its default.
        /// </summary>
        Group createGroup(string name = "Unknown", bool fillNumber = true)
        {
            var group = new Group(new SGroup
            {
                GUID = Guid.NewGuid(),
                Name = name
            });
            // Locks on the connection so concurrent creates cannot get the same number or add to
            // groups at the same time.
            lock (sqlc!)
            {
                if (fillNumber)
                    group.internal_body.Number = ++lastClashNumber;
                groups.Add(group.GUID, group);
            }
            return group;
        }

        public ResultInfo CreateGroup(out IClashGroup igroup)
        {
            ResultInfo resErr = checkModify();
            if (resErr.IsOk is false)
            {
                igroup = null;
                return resErr;
            }
            igroup = createGroup();
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Saves pending changes. On failure the in-memory state is reloaded from the database,
        /// which drops every unsaved edit. This is skipped when closing, since the state is about
        /// to be discarded anyway.
        /// </summary>
        public ResultInfo FlushChanges(bool closing = false)
        {
            ResultInfo resErr = checkModify();
            if (resErr.IsOk is false)
                return resErr;
            resErr = flushChanges();
            if (resErr.IsOk is false && closing is false)
                LoadAll();/// rollback unsaved data
            return resErr;
        }

        /// <summary>
        /// Writes the changes and, in the same transaction, updates the revision in the cache. If
        /// the cache update fails, the Ok result is not returned, so the local writes roll back
        /// too.
        /// </summary>
        ResultInfo flushChanges()
        {
            return try_transaction_commit(dbc =>
            {
                flushChanges(dbc);
                var rev = Instance.currentRevision!;
                // Runs only when the revision's result state still matches the one seen at start.
                // The revision then gets a new state GUID and a version for the test's category,
                // so anything holding the old GUID sees the result as changed.
                if (startResultState == rev.ResultState)
                {
                    rev.internal_body.ResultState_GUID = Guid.NewGuid();
                    rev.internal_body.Version = VersionByCategory(GetCategory((TestTypeEnum)rev.customization.Rule!.TestType));
                    var res = Instance.cache.try_transaction_commit(cdbc =>
                    {
                        Instance.cache.Update(ref rev.internal_body);
                        return ResultInfo.Ok;
                    });
                    if (res.IsOk is false)
                    {
                        return res;
                    }
                }
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Changes are allowed only when the database is open, writable, and this object is the
        /// project's current result. Any other case gives FailedPrecondition with nothing changed.
        /// </summary>
        ResultInfo checkModify()
        {
            if (sqlc == null || Instance.currentResult != this || IsRO)
                return new ResultInfo(Result.FailedPrecondition);
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Closes any open database first, then replaces the file for this project with an empty
        /// database.
        /// </summary>
        public ResultInfo Create(ralveto.Project prj)
        {
            Close();
            return CreateDB(s.FileLocation.FullLocalPath(prj), out sqlc);
        }

        public ResultInfo Open(ralveto.Project prj, bool isRO = false)
        {
            Close();
            return OpenDB(s.FileLocation.FullLocalPath(prj), isRO, out sqlc);
        }

        /// <summary>
        /// False when the path is null or empty as well as when no file exists there.
        /// </summary>
        public bool ExistDB(ralveto.Project prj)
        {
            var path = s.FileLocation.FullLocalPath(prj);
            if (string.IsNullOrEmpty(path) is false && File.Exists(path))
                return true;
            return false;
        }

        /// <summary>
        /// A failed delete is only logged; the caller is not told.
        /// </summary>
        public void Delete(ralveto.Project prj)
        {
            var path = s.FileLocation.FullLocalPath(prj);
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Replaces all in-memory state with the database contents. Pending removals are dropped,
        /// and groupExts is set to null so the group index must be rebuilt by makeGroupExts. Row
        /// ids become db_id, which marks each clash and group as already saved.
        /// </summary>
        public ResultInfo LoadAll()
        {
            return try_transaction_rollback(dbc =>
            {
                clashes.Clear();
                groups.Clear();
                clashesRemoved.Clear();
                groupsRemoved.Clear();
                groupExts = null;
                foreach (var dbsClash in dbc.Table<ClashesTestResult.dbClash>().Deferred())
                {
                    var clash_body = SClash.Deserialize(dbsClash.body);
                    clash_body.db_id = dbsClash.id;
                    clashes.Add(clash_body.GUID, new Clash(clash_body));
                }
                foreach (var dbsGroup in dbc.Table<ClashesTestResult.dbGroup>().Deferred())
                {
                    var group_body = SGroup.Deserialize(dbsGroup.body);
                    group_body.db_id = dbsGroup.id;
                    groups.Add(group_body.GUID, new Group(group_body));
                }
                // A database with no stored counter starts numbering from 0.
                lastClashNumber = sqlc!.Find<ClashesTestResult.ParamAsLong>((int)ParamIDX.LastClashNumber)?.value ?? 0;
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Clears the removal lists too, so removals that were never flushed are lost.
        /// </summary>
        public void Close()
        {
            CloseDB();
            clashes.Clear();
            groups.Clear();
            clashesRemoved.Clear();
            groupsRemoved.Clear();
        }

        /// <summary>
        /// Opens writable, compacts the file, and always closes afterwards, even on failure. Any
        /// database this object had open is closed by Open first, and is not reopened.
        /// </summary>
        public ResultInfo Vacuum(ralveto.Project prj)
        {
            var resInfo = Open(prj);
            if (resInfo.IsOk is false)
                return resInfo;
            try
            {
                sqlc!.Execute("VACUUM");
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                resInfo = ResultInfo.FromException(ex);
            }
            Close();
            return resInfo;
        }

        /// <summary>
        /// Decides which grouping kinds have data for this run. The selection, workset and category
        /// kinds are always valid. Location kinds are valid only when asked for and present in the
        /// scene, so later lookups for missing data are skipped instead of giving empty results.
        /// </summary>
        MetadataContext createMetadataContext(bool isRunTest, ref SClashesTestCustomization custom)
        {
            var context = new MetadataContext() { IsRunTest = isRunTest };
            context.validMetadata = new HashSet<int>();
            context.groupsByEntityID = new Dictionary<EntityID, List<Clash>>();
            context.groupsByString = new Dictionary<string, List<Clash>>();
            context.groupsByLong = new Dictionary<long, List<Clash>>();
            context.groupNoProp = new List<Clash>();
            context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Selection);
            context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Proximity);
            context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.ChainedProximity);
            context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Property);
            if (custom.ClashMetadata.IsLevel || custom.ClashMetadata.CollectAll)
            {
                // The test's own level settings win over the project-wide level settings. In both
                // cases Level becomes valid only when the level link id is valid and not empty.
                if (custom.LevelModel.IsUseThisSettings)
                {
                    var levelLink = entityIdBySceneBindUniqueId(custom.LevelModel.linkIdNamed).Value;
                    if (levelLink.EntityId.IsValid)
                    {
                        if (!levelLink.EntityId.IsEmpty)
                        {
                            context.LinkIdLevels = levelLink.EntityId;
                            context.IsUseLevelAboveClash = custom.LevelModel.IsUseLevelAboveClash;
                            context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Level);
                        }
                    }
                }
                else
                {
                    var levelLink = global::project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed;
                    if (levelLink.EntityId.IsValid)
                    {
                        if (!levelLink.EntityId.IsEmpty)
                        {
                            context.LinkIdLevels = levelLink.EntityId;
                            context.IsUseLevelAboveClash = global::project.settings.VisualTabModelImpl.Instance.Level.IsUseLevelAbovePoint;
                            context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Level);
                        }
                    }
                }
            }
            if (custom.ClashMetadata.IsRoom || custom.ClashMetadata.CollectAll)
            {
                if (SceneBuilder.Instance.IsExistRooms)
                {
                    context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Room);
                }
            }
            if (custom.ClashMetadata.IsArea || custom.ClashMetadata.CollectAll)
            {
                if (SceneBuilder.Instance.IsExistAreas)
                {
                    context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Area);
                }
            }
            if (custom.ClashMetadata.IsSpace || custom.ClashMetadata.CollectAll)
            {
                if (SceneBuilder.Instance.IsExistSpaces)
                {
                    context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Space);
                }
            }
            if (custom.ClashMetadata.IsZone || custom.ClashMetadata.CollectAll)
            {
                if (SceneBuilder.Instance.IsExistZones)
                {
                    context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Zone);
                }
            }
            if (custom.ClashMetadata.IsGrid || custom.ClashMetadata.CollectAll)
            {
                if (SceneBuilder.Instance.IsExistGrids)
                {
                    context.validMetadata.Add((int)SClashesTestGrouping.TypeEnum.Grid);
                }
            }
            context.LocalizationCtx = LocalizationContext.Create();
            return context;
        }

        /// <summary>
        /// An empty or missing name format gets a single literal "Clash", so every clash gets a
        /// non-empty name.
        /// </summary>
        void validateClashNaming(ref SClashesTestCustomization custom)
        {
            if (custom.ClashNaming.NameFormat?.Count > 0)
                return;
            var nameFormat = new List<SClashesNameFormatItem>()
            {
                new SClashesNameFormatItem() { Text = "Clash" }
            };
            custom.ClashNaming.NameFormat = nameFormat;
        }

        /// <summary>
        /// Joins the name format items in order. Key 0 adds literal text. The element and part keys
        /// add the scene name of that side's object or geometry; the second-side keys pass true.
        /// Any other key adds nothing.
        /// </summary>
        string computeClashName(SceneBuilder.ClashesPair pair, ref SClashesTestCustomization custom)
        {
            var nameFormat = custom.ClashNaming.NameFormat!;
            var name = new StringBuilder();
            foreach (var item in nameFormat)
            {
                EntityID entityID = new (-1, -1, 0);
                switch ((SClashesTestClashNaming.NameFormatKeys)item.Key)
                {
                    case 0:
                        {
                            if (!string.IsNullOrEmpty(item.Text))
                                name.Append(item.Text);
                        }
                        break;
                    case SClashesTestClashNaming.NameFormatKeys.ElementA:
                        entityID = pair.FirstObject(false);
                        break;
                    case SClashesTestClashNaming.NameFormatKeys.ElementB:
                        entityID = pair.FirstObject(true);
                        break;
                    case SClashesTestClashNaming.NameFormatKeys.GeometryA:
                        entityID = pair.Geometry(false);
                        break;
                    case SClashesTestClashNaming.NameFormatKeys.GeometryB:
                        entityID = pair.Geometry(true);
                        break;
                }
                // Only items that set an entity reach this point with a valid id, so literal text
                // is never followed by a scene name.
                if (entityID.IsValid)
                {
                    var evvirelName = SceneProps.Instance.GetEvvirelName(entityID, "Unknown");
                    if (string.IsNullOrEmpty(evvirelName) is false)
                        name.Append(evvirelName);
                }
            }
            return name.ToString();
        }

#if REPEAT_OF_BUILDGROUPNAME // written for a name-format model with scripts and union items the tree does not hold; BuildGroupName (ClashesAPI.ClashesTestResultManualIssues.cs) names groups from SClashesTestGrouping's NameFormatKeys
        /// <summary>
        /// Builds a group's display name from its name format, using clashes as sample data. The
        /// first clash is taken only when a script or selection item first needs one. An empty list
        /// makes First throw at that point.
        /// </summary>
        async Task<(ResultInfo, string)> computeGroupName(MetadataContext context, SClashesTestGrouping grouping, List<Clash> clashes)
        {
            var name = new StringBuilder();
            Clash? clash = null;
            VMLMetaData.Context ctx = new(); /// GC: about 4Kb
            SClashesTestGrouping.Item tmpItem = new(){ SelectionValue = default }; /// SelectValue struct because of C# restriction on mutable union arrays
            var items = grouping.Items!;
            foreach (var nameFormat in grouping.NameFormat!)
            {
                SClashesTestGrouping.Item? item = default;
                string? text = null;
                EntityID entityID = new(-1, -1, 0);
                switch ((SClashesTestGrouping.TypeEnum)nameFormat.Key)
                {
                    case 0:
                        {
                            var dataItem = nameFormat as SClashesNameFormatItemStr;
                            if (dataItem is not null)
                                if (string.IsNullOrEmpty(dataItem.Text) is false)
                                    name.Append(dataItem.Text);
                        }
                        break;
                    case SClashesTestGrouping.TypeEnum.VMLScript:
                        {
                            var dataItem = nameFormat as SClashesNameFormatItemVMLScript;
                            if (dataItem is not null)
                                if (string.IsNullOrEmpty(dataItem.VMLScript) is false)
                                {
                                    var (code, vml, error) = context.ClosedRevit.compileVML(nameof(ClashesTestResult), dataItem.VMLScript);
                                    // A script that fails to compile stops the whole name build
                                    // and returns its error with a null name.
                                    if (code != ResultCode.OK)
                                        return (new (code, error.ToString()), null);
                                    if (clash is null)
                                        clash = clashes.First();
                                    using var locElem = context.LocalizationCtx.NewElement();
                                    var (err, outValue) = await context.ClosedRevit.runVML_clash(vml!, ctx, new ((Property)PropNamesVML.Clash, clash!)!, locElem);
                                    if (err != null)
                                    {
                                        var exInfo = err as ClosedRevit.runVML_exception;
                                        if (exInfo != null)
                                            return (new (Result.InvalidArgument, exInfo.message), null);
                                        else
                                            return (new (Result.InvalidArgument, err.Message), null);
                                    }
                                    // A null script result counts as empty text.
                                    text = ((string)outValue!.value)??"";
                                }
                        }
                        break;
                    /// following types cannot be localized and we actually don't want to localized it
                    /// since, we don't know in which language the grouping is compiled, so we want to show it in construct-language like now
                    case SClashesTestGrouping.TypeEnum.Level:
                        // These location items read from the clash already picked by an earlier
                        // script or selection item. If no such item came before, clash is still
                        // null and nothing is added.
                        text = clash?.Level;
                        break;
                    case SClashesTestGrouping.TypeEnum.Grid:
                        text = clash?.ClosestGrid?.ToString();
                        break;
                    case SClashesTestGrouping.TypeEnum.Room:
                        text = clash?.Room;
                        break;
                    case SClashesTestGrouping.TypeEnum.Zone:
                        text = clash?.Zone;
                        break;
                    case SClashesTestGrouping.TypeEnum.Area:
                        text = clash?.Area;
                        break;
                    case SClashesTestGrouping.TypeEnum.Space:
                        text = clash?.Space;
                        break;
                    default: /// groupingnameformat as entityid
                        {
                            foreach (var gitem in items)
                            {
                                // Finds the grouping item whose type matches this name format key;
                                // the first match wins.
                                if (nameFormat.Key == (int)gitem.Type)
                                {
                                    item = gitem;
                                    tmpItem.UnionValue = gitem.UnionValue;
                                    tmpItem.Flag = gitem.Flag;
                                    tmpItem.Type = gitem.Type;
                                    break;
                                }
                            }
                            if (item is not null && item.HasValue)
                            {
                                var dataItem = item.Value!;
                                switch (dataItem.Type)
                                {
                                    case SClashesTestGrouping.TypeEnum.InstanceMetadataSelection:
                                    case SClashesTestGrouping.TypeEnum.TypeMetadataSelection:
                                    case SClashesTestGrouping.TypeEnum.MetadataSelection:
                                        {
                                            if (clash is null)
                                                clash = clashes.First();
                                            List<EntityID> entityIDs = new();
                                            // Select 1 means the second object, 2 the first
                                            // geometry, 3 the second geometry, and any other value
                                            // the first object. The same mapping is used in
                                            // getClashEntityId.
                                            switch (dataItem.Selection.Select)
                                            {
                                                case 1:
                                                    clash.FirstObject(true, entityIDs);
                                                    break;
                                                case 2:
                                                    clash.Geometry(false, entityIDs);
                                                    break;
                                                case 3:
                                                    clash.Geometry(true, entityIDs);
                                                    break;
                                                default:
                                                    clash.FirstObject(false, entityIDs);
                                                    break;
                                            }
                                            if (entityIDs.Count > 0)
                                            {
                                                tmpItem.SelectionValue.Entity = entityIDs[0];
                                                entityID = entityIDs[0];
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                        break;
                }
                // A valid entity's scene name takes precedence over text. Text is used only when
                // no entity was resolved.
                if (entityID.IsValid)
                {
                    var evvirelName = await SceneProps.Instance.GetEvvirelNameAsync(context, entityID);
                    if (string.IsNullOrEmpty(evvirelName) is false)
                        name.Append(evvirelName);
                }
                else if (string.IsNullOrEmpty(text) is false)
                    name.Append(text);
            }
            return (ResultInfo.Ok, name.ToString());
        }

#endif
        /// <summary>
        /// Turns on collection of every location field that grouping needs, from both the name
        /// format and the grouping items. Nothing is enabled when there are no grouping items, even
        /// if the name format uses location keys. Flags are only set, never cleared.
        /// </summary>
        void validateClashMetadata(ref SClashesTestCustomization custom)
        {
            if (custom.Grouping.Items == null || custom.Grouping.Items.Count == 0)
                return;
            if (custom.Grouping.NameFormat?.Count > 0)
                foreach (var nf in custom.Grouping.NameFormat)
                    switch ((SClashesTestGrouping.NameFormatKeys)nf.Key)
                    {
                        case SClashesTestGrouping.NameFormatKeys.SelectionLevel: custom.ClashMetadata.IsLevel = true; break;
                        case SClashesTestGrouping.NameFormatKeys.SelectionGrid: custom.ClashMetadata.IsGrid = true; break;
                        case SClashesTestGrouping.NameFormatKeys.SelectionRoom: custom.ClashMetadata.IsRoom = true; break;
                        case SClashesTestGrouping.NameFormatKeys.SelectionZone: custom.ClashMetadata.IsZone = true; break;
                        case SClashesTestGrouping.NameFormatKeys.SelectionArea: custom.ClashMetadata.IsArea = true; break;
                        case SClashesTestGrouping.NameFormatKeys.SelectionSpace: custom.ClashMetadata.IsSpace = true; break;
                    }
            foreach (var item in custom.Grouping.Items)
            {
                switch ((SClashesTestGrouping.TypeEnum)item.Type)
                {
                    case SClashesTestGrouping.TypeEnum.Level: custom.ClashMetadata.IsLevel = true; break;
                    case SClashesTestGrouping.TypeEnum.Grid: custom.ClashMetadata.IsGrid = true; break;
                    case SClashesTestGrouping.TypeEnum.Room: custom.ClashMetadata.IsRoom = true; break;
                    case SClashesTestGrouping.TypeEnum.Zone: custom.ClashMetadata.IsZone = true; break;
                    case SClashesTestGrouping.TypeEnum.Area: custom.ClashMetadata.IsArea = true; break;
                    case SClashesTestGrouping.TypeEnum.Space: custom.ClashMetadata.IsSpace = true; break;
                }
            }
        }

        /// <summary>
        /// Fills a clash's location fields and adds the time spent to runStat, per kind and in
        /// total. A fresh run clears every field first, so values left from an earlier run never
        /// survive. Each requested kind is cleared again and stays null when the scene lacks that
        /// data.
        /// </summary>
        void computeClashMetadata(Clash clash, MetadataContext context, SClashesTestClashMetadata clashMetadata, RunTestStat runStat)
        {
            var totalSW = Stopwatch.StartNew();
            if (context.IsRunTest)
            {
                clash.Level = null;
                clash.Room = null;
                clash.Zone = null;
                clash.Area = null;
                clash.Space = null;
                clash.GridsInProximity = null;
                clash.ClosestGrid = null;
            }
            if (clashMetadata.IsLevel || clashMetadata.CollectAll)
            {
                clash.Level = null;
                if (context.IsValid(SClashesTestGrouping.TypeEnum.Level))
                {
                    var swLevels = Stopwatch.StartNew();
                    if (SceneBuilder.Instance.GetLevelsAroundY(context.LinkIdLevels, clash.Center.y, out var levelAbove, out var levelBelow))
                    {
                        SceneBuilder.LevelMem? levelBackup = null;
                        // With IsUseLevelAboveClash set, the level below the centre is preferred
                        // and the one above is the fallback. Otherwise the level above is
                        // preferred. Level stays null when neither exists.
                        if (context.IsUseLevelAboveClash)
                        {
                            levelBackup = levelBelow ?? levelAbove;
                        }
                        else
                        {
                            levelBackup = levelAbove ?? levelBelow;
                        }
                        clash.Level = levelBackup?.name;
                    }
                    swLevels.Stop();
                    runStat.debugMetadataElapsed_Levels += swLevels.ElapsedMilliseconds;
                }
            }
            if (clashMetadata.IsRoom || clashMetadata.CollectAll)
            {
                clash.Room = null;
                if (context.IsValid(SClashesTestGrouping.TypeEnum.Room))
                {
                    var swRooms = Stopwatch.StartNew();
                    var room = SceneBuilder.Instance.FindRoomByPoint(clash.Center);
                    clash.Room = room?.Name;
                    swRooms.Stop();
                    runStat.debugMetadataElapsed_Rooms += swRooms.ElapsedMilliseconds;
                }
            }
            if (clashMetadata.IsZone || clashMetadata.CollectAll)
            {
                clash.Zone = null;
                if (context.IsValid(SClashesTestGrouping.TypeEnum.Zone))
                {
                    var swZones = Stopwatch.StartNew();
                    var zone = SceneBuilder.Instance.FindZoneByPoint(clash.Center);
                    clash.Zone = zone?.Name;
                    swZones.Stop();
                    runStat.debugMetadataElapsed_Zones += swZones.ElapsedMilliseconds;
                }
            }
            if (clashMetadata.IsArea || clashMetadata.CollectAll)
            {
                clash.Area = null;
                if (context.IsValid(SClashesTestGrouping.TypeEnum.Area))
                {
                    var swAreas = Stopwatch.StartNew();
                    var area = SceneBuilder.Instance.FindAreaByPoint(clash.Center);
                    clash.Area = area?.Name;
                    swAreas.Stop();
                    runStat.debugMetadataElapsed_Areas += swAreas.ElapsedMilliseconds;
                }
            }
            if (clashMetadata.IsSpace || clashMetadata.CollectAll)
            {
                clash.Space = null;
                if (context.IsValid(SClashesTestGrouping.TypeEnum.Space))
                {
                    var swSpaces = Stopwatch.StartNew();
                    var space = SceneBuilder.Instance.FindSpaceByPoint(clash.Center);
                    clash.Space = space?.Name;
                    swSpaces.Stop();
                    runStat.debugMetadataElapsed_Spaces += swSpaces.ElapsedMilliseconds;
                }
            }
            if (clashMetadata.IsGrid || clashMetadata.CollectAll)
            {
                clash.GridsInProximity = null;
                clash.ClosestGrid = null;
                if (context.IsValid(SClashesTestGrouping.TypeEnum.Grid))
                {
                    var swGrids = Stopwatch.StartNew();
                    // Returns the grids near the centre and, through the out parameter, the
                    // closest one. The context's cache is shared across clashes within one run.
                    clash.GridsInProximity = SceneBuilder.Instance.FindGridsByPoint(clash.Center, context.GridsIntersectionCache, context.GridsStoreInProximity, context.GridsProximityValue, out var closestGrid);
                    clash.ClosestGrid = closestGrid;
                    swGrids.Stop();
                    runStat.debugMetadataElapsed_Grids += swGrids.ElapsedMilliseconds;
                }
            }
            totalSW.Stop();
            runStat.debugMetadataElapsed_Total += totalSW.ElapsedMilliseconds;
        }

        /// <summary>
        /// Only Selection items resolve to an entity. Every other type, or a selection that
        /// finds nothing, gives EntityID.Invalid.
        /// </summary>
        EntityID getClashEntityId(MetadataContext context, ref SClashesTestGrouping.Item groupingItem, Clash clash)
        {
            if (groupingItem.Type == (int)SClashesTestGrouping.TypeEnum.Selection)
            {
                var entityIDs = new List<EntityID>();
                switch (groupingItem.Selection.Select)
                {
                    case 1:
                        clash.FirstObject(true, entityIDs);
                        break;
                    case 2:
                        clash.Geometry(false, entityIDs);
                        break;
                    case 3:
                        clash.Geometry(true, entityIDs);
                        break;
                    default:
                        clash.FirstObject(false, entityIDs);
                        break;
                }
                if (entityIDs.Count > 0)
                    return entityIDs[0];
            }
            return EntityID.Invalid;
        }

        /// <summary>
        /// Returns the location value a grouping item groups by. Grid uses the closest grid's text.
        /// Types with no location value give null.
        /// </summary>
        string? getClashMetadata(MetadataContext context, ref SClashesTestGrouping.Item groupingItem, Clash clash)
        {
            switch ((SClashesTestGrouping.TypeEnum)groupingItem.Type)
            {
                case SClashesTestGrouping.TypeEnum.Level: return clash.Level;
                case SClashesTestGrouping.TypeEnum.Grid: return clash.ClosestGrid?.ToString();
                case SClashesTestGrouping.TypeEnum.Room: return clash.Room;
                case SClashesTestGrouping.TypeEnum.Zone: return clash.Zone;
                case SClashesTestGrouping.TypeEnum.Area: return clash.Area;
                case SClashesTestGrouping.TypeEnum.Space: return clash.Space;
                default: return null;
            }
        }

        /// <summary>
        /// Groups clashes that share the same resolved entity. Clashes with no entity all share
        /// EntityID.Invalid and end up in one group.
        /// </summary>
        void groupindByEntityIdKey(MetadataContext context, SClashesTestGrouping.Item groupingItem, List<Clash> lst, List<List<Clash>> result)
        {
            foreach (var clash in lst)
            {
                var entityID = getClashEntityId(context, ref groupingItem, clash);
                if (context.groupsByEntityID.TryGetValue(entityID, out var groupLst))
                    groupLst.Add(clash);
                else
                    context.groupsByEntityID.Add(entityID, new() { clash });
            }
            foreach (var groupLst in context.groupsByEntityID.Values)
                result.Add(groupLst);
            // The dictionary lives in the context and is reused, so it is cleared here. The lists
            // already added to result stay valid because only the dictionary is cleared, not the
            // lists.
            context.groupsByEntityID.Clear();
        }
    }
}
} /// namespace Evvirel.Clashes
