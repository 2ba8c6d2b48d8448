/*
 * Keeps the clash tests in memory, stores them in a per-project SQLite file, and converts their
 * boxes and cameras between stored and viewer coordinates. Conversions from stored shapes start
 * from the absolute values. When the linked entity has a transform, they use the bound values
 * mapped through that transform instead, and then move the position into viewer space. Sync and
 * preview calls run a chain of guards before handing work to currentResult, and the sync wraps its
 * work in screenshot setup and restore. The nested Cache opens or rebuilds the database file and
 * writes each record as a serialized blob through commit or rollback transaction wrappers that can
 * nest.
 */
using amazon.lib;
using amazon.lib.Notifier;
using aux;
using settings;
using SQLite;
using System.Threading.Tasks;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using vim;
using System.Collections.Immutable;

namespace Evvirel.Clashes {
    public partial class ClashesAPI {
        /// <summary>
        /// Created on first read from SingletonFT and stored in instance, so later reads return the
        /// stored object.
        /// </summary>
        public static ClashesAPI Instance => instance ??= SingletonFT<ClashesAPI>.Instance;

        #region event tracking
        object actionsLock = new object();
        private List<ClashesAPI.ClashesTest> addedTests = new List<ClashesAPI.ClashesTest>();
        private List<ClashesAPI.ClashesTest> removedTests = new List<ClashesAPI.ClashesTest>();
        /// <summary>
        /// Being a dictionary, it holds each test at most once, with one ChangedField value per
        /// test.
        /// </summary>
        private Dictionary<ClashesAPI.ClashesTest, ChangedField> changedTest = new Dictionary<ClashesAPI.ClashesTest, ChangedField>();
        #endregion event tracking

        private Cache cache = new Cache();
        private WebApi web = new WebApi();

        /// <summary>
        /// Tests keyed by GUID; saveCustomizationChanges walks every entry of this map.
        /// </summary>
        ConcurrentDictionary<Guid, ClashesTest> mapClashesTests = new ConcurrentDictionary<Guid, ClashesAPI.ClashesTest>();
        public ClashesAPI() {
        }

        #region helpers
        /// <summary>
        /// With an initial and maximum count of 1, only one holder can be inside at a time.
        /// </summary>
        SemaphoreSlim semaphoreWeb = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Asks SceneProps for the entity's scene bind and returns its sceneBindUniqueId paired
        /// with the entity's Name.
        /// </summary>
        static SPermanentLinkIdNamed sceneBindUniqueIdByEntityId(EntityIdNamed entityIdNamed) {
            SceneProps.Instance.Find(entityIdNamed.EntityId, out var sceneBindUniqueId);
            return new SPermanentLinkIdNamed {
                sceneBindUniqueId = sceneBindUniqueId.sceneBindUniqueId,
                Name = entityIdNamed.Name
            };
        }

        /// <summary>
        /// Saves each test's local customization through the given connection. A missing local
        /// revision or customization counts as not saved. The loop never stops early, so every
        /// customization gets its save call even after one reports a change. For example, with
        /// three tests where only the second saves, the result is Ok; with none saving it is
        /// NotChanged.
        /// </summary>
        private amazon.lib.ResultInfo saveCustomizationChanges(SQLiteConnection dbc) {
            bool updated = false;
            foreach (var item in mapClashesTests) {
                if (item.Value.local_revision?.customization?.saveChanges(dbc) ?? false) {
                    updated = true;
                }
            }
            if (!updated) {
                return new ResultInfo(Result.NotChanged);
            }
            return ResultInfo.Ok;
        }
        #endregion helpers

        /// <summary>
        /// If linkEntityId is valid and its transform is found, the bound values moved through that
        /// transform replace the absolute ones. Otherwise the stored absolute box is used as is.
        /// Only the center is then moved from world into viewer space.
        /// </summary>
        static ClashesAPI.Box convert(SBox sBox, EntityID linkEntityId) {
            SBoxD sd = sBox.Abs;
            vim.Vector3d c = sd.Center;
            vim.Vector3d ext = sd.Ext;
            vim.Vector3 up = sd.Up;
            vim.Vector3 right = sd.Right;
            Bind3D bind3D = SceneBuilder.Handle.project.bind3D;
            if (linkEntityId.IsValid && bind3D.GetTransform(linkEntityId, out var transform)) {
                c = transform.TransformPoint(sBox.Bind.Center);
                ext = transform.TransformVector(sBox.Bind.Ext);
                up = transform.TransformVector(sBox.Bind.Up);
                right = transform.TransformVector(sBox.Bind.Right);
            }
            // Transforming the extent can give negative components, so each one is made
            // non-negative; for example (-2, 1, 3) becomes (2, 1, 3).
            ext = new vim.Vector3d(Mathd.Abs(ext.x), Mathd.Abs(ext.y), Mathd.Abs(ext.z));
            return new ClashesAPI.Box {
                Center = bind3D.ConvertWorldToViewer(c).toUnity2(),
                Ext = ext.toUnity2(),
                Up = up.toUnity2().normalized,
                Right = right.toUnity2().normalized
            };
        }

        /// <summary>
        /// Same choice between absolute and transformed bound values as for boxes. Only the
        /// position goes through world-to-viewer, the direction vectors are not normalized, and Fov
        /// is copied from the stored camera.
        /// </summary>
        static ClashesAPI.Camera convert(SCamera sCamera, EntityID linkEntityId) {
            SCameraD sd = sCamera.Abs;
            vim.Vector3d pos = sd.Pos;
            vim.Vector3 fwd = sd.Forward;
            vim.Vector3 up = sd.Up;
            Bind3D bind3D = SceneBuilder.Handle.project.bind3D;
            if (linkEntityId.IsValid && bind3D.GetTransform(linkEntityId, out var transform)) {
                pos = transform.TransformPoint(sCamera.Bind.Pos);
                fwd = transform.TransformVector(sCamera.Bind.Forward);
                up = transform.TransformVector(sCamera.Bind.Up);
            }
            return new ClashesAPI.Camera {
                Position = bind3D.ConvertWorldToViewer(pos).toUnity2(),
                Forward = fwd.toUnity2(),
                Up = up.toUnity2(),
                Fov = sCamera.Fov
            };
        }

        /// <summary>
        /// Reverse of the box conversion: the viewer center is moved to world space and stored as
        /// Abs. The same values are then mapped through the inverse transform of the linked entity
        /// to form Bind. With no valid link or transform, Bind holds the same values as Abs.
        /// </summary>
        static SBox convert(ClashesAPI.Box val, EntityID linkEntityId) {
            Bind3D bind3D = SceneBuilder.Handle.project.bind3D;
            vim.Vector3d center = val.Center.ToVimVector3d();
            vim.Vector3d ext = val.Ext.ToVimVector3d();
            vim.Vector3 up = val.Up.ToVimVector3();
            vim.Vector3 right = val.Right.ToVimVector3();

            // Only the center moves between viewer and world space; extent and axes are taken as
            // given.
            center = bind3D.ConvertViewerToWorld(center);
            var ret = new SBox {
                Abs = new SBoxD {
                    Center = center,
                    Ext = ext,
                    Up = up,
                    Right = right,
                    }
            };
            if (linkEntityId.IsValid && bind3D.GetTransform(linkEntityId, out var transform)) {
                center = transform.TransformPointInv(center);
                ext = transform.TransformVectorInv(ext);
                up = transform.TransformVectorInv(up);
                right = transform.TransformVectorInv(right);
            }
            // Built after the optional inverse transform, so Bind is in the linked entity's local
            // frame when a transform exists.
            ret.Bind = new SBoxD { Center = center, Ext = ext, Up = up, Right = right };
            return ret;
        }

        /// <summary>
        /// Reverse of the camera conversion: Abs gets world-space values, and Bind gets the same
        /// values in the linked entity's frame or unchanged when there is no link. Fov is set on
        /// the result at the end.
        /// </summary>
        static SCamera convert(ClashesAPI.Camera val, EntityID linkEntityId) {
            Bind3D bind3D = SceneBuilder.Handle.project.bind3D;
            vim.Vector3d pos = val.Position.ToVimVector3d();
            vim.Vector3 fwd = val.Forward.ToVimVector3();
            vim.Vector3 up = val.Up.ToVimVector3();

            pos = bind3D.ConvertViewerToWorld(pos);
            var ret = new SCamera {
                Abs = new SCameraD {
                    Pos = pos,
                    Forward = fwd,
                    Up = up,
                    }
            };
            if (linkEntityId.IsValid && bind3D.GetTransform(linkEntityId, out var transform)) {
                pos = transform.TransformPointInv(pos);
                fwd = transform.TransformVectorInv(fwd);
                up = transform.TransformVectorInv(up);
            }
            ret.Bind = new SCameraD { Pos = pos, Forward = fwd, Up = up };
            ret.Fov = val.Fov;
            return ret;
        }

        /// <summary>
        /// Fails when the API is not open or no test is current, and returns ReadOnly in read-only
        /// mode, in that order. Clash stats are always written and issue stats only when
        /// setIssuesStat is true. The revision's ResultState is then copied into the stat and the
        /// revision body is stored in one committed transaction.
        /// </summary>
        public ResultInfo SetCurrentTestStats(SClashesTestStat stats, bool setIssuesStat = true) {
            if (!IsOpen()) {
                return new ResultInfo(Result.Failed, UserText.ClashDetection_ClashAPINotOpen);
            }
            if (currentTest == null) {
                return new ResultInfo(Result.Failed, "ClashesAPI.CurrentTest not open");
            }
            if (IsRO) {
                return new ResultInfo(Result.ReadOnly, UserText.ClashDetection_ClashAPIROMode);
            }
            var rev = currentRevision;
            rev.internal_body.Stat.SetClashes(stats);
            if (setIssuesStat) {
                rev.internal_body.Stat.SetIssues(stats);
            }
            rev.internal_body.Stat.ResultState = rev.ResultState;
            // The lambda returns Ok, so the transaction commits unless Update throws.
            return cache.try_transaction_commit(dbc => {
                cache.Update(ref rev.internal_body);
                return ResultInfo.Ok;
            });
        }
        /// <summary>
        /// Hooks permission changes, incoming clash-test operations, room readiness and scene
        /// loading to their handlers.
        /// </summary>
        void subscribe() {
            vim.Marker.api.OnPermissionsChanged += onPermissionsChanged;
            NetworkBaseClient.Instance.OnClashTestsOperation += OnClashTestsOperation;
            NetworkBaseClient.Instance.OnRoomReadyEstablished += opOnlineOn;
            SceneLoader.Instance.SceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// The message bytes are not read; any incoming operation just triggers opNotifier(null)
        /// once a project is set.
        /// </summary>
        private void OnClashTestsOperation(byte[] msg) {
            if (project == null) {
                return;
            }
            opNotifier(null);
        }

        /// <summary>
        /// Runs the checks in order: API open, a current test, a loaded scene, then not read-only.
        /// Next the test must be local or locked by this user, and the user's rights on it must be
        /// Admin. Any failed check returns with a null stat. On success, the result of
        /// currentResult.SyncITAsync and the stats gathered in progress are returned together.
        /// </summary>
        public async Task<(ResultInfo result, RunTestStat stat)> SyncITAsync(CancellationToken cancellationToken, bool reviewedOnlyForManualTest, ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration, ProgressData progress, bool isRunAndSyncOperation) {

            if (!IsOpen()) {
                return (new ResultInfo(Result.Failed, UserText.ClashDetection_ClashAPINotOpen), null);
            }

            if (currentTest == null) {
                return (new ResultInfo(Result.Failed, "ClashesAPI.CurrentTest not open"), null);
            }

            if (SceneBuilder.Instance == null) {
                return (new ResultInfo(Result.Failed, "ClashesAPI: Scene not loaded"), null);
            }

            if (IsRO) {
                return (new ResultInfo(Result.ReadOnly, UserText.ClashDetection_ClashAPIROMode), null);
            }

            if (!currentTest.IsLocal && !currentTest.IsLockedByMe) {
                return (new ResultInfo(Result.ReadOnly), null);
            }

            RightsEnum rights = GetRights(currentTest.GUID);
            if (rights != RightsEnum.Admin) {
                return (new ResultInfo(Result.ReadOnly), null);
            }

            using (new LogStopwatch("ClashesAPI.SyncITAsync")) {
                // Screen settings are changed for the screenshots taken during sync, and the saved
                // values are put back after the await.
                var storedContext = PrepareForScreenshot(currentTest);
                ResultInfo res = await currentResult.SyncITAsync(cancellationToken, reviewedOnlyForManualTest, overrideClashIssueGeneration, progress, isRunAndSyncOperation);
                RestoreFromScreenshots(storedContext);
                global::UnityEngine.Debug.Log($"{currentTest?.Name ?? "null test"} \nSync: {res.res}" + (progress.stats.GetLogString() ?? "null stats"));
                return (res, progress.stats);
            }
        }

        /// <summary>
        /// Uses the same first four checks as SyncITAsync, but needs no lock or Admin rights, since
        /// it only reads preview data. On failure the data part is default.
        /// </summary>
        public (ResultInfo res, SyncPreviewData data) GetSyncPreviewData(CancellationToken cancellationToken) {
            if (!IsOpen()) {
                return (new ResultInfo(Result.Failed, UserText.ClashDetection_ClashAPINotOpen), default);
            }

            if (currentTest == null) {
                return (new ResultInfo(Result.Failed, "ClashesAPI.CurrentTest not open"), default);
            }

            if (SceneBuilder.Instance == null) {
                return (new ResultInfo(Result.Failed, "ClashesAPI: Scene not loaded"), default);
            }

            if (IsRO) {
                return (new ResultInfo(Result.ReadOnly, UserText.ClashDetection_ClashAPIROMode), default);
            }

            using (new LogStopwatch("ClashesAPI.GetSyncPreviewData")) {
                var data = currentResult.GetSyncPreviewData();
                return (new ResultInfo(Result.Ok), data);
            }
        }

        /// <summary>
        /// Clears the tree selection, records the three 3D display settings it will change, and
        /// hides issue bubbles. It shows grids in ByCameraAndPoint mode only when the test's
        /// screenshot settings ask for grids. It then connects camera margins that center the
        /// screenshot area on screen. The returned context is what RestoreFromScreenshots needs.
        /// </summary>
        public static StoredContext PrepareForScreenshot(ClashesTest currentTest) {
            using (new SceneBuilder.CollectChangedVisualState(false)) {
                SceneBuilder.Instance?.TreeModel?.UnSelectedAll();
            }
            var app = SettingsServiceBase.Instance.CurrentSettings;
            var ret = new StoredContext {
                ShowIssueBubblesIn3D = app.ShowIssueBubblesIn3D.Value,
                ShowGridsIn3D = app.ShowGridsIn3D.Value,
                GridsIn3DMode = app.GridsIn3DMode.Value
            };
            app.ShowIssueBubblesIn3D.Value = false;

            var test = currentTest;
            var issueViewSettings = test.Revision.Customization.IssueViewSettings;
            if (issueViewSettings.IssueScreenshotSettings.Grids) {
                app.ShowGridsIn3D.Value = true;
                app.GridsIn3DMode.Value = GridsIn3DMode.ByCameraAndPoint;
            } else {
                app.ShowGridsIn3D.Value = false;
            }
            int w = UnityHelpersShared.NativeScreenWidth;
            int h = UnityHelpersShared.NativeScreenHeight;
            float multiplier = LSingleton<global::CameraArea>.Instance.GetMarginsMultiplier();
            // Half the spare width, divided by the margins multiplier. For example, a 1920-wide
            // screen, a 1280-wide screenshot and a multiplier of 1 give 320. A multiplier of 2
            // gives 160, and a screen narrower than the screenshot gives 0.
            int left = Mathf.Max(0, Mathf.RoundToInt((w - screenshotWidth) / (2f * multiplier)));
            int bottom = Mathf.Max(0, Mathf.RoundToInt((h - screenshotHeight) / (2f * multiplier)));
            // The same value goes on both sides of each axis, so the area stays centered.
            cameraConnection.Value = new global::RectOffsetStruct(left, left, bottom, bottom);
            global::CameraArea.ConnectHandlerS(cameraConnection);

            return ret;
        }
        /// <summary>
        /// Puts back the three settings recorded by PrepareForScreenshot; it should get the context
        /// that call returned.
        /// </summary>
        public static void RestoreFromScreenshots(StoredContext context) {
            var app = SettingsServiceBase.Instance.CurrentSettings;

            app.ShowIssueBubblesIn3D.Value = context.ShowIssueBubblesIn3D;

            app.ShowGridsIn3D.Value = context.ShowGridsIn3D;
            app.GridsIn3DMode.Value = context.GridsIn3DMode;
        }

        /// <summary>
        /// OldType maps to 1 and RequiredObject to 2; any other category, Unknown included, gives
        /// 0.
        /// </summary>
        public static int VersionByCategory(TestTypeCategoryEnum type) {
            switch (type) {
                case TestTypeCategoryEnum.OldType:
                    return 1;
                case TestTypeCategoryEnum.RequiredObject:
                    return 2;
                default:
                    return default;
            }
        }

        /// <summary>
        /// Any category other than the two listed gives the enum's default value.
        /// </summary>
        public static TestTypeEnum TestTypeDefault(TestTypeCategoryEnum testTypeCategoryEnum) {
            switch (testTypeCategoryEnum) {
                case TestTypeCategoryEnum.OldType:
                    return TestTypeEnum.Hard;
                case TestTypeCategoryEnum.RequiredObject:
                    return TestTypeEnum.RequiredObjectProximity;
                default:
                    return default;
            }
        }

        /// <summary>
        /// Every enum value from Hard up to but not including RequiredObjectProximity counts
        /// as OldType. This depends on the numeric order of TestTypeEnum, so new members must be
        /// placed with care.
        /// </summary>
        public static TestTypeCategoryEnum GetCategory(TestTypeEnum type) {
            if (type >= TestTypeEnum.Hard && type < TestTypeEnum.RequiredObjectProximity) {
                return TestTypeCategoryEnum.OldType;
            }
            // Only these eight values fall in the RequiredObject category; any value matched
            // neither here nor by the range above is Unknown.
            switch (type) {
                case TestTypeEnum.RequiredObjectProximity:
                case TestTypeEnum.RequiredObjectProximityVH:
                case TestTypeEnum.RequiredObjectProximityAbove:
                case TestTypeEnum.RequiredObjectProximityBelow:
                case TestTypeEnum.RequiredObjectProximityInside:
                case TestTypeEnum.RequiredObjectDistOrProx:
                case TestTypeEnum.RequiredObjectProximityIgnZ:
                case TestTypeEnum.RequiredObjectProximitySplit:
                    return TestTypeCategoryEnum.RequiredObject;

                default:
                    return TestTypeCategoryEnum.Unknown;
            }
        }

        /// <summary>
        /// A type change is allowed only within one known category and only for a matching stored
        /// version. OldType accepts version 0 or 1, and RequiredObject needs exactly 2. For
        /// example, moving between two OldType types with version 0 is allowed. Moving from
        /// RequiredObjectProximity to RequiredObjectProximityVH with version 0 is refused, because
        /// 0 is not 2. Moving across categories is always refused.
        /// </summary>
        public static bool CanChangeCategory(int version, TestTypeEnum oldType, TestTypeEnum newType) {
            var oldCat = GetCategory(oldType);
            if (oldCat == TestTypeCategoryEnum.Unknown) {
                return false;
            }
            var newCat = GetCategory(newType);
            if (newCat == TestTypeCategoryEnum.Unknown) {
                return false;
            }
            if (oldCat != newCat) {
                return false;
            }
            // The version expected for the shared category, since oldCat and newCat are equal at
            // this point.
            int newVersion = VersionByCategory(oldCat);
            switch (oldCat) {
                case TestTypeCategoryEnum.OldType:
                    return version == 0 || version == newVersion;
                case TestTypeCategoryEnum.RequiredObject:
                    return version == newVersion;
            }
            return false;
        }

        partial class Cache {
            public ralveto.Project project { get; private set; }
            SQLiteConnection sqlc;
            public const string DB_NAME = "clashes.db";
            /// <summary>
            /// Stored in the parameter row with id 1 and compared by validateDB. On open, a file
            /// with any other value is deleted and rebuilt when writable, and rejected when
            /// read-only.
            /// </summary>
            public const int CLASHES_FORMAT = 17;
            public bool IsRO { get; private set; }
            /// <summary>
            /// An existing file is opened and checked. If the check fails or opening throws, the
            /// file is deleted in writable mode, while read-only mode returns a failure. A missing
            /// file is also a failure in read-only mode. When no connection is left, a new file is
            /// created and initialized in one transaction. Errors anywhere dispose the partial
            /// connection and are returned as the result.
            /// </summary>
            private amazon.lib.ResultInfo OpenDB(ralveto.ProjectReference projectReference, out SQLiteConnection sqlc) {
                sqlc = default;
                try {
                    var dir = ralveto.ProjectReference.MakeProjectDir(vim.MarkerAPI.Cache.folderName(projectReference));
                    var path = Path.Combine(dir, DB_NAME);
                    bool recreate = false;
                    if (File.Exists(path)) {
                        try {
                            // FullMutex lets the connection be used from several threads.
                            // Read-only mode drops Create, so a file that is not there is not
                            // made.
                            var openFlags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex;
                            if (IsRO) {
                                openFlags = SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex;
                            }
                            sqlc = new SQLiteConnection(path, openFlags);
                            if (!validateDB(sqlc)) {
                                try {
                                    sqlc.Dispose();
                                } catch (System.Exception ex) {
                                    Log.Write(ex.ToString());
                                }
                                sqlc = default;
                                if (IsRO) {
                                    return new ResultInfo(Result.Failed, "Unknown db format");
                                }
                                // Once the file is gone, sqlc is null, so the code below creates a
                                // fresh file.
                                File.Delete(path);
                            }
                        } catch (System.Exception ex) {
                            if (sqlc != null) {
                                try {
                                    sqlc.Dispose();
                                } catch (System.Exception ex2) {
                                    Log.Write(ex2.ToString());
                                }
                                sqlc = default;
                            }
                            Log.Write(ex.ToString());

                            if (IsRO) {
                                return ResultInfo.FromException(ex);
                            }
                            File.Delete(path);
                        }
                    } else {
                        if (IsRO) {
                            return new ResultInfo(Result.Failed, $"Database file '{path}' not found");
                        }
                    }

                    // Reached with a null connection only in writable mode, after the file was
                    // missing or deleted.
                    if (sqlc == null) {
                        recreate = true;
                        sqlc = new SQLiteConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
                    }

                    // A locked database is retried for up to 10 seconds before an operation fails.
                    sqlc.BusyTimeout = TimeSpan.FromSeconds(10);
                    if (recreate) {
                        // isThrow makes an initialization failure rethrow into the outer catch,
                        // which disposes the connection and returns the exception as the result.
                        try_transaction_commit(dbc => {
                            initDB(dbc);
                            return ResultInfo.Ok;
                        }, isThrow: true);
                    }
                } catch (System.Exception ex) {
                    if (sqlc != null) {
                        try {
                            sqlc.Dispose();
                        } catch (System.Exception ex2) {
                            Log.Write(ex2.ToString());
                        }
                        sqlc = default;
                    }
                    Log.Write(ex.ToString());
                    return ResultInfo.FromException(ex);
                }
                return ResultInfo.Ok;
            }
            /// <summary>
            /// Disposes the connection and clears the field; after that, calling again does
            /// nothing.
            /// </summary>
            private void CloseDB() {
                if (sqlc != null) {
                    try {
                        sqlc.Dispose();
                    } catch (System.Exception ex) {
                        Log.Write(ex.ToString());
                    }
                    sqlc = default;
                }
            }
            /// <summary>
            /// Runs func under a lock on the connection, so calls on the same connection are
            /// serialized. If no transaction was open, this call starts one and always rolls it
            /// back, keeping func's changes out of the file. When called inside an open transaction
            /// it neither starts nor ends one, leaving the outer call to decide. Exceptions are
            /// logged and then rethrown when isThrow is set, otherwise returned as a result.
            /// </summary>
            public amazon.lib.ResultInfo try_transaction_rollback(System.Func<SQLiteConnection, amazon.lib.ResultInfo> func, bool isThrow = false) {
                var dbc = sqlc;
                if (dbc == null) {
                    Log.Write("ClashesAPI.Cache.try_transaction_rollback: closed");
                    Log.Write("{0}", Environment.StackTrace);
                    if (!isThrow) {
                        return new amazon.lib.ResultInfo(Result.Failed, "ClashesCache is closed");
                    }
                }
                lock (dbc) {
                    bool inTransaction = dbc.IsInTransaction;
                    try {
                        if (!inTransaction) {
                            dbc.BeginTransaction();
                        }
                        return func(dbc);
                    } catch (System.Exception ex) {
                        Log.Write(ex.ToString());
                        if (isThrow) {
                            throw;
                        }
                        return ResultInfo.FromException(ex);
                    } finally {
                        if (!inTransaction) {
                            try {
                                dbc.Rollback();
                            } catch {
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Like try_transaction_rollback, but a transaction started here is committed when func
            /// returns Ok and rolled back on any other result or on an exception. Nested inside an
            /// open transaction it neither commits nor rolls back. For example, an inner Failed
            /// result leaves the outer transaction open, and the outer call's own result decides.
            /// </summary>
            public amazon.lib.ResultInfo try_transaction_commit(System.Func<SQLiteConnection, amazon.lib.ResultInfo> func, bool isThrow = false) {
                var dbc = sqlc;
                if (dbc == null) {
                    Log.Write("ClashesAPI.Cache.try_transaction_commit: closed");
                    Log.Write("{0}", Environment.StackTrace);
                    if (!isThrow) {
                        return new amazon.lib.ResultInfo(Result.Failed, "ClashesCache is closed");
                    }
                }
                lock (dbc) {
                    bool inTransaction = dbc.IsInTransaction;
                    try {
                        if (!inTransaction) {
                            dbc.BeginTransaction();
                        }
                        var res = func(dbc);
                        if (!inTransaction) {
                            if (res.res == Result.Ok) {
                                dbc.Commit();
                            } else {
                                dbc.Rollback();
                            }
                        }
                        return res;
                    } catch (System.Exception ex) {
                        Log.Write(ex.ToString());
                        if (!inTransaction) {
                            try {
                                dbc.Rollback();
                            } catch {
                            }
                        }
                        if (isThrow) {
                            throw;
                        }
                        return ResultInfo.FromException(ex);
                    }
                }
            }

            /// <summary>
            /// Any exception while reading, for example when the table is missing, reaches OpenDB's
            /// catch, which deletes and rebuilds the file in writable mode.
            /// </summary>
            private bool validateDB(SQLiteConnection dbc) {
                var format = dbc.Find<ParamAsInt>(1).value;
                if (format != CLASHES_FORMAT) {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Creates the parameter table with rows for ids 1 through 31, reusing one object and
            /// changing only its id. Row 1 then gets the format number, which validateDB reads
            /// back. The four record tables are created last.
            /// </summary>
            private void initDB(SQLiteConnection dbc) {
                dbc.CreateTable<ParamAsBlob>();
                var param = new ParamAsBlob();
                for (int i = 1; i < 32; i++) {
                    param.id = i;
                    dbc.Insert(param);
                }

                dbc.Update(new ParamAsInt { id = 1, value = CLASHES_FORMAT });
                dbc.CreateTable<dbClashesTest>();
                dbc.CreateTable<dbClashesTestRevision>();
                dbc.CreateTable<dbClashesTestCustomization>();
                dbc.CreateTable<dbClashesTestResult>();
            }
            /// <summary>
            /// Each Insert serializes the struct into body, inserts the row and copies the id
            /// assigned by the insert back into db_id through the ref parameter.
            /// </summary>
            public void Insert(ref SClashesTestResult sResult) {
                var dbResult = new dbClashesTestResult {
                    body = SClashesTestResult.SerializeToBytes(sResult)
                };
                sqlc.Insert(dbResult);
                sResult.db_id = dbResult.id;
            }
            public void Insert(ref SClashesTestCustomization sCustom) {
                var dbCustom = new dbClashesTestCustomization {
                    body = SClashesTestCustomization.SerializeToBytes(sCustom)
                };
                sqlc.Insert(dbCustom);
                sCustom.db_id = dbCustom.id;
            }
            /// <summary>
            /// The revision row holds the ids of its customization and result, so those must be
            /// inserted first to have ids to store.
            /// </summary>
            public void Insert(ref SClashesTestRevision sRev) {
                var dbRev = new dbClashesTestRevision {
                    body = SClashesTestRevision.SerializeToBytes(sRev),
                    custom_id = sRev.custom_db_id,
                    result_id = sRev.result_db_id
                };
                sqlc.Insert(dbRev);
                sRev.db_id = dbRev.id;
            }
            /// <summary>
            /// The test row holds both revision ids, so the revisions are inserted before the test.
            /// </summary>
            public void Insert(ref SClashesTest sTest) {
                var dbTest = new dbClashesTest {
                    body = SClashesTest.SerializeToBytes(sTest),
                    cloud_rev_id = sTest.cloud_rev_id,
                    local_rev_id = sTest.local_rev_id
                };
                sqlc.Insert(dbTest);
                sTest.db_id = dbTest.id;
            }
            
            /// <summary>
            /// Each Update loads the row by db_id, replaces its serialized body and writes it back.
            /// The revision and test updates also refresh their stored link ids.
            /// </summary>
            public void Update(ref SClashesTestResult s) {
                var db = sqlc.Find<dbClashesTestResult>(s.db_id);
                db.body = SClashesTestResult.SerializeToBytes(s);
                sqlc.Update(db);
            }
            public void Update(ref SClashesTestCustomization s) {
                var db = sqlc.Find<dbClashesTestCustomization>(s.db_id);
                db.body = SClashesTestCustomization.SerializeToBytes(s);
                sqlc.Update(db);
            }
            public void Update(ref SClashesTestRevision s) {
                var db = sqlc.Find<dbClashesTestRevision>(s.db_id);
                db.custom_id = s.custom_db_id;
                db.result_id = s.result_db_id;
                db.body = SClashesTestRevision.SerializeToBytes(s);
                sqlc.Update(db);
            }
            public void Update(ref SClashesTest s) {
                var db = sqlc.Find<dbClashesTest>(s.db_id);
                db.local_rev_id = s.local_rev_id;
                db.cloud_rev_id = s.cloud_rev_id;
                db.body = SClashesTest.SerializeToBytes(s);
                sqlc.Update(db);
            }

            /// <summary>
            /// Lets the result remove its own data from the project first, then deletes the row; a
            /// null result is ignored.
            /// </summary>
            public void Delete(ClashesTestResult result) {
                if (result == null) {
                    return;
                }
                result.Delete(project);
                sqlc.Delete<dbClashesTestResult>(result.internal_body.db_id);
            }
            public void Delete(ClashesTestCustomization custom) {
                if (custom == null) {
                    return;
                }
                sqlc.Delete<dbClashesTestCustomization>(custom.internal_body.db_id);
                // Reset to 0 so the customization no longer refers to the deleted row.
                custom.internal_body.db_id = 0;
            }
            /// <summary>
            /// Deletes the revision's result and customization unless the matching keep flag is
            /// set, then deletes the revision row; a null revision is ignored.
            /// </summary>
            public void Delete(ClashesTestRevision revision, bool keepCostomization = false, bool keepResult = false) {
                if (revision == null) {
                    return;
                }
                if (!keepResult) {
                    Delete(revision.result);
                }
                if (!keepCostomization) {
                    Delete(revision.customization);
                }
                sqlc.Delete<dbClashesTestRevision>(revision.internal_body.db_id);
            }
            /// <summary>
            /// Deletes the cloud and local revisions, each with its result and customization, and
            /// then the test row. A null revision is skipped by the revision overload.
            /// </summary>
            public void Delete(ClashesTest test) {
                Delete(test.cloud_revision);
                Delete(test.local_revision);
                sqlc.Delete<dbClashesTest>(test.internal_body.db_id);
            }
        }
    }
}
