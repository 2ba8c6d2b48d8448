/*
 * Keeps the clash tests of the open project in step with the ClashesAPI singleton and starts every
 * lock, relinquish, force-unlock, archive, revert and discard-changes request on them. Public
 * entry points check the API state, often log a statistic, and enqueue a named operation on
 * SceneOperationsQueue whose async body calls the API and then reports back through a callback or
 * an error popup. Shared state is held in the wrapper list and its GUID lookup, in the Clashes
 * list and ClashesDict for the loaded result, and in a flush flag kept on api.CurrentResult. The
 * constructor subscribes to API and stamp events. Pending edits to the current test are flushed
 * before it is closed or the project is unloaded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using UnityEngine;
using Evvirel.Clashes;
using amazon.lib;
using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using aux;
using static Evvirel.Clashes.ClashesAPI.ClashesGrouping;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;
using System.Linq;

namespace ClashDetection
{
    public partial class ClashTestsManager : IClashTestsManager
    {
        /// <summary>
        /// Default section box size, copied into defaultViewSettings as DefaultBoxSize.
        /// </summary>
        public const float DefaultSectionBoxSize = 15f;
        /// <summary>
        /// Selection A, selection B and resolved/ignored colors are stored as ints and copied into
        /// defaultViewSettings.
        /// </summary>
        public const int DefaultSelectionAColor = -416206848;
        public const int DefaultSelectionBColor = 937438464;
        public const int DefaultResolvedIgnoredColor = 1485161215;
        public const bool DefaultUseVerticalDistance = true;
        /// <summary>
        /// Stored without a leading dot; the constructor builds the "*.ext" patterns from it.
        /// </summary>
        private const string clashTestFileExtension = "vimctst";
        private const string CheckoutErrorSearchsetsEmptyKey = "ClashDetection.CheckoutError.SearchSetsEmpty";

        /// <summary>
        /// Maps a clash detection data version to its CDVersionInfo. Keys 1 and 2 cover every
        /// version up to MaxSupportedVersion. Lookups go through GetVersionInfoOrDefault, so any
        /// other key is logged and yields null.
        /// </summary>
        private static readonly Dictionary<int, CDVersionInfo> versionInfoDict = new Dictionary<int, CDVersionInfo>()
        {
            {1,new CDVersionInfo("1.0", "8.61.0", "1.0")},
            {2,new CDVersionInfo("8.61.0","9.11.0","1.0")},
        };

        /// <summary>
        /// Picks a rule template by test category. RequiredObject types get
        /// defaultRuleRequiredObject, and every other category, including unknown ones, gets
        /// defaultRuleOldClashType. For non-required-object types, touching counts as a clash
        /// except for the two area types. For example, ClashWithArea gives TouchIsClash false and
        /// SurfaceType Floor, while another old-type test keeps TouchIsClash true and gets
        /// TopToTop.
        /// </summary>
        public Evvirel.Clashes.SClashesTestRule GetDefaultRule(Evvirel.Clashes.TestTypeEnum type)
        {
            var defaultRule = GetCategory(type) switch
            {
                ClashesAPI.TestTypeCategoryEnum.OldType => defaultRuleOldClashType,
                ClashesAPI.TestTypeCategoryEnum.RequiredObject => defaultRuleRequiredObject,
                _ => defaultRuleOldClashType
            };

            // Required-object templates keep TouchIsClash false as set in
            // defaultRuleRequiredObject; only the other categories have it recomputed per type.
            if (GetCategory(type) != ClashesAPI.TestTypeCategoryEnum.RequiredObject)
            {
                defaultRule.TouchIsClash = type != TestTypeEnum.ClashWithArea && type != TestTypeEnum.ClashWithAreaExceptRooms;
            }

            // The rule stores the test type as its int value, so the enum's numbering is persisted
            // in the rule.
            defaultRule.TestType = (int)type;
            defaultRule.SurfaceType = GetDefaultSurfaceType(type);
            return defaultRule;
        }

        /// <summary>
        /// Both the ClashWithArea and RequireAreaChecked types measure against the floor, and both
        /// except-rooms variants measure against the top surface. Any type not listed here,
        /// including non-area types, falls back to TopToTop.
        /// </summary>
        public static Evvirel.Clashes.SurfaceType GetDefaultSurfaceType(Evvirel.Clashes.TestTypeEnum type)
        {
            switch (type)
            {
                case TestTypeEnum.ClashWithArea:
                case TestTypeEnum.RequireAreaChecked:
                    return SurfaceType.Floor;

                case TestTypeEnum.ClashWithAreaExceptRooms:
                case TestTypeEnum.RequireAreaExceptRoomsChecked:
                    return SurfaceType.TopSurface;

                default:
                    return SurfaceType.TopToTop;
            }
        }

        /// <summary>
        /// Highest data version this code accepts; it matches the largest key in versionInfoDict.
        /// </summary>
        public static int MaxSupportedVersion => 2;

        public event Action<ClashTestDataWrapper> OnClashTestAdded;

        public event Action<List<ClashTestDataWrapper>> OnClashTestsRemoved;

        public event Action OnClashTestsLoaded;

        public event Action OnCurrentTestChanged;

        /// <summary>
        /// Raised by the forwarding lambda the constructor attaches to the API event of the same
        /// name.
        /// </summary>
        public event Action OnChangedAccessEvvirelPlus;

        /// <summary>
        /// Maps a filter label to a file pattern for importing clash tests. Both entries hold the
        /// same "*.vimctst" pattern.
        /// </summary>
        private Dictionary<string, string> importFilter;

        public static ClashTestsManager Instance => LSingleton<ClashTestsManager>.Instance;
        public IReadOnlyCollection<string> Labels => labelsTracker.AllLabels;

        /// <summary>
        /// Resolved on every access and may be null, which is why most methods null-check it or
        /// call IsAPIExistAndOpened first.
        /// </summary>
        private static ClashesAPI api => ClashesAPI.Instance;

        /// <summary>
        /// The flag lives on the API's current result rather than in this class, so each newly
        /// loaded result brings its own value. It reads false when there is no API or no result,
        /// and writes are dropped in that case.
        /// </summary>
        bool needToFlushCurrentTestChanges
        {
            get { return api?.CurrentResult?.NeedToFlush == true; }
            set { if (api != null && api.CurrentResult != null) api.CurrentResult.NeedToFlush = value; }
        }

        #region Variables
        /// <summary>
        /// A shared NotOpen result that is reused in error captions and in relinquish callbacks
        /// when the API is unavailable.
        /// </summary>
        private ResultInfo cantGetAPIResult = new ResultInfo(Result.NotOpen, "API does not exist or is not opened");
        /// <summary>
        /// Template view settings for issues: default colors, zoom 0.5, the default section box,
        /// and screenshots taken with section box, grids and transparent A.
        /// </summary>
        private Evvirel.Clashes.SClashesTestIssueViewSettings defaultViewSettings = new Evvirel.Clashes.SClashesTestIssueViewSettings()
        {
            ClashColorSelectionA = ClashTestsManager.DefaultSelectionAColor,
            ClashColorSelectionB = ClashTestsManager.DefaultSelectionBColor,
            ClashColorResolvedIgnored = ClashTestsManager.DefaultResolvedIgnoredColor,
            DefaultZoomFactor = 0.5f,
            DefaultBoxSize = DefaultSectionBoxSize,
            HeightIsDefinedByNeigboringLevels = false,
            IssueScreenshotSettings = new Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings
            {
                IsApplySectionBox = true,
                Grids = true,
                TransparentA = true,
                Isolation = 1,
                Appearence = new Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct
                {
                    Type = 1
                }
            },
            CameraAngle = 0
        };
        /// <summary>
        /// Default grouping has a single proximity item with a fixed distance.
        /// </summary>
        private ClashesGrouping defaultGrouping = new ClashesGrouping()
        {
            Items = new List<ClashesAPI.GroupingItem>
            {
                new ClashesAPI.GroupingByProximity(new SGroupingByProximity()
                {
                    Distance = 24.606298f,
                })
            }
        };
        /// <summary>
        /// The name format is copied into a new list, so edits to this template don't change
        /// GroupingPopup's default list, and the reverse holds too.
        /// </summary>
        private Evvirel.Clashes.SClashesTestClashNaming defaultNamingOldClashType = new Evvirel.Clashes.SClashesTestClashNaming()
        {
            NameFormat = new List<SClashesNameFormatItem>(GroupingPopup.DefaultClashNamingOldClashType)
        };
        private Evvirel.Clashes.SClashesTestClashNaming defaultNamingRequiredObject = new Evvirel.Clashes.SClashesTestClashNaming()
        {
            NameFormat = new List<SClashesNameFormatItem>(GroupingPopup.DefaultClashNamingRequireObject)
        };
        private Evvirel.Clashes.SClashesTestIssueAutomation defaultAutomation = new Evvirel.Clashes.SClashesTestIssueAutomation
        {
            IsAddClashNumberToIssueName = true,
        };
        private Evvirel.Clashes.SClashesTestClashMetadata defaultMetadata = new Evvirel.Clashes.SClashesTestClashMetadata()
        {
            CollectAll = true
        };
        /// <summary>
        /// Old-type template: it checks only the first object as collider, skips areas, zones,
        /// spaces and rooms, counts touching as a clash, and checks inside.
        /// </summary>
        private Evvirel.Clashes.SClashesTestRule defaultRuleOldClashType = new Evvirel.Clashes.SClashesTestRule()
        {
            IsCollideAsFirstObject = true,
            NotCollideAreas = true,
            NotCollideZones = true,
            NotCollideSpaces = true,
            NotCollideRooms = true,
            TouchIsClash = true,
            CheckInside = true,
            UseVerticalDistance = true,
        };
        /// <summary>
        /// Required-object template: it differs from the old-type template by including areas,
        /// zones, spaces and rooms, and by not treating touching as a clash.
        /// </summary>
        private Evvirel.Clashes.SClashesTestRule defaultRuleRequiredObject = new Evvirel.Clashes.SClashesTestRule()
        {
            IsCollideAsFirstObject = true,
            NotCollideAreas = false,
            NotCollideZones = false,
            NotCollideSpaces = false,
            NotCollideRooms = false,
            TouchIsClash = false,
            CheckInside = true,
            UseVerticalDistance = true,
        };
        /// <summary>
        /// Holds the clashes of the loaded result by GUID. It must stay in step with Clashes:
        /// RemoveClashGroup and ClearClashResultData update both.
        /// </summary>
        public readonly Dictionary<Guid, ClashBase> ClashesDict = new Dictionary<Guid, ClashBase>();
        public readonly List<ClashBase> Clashes = new List<ClashBase>();
        /// <summary>
        /// Wrappers for all known tests. StampsChangedHandler and GetAllTestsToRelinquish iterate
        /// this list.
        /// </summary>
        public readonly List<ClashTestDataWrapper> ClashTests = new List<ClashTestDataWrapper>();

        private List<ChangeClashTestListener> listeners = new List<ChangeClashTestListener>();

        /// <summary>
        /// Backs the Labels property.
        /// </summary>
        private ClashTestLabelsTracker labelsTracker = new ClashTestLabelsTracker();
        /// <summary>
        /// GUID index used by GetClashTest, which initializes the list before looking a test up.
        /// </summary>
        private Dictionary<Guid, ClashTestDataWrapper> guidToClashTestDict = new Dictionary<Guid, ClashTestDataWrapper>();

        /// <summary>
        /// Set only by SetClashTestContext, together with ClashTestContext.
        /// </summary>
        public bool IsClashTestContextInited;
        private bool loaded;
        private bool clashTestsLoaded;
        private ClashTestDataWrapper.Context ClashTestContext;
        private readonly LowVersionWarningViewStrategy lowVersionWarningViewStrategy;
        #endregion

        /// <summary>
        /// The import filter is built first. API events are subscribed only when the API exists;
        /// otherwise the error is logged and only the stamp subscription is made.
        /// </summary>
        public ClashTestsManager()
        {
            importFilter = new Dictionary<string, string>
            {
                { "All",$"*.{clashTestFileExtension}" },
                { $"*.{clashTestFileExtension}",$"*.{clashTestFileExtension}" }
            };

            if (api != null)
            {
                api.OnRemovedTests += ClashTestsRemovedHandler;
                api.OnChangedTest += OnClashTestsChanged;
                api.OnAddedTests += AddedClashTestsHandler;
                api.OnCurrentTest += CurrentTestChangedHandler;
                // Forwards the API notification to this class's own event; the null-conditional
                // call makes it a no-op when nobody is subscribed.
                api.OnChangedAccessEvvirelPlus += () => OnChangedAccessEvvirelPlus?.Invoke();
            }
            else
            {
                Debug.LogError("Can't get clashes API");
            }

            // Stamp changes refresh the stamp fields of every wrapper, whether or not the API
            // exists.
            LSingleton<global::Stamps>.Instance.OnChanged += StampsChangedHandler;
            
            lowVersionWarningViewStrategy = new LowVersionWarningViewStrategy();
        }

        /// <summary>
        /// Returns null for a version missing from versionInfoDict, after GetVersionInfoOrDefault
        /// logs the error.
        /// </summary>
        public static string GetLatestUnsupportedVersion(int cdVersion) =>
            GetVersionInfoOrDefault(cdVersion, info => info.LatestUnsupportedVersion);

        public static string GetEarliestSupportedVersion(int cdVersion) =>
            GetVersionInfoOrDefault(cdVersion, info => info.EarliestSupportedVersion); 
            
        /// <summary>
        /// Shared lookup for the version getters. An unknown version is logged and returns
        /// default(T), which is null for string.
        /// </summary>
        private static T GetVersionInfoOrDefault<T>(int cdVersion, Func<CDVersionInfo,T> getter)
        {
            if (versionInfoDict.TryGetValue(cdVersion, out var info))
            {
                return getter.Invoke(info);
            }

            Debug.LogError($"Unhandled clash detection version : {cdVersion}");
            return default;
        }

        /// <summary>
        /// Stores the context and marks it initialized; nothing here checks the context for null.
        /// </summary>
        public void SetClashTestContext(ClashTestDataWrapper.Context context)
        {
            ClashTestContext = context;
            IsClashTestContextInited = true;
        }

        private void StampsChangedHandler()
        {
            foreach (var item in ClashTests)
            {
                item.RefreshStampFields();
            }
        }

        public void CallCDWindowToEnterClashTestMode()
        {
            LSingleton<ClashDetectionWindowController>.Instance.EnterClashTestMode();
        }

        #region Handlers
        /// <summary>
        /// Pending edits are flushed to the API before UnloadAll drops the data; in the other order
        /// they would be lost.
        /// </summary>
        public void ProjectClosedHandler()
        {
            TryToFlushChangesOfCurrentTest(true);
            UnloadAll();
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Returns null instead of throwing when the API is missing or not open.
        /// </summary>
        public IClashesTest GetCurrentTest()
        {
            if (IsAPIExistAndOpened())
                return api.CurrentTest;
            return null;
        }

        /// <summary>
        /// The test list is initialized on demand before the lookup. An unknown GUID returns null.
        /// </summary>
        public ClashTestDataWrapper GetClashTest(Guid guid)
        {
            TryToInitializeClashTestList();
            if (guidToClashTestDict.TryGetValue(guid, out var clashTestDataWrapper))
                return clashTestDataWrapper;
            return null;
        }

        ///<summary>
        ///Добавляет тест в очередь для локирования
        ///</summary>
        public async void LockClashTestsOrShowError(List<IClashesTest> clashTests, Action callback)
        {
            // If the low-version check fails, the callback still runs and nothing is locked.
            if (!await CheckLowVersionAndShowWarning(clashTests))
            {
                callback?.Invoke();
                return;
            }
            string errorCaption = null;
            // With the API open, the lock runs inside the queue and LockClashTestsAsync invokes
            // the callback. In the unavailable branch the callback is never called; only the error
            // popup is shown.
            if (IsAPIExistAndOpened())
            {
                Statistics.AddStat(vim.StatActionType.LockTest);
                errorCaption = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Lock clash tests",
                    token => LockClashTestsAsync(clashTests, token, callback),
                    _ => null);
            }
            else
            {
                // API not exist or not opened, cant lock tests
                if (clashTests.Count == 1)
                    errorCaption = string.Format(global::aux.UserText.ClashDetection_CantCheckoutTest, clashTests[0].Name, cantGetAPIResult.ToString());
                else
                    errorCaption = string.Format(global::aux.UserText.ClashDetection_CantCheckoutTests, clashTests.Count, cantGetAPIResult.ToString());
            }
            if (!String.IsNullOrEmpty(errorCaption))
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowError(errorCaption);
            }
        }

        /// <summary>
        /// The callback runs after the API call whether the lock succeeded or not. The caption is
        /// null on success, so the caller shows no popup.
        /// </summary>
        private async Task<string> LockClashTestsAsync(List<IClashesTest> clashTests, CancellationToken token, Action callback)
        {
            string errorCaption = null;
            var result = await api.LockTestsAsync(token, clashTests);
            if (!result.IsOk)
            {
                Debug.LogError("Can't lock test. Error:" + result.ToString());
                errorCaption = GetCantCheckoutErrorMessage(clashTests, result);
            }
            callback?.Invoke();
            return errorCaption;
        }

        ///<summary>
        ///Добавляет тест в очередь для освобождения
        ///</summary>
        public async void RelinquishClashTests(List<ClashTestDataWrapper> clashTests, Action<ResultInfo[]> callback)
        {
            // If any test is locked by another user, the method returns at once: no test is
            // relinquished and the callback is not invoked.
            foreach (var test in clashTests)
            {
                if (test.Data.IsLocked && !test.Data.IsLockedByMe)
                {
                    return;
                }
            }

            // The callback receives one ResultInfo per test, in list order. When the API is
            // unavailable it receives a single cantGetAPIResult instead.
            if (IsAPIExistAndOpened())
            {
                Statistics.AddStat(vim.StatActionType.TestsUnlocked, "OnQuit", "false");
                var result = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Relinquish tests",
                    token => RelinquisClashTestsAsync(clashTests, token),
                    _ => new ResultInfo[0]);
                callback?.Invoke(result);
            }
            else
            {
                // API not exist or not opened, cant relinquish tests
                var resInfo = new ResultInfo[] { cantGetAPIResult };
                callback?.Invoke(resInfo);
            }
        }

        /// <summary>
        /// The null-conditional makes a null list compare as false, and an empty list gives false
        /// too.
        /// </summary>
        public bool HasTestsToRelinquish() => GetAllTestsToRelinquish()?.Count > 0;

        /// <summary>
        /// Collects only tests that are local, or locked by the current user from this device.
        /// </summary>
        public List<IClashTestData> GetAllTestsToRelinquish()
        {
            var result = new List<IClashTestData>();
            foreach (var item in ClashTests)
                if (ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(item))
                    result.Add(item);
            return result;
        }

        /// <summary>
        /// Commits each test in turn and reports progress before each commit. For 4 tests, progress
        /// goes 0, 0.25, 0.5, 0.75 and ends at 1. A failed commit is logged and the loop continues.
        /// An empty list jumps straight from 0 to 1.
        /// </summary>
        public async Task RelinquishClashTests(List<IClashTestData> listOfSets, RefNullable<float> progress, CancellationToken token)
        {
            progress.Value = 0f;
            for (int i = 0; i < listOfSets.Count; i++)
            {
                var testSet = listOfSets[i];
                progress.Value = (float)i / listOfSets.Count;
                var result = await api.CommitTestAsync(token, testSet.Data);
                if (!result.IsOk)
                    Debug.LogError("Can't relinquish test. Error: " + result.ToString());
            }
            progress.Value = 1f;
        }

        private async Task<ResultInfo[]> RelinquisClashTestsAsync(List<ClashTestDataWrapper> tests, CancellationToken token)
        {
            // Results share the tests' indices, so results[i] belongs to tests[i]; failures are
            // logged but don't stop the loop.
            ResultInfo[] results = new ResultInfo[tests.Count];
            for (int i = 0; i < tests.Count; i++)
            {
                results[i] = await api.CommitTestAsync(token, tests[i].Data);
                if (!results[i].IsOk)
                    Debug.LogError("Can't relinquish test " + tests[i].Name + ". Reason: " + results[i].ToString());
            }
            return results;
        }

        /// <summary>
        /// Only an open, unlocked, non-local test is locked. The queue operation is not awaited, so
        /// the returned task completes once the lock is queued, and any lock error appears later as
        /// a popup from inside the operation.
        /// </summary>
        public async Task RequestLockCurrentTest()
        {
            var clashTest = api.CurrentTest;
            if (clashTest == null)
            {
                Debug.LogError("No open test");
                return;
            }
            if (clashTest.IsLocked || clashTest.IsLocal)
            {
                Debug.LogError("Clash test already locked");
                return;
            }
            if (!await CheckLowVersionAndShowWarning(clashTest))
            {
                return;
            }
            Statistics.AddStat(vim.StatActionType.LockTest);
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Lock current test", async token =>
            {
                // This one-item list is passed to the lock call and to the error message builder.
                var clashList = new List<IClashesTest>(1) { clashTest };
                var result = await api.LockTestsAsync(token, clashList);
                if (!result.IsOk)
                {
                    Debug.LogError("Can't lock test. Error: " + result.ToString());
                    var errorCaption = GetCantCheckoutErrorMessage(clashList, result);
                    SingletonShared<IMessageBoxPopup>.Instance.ShowError(errorCaption);
                    return;
                }
            });
        }

        /// <summary>
        /// The current test must be locked or local. Inside the queue it is committed and then
        /// reloaded, so the view reflects the relinquished state.
        /// </summary>
        public void RequestRelinquishCurrentTest(Action callback)
        {
            var clashTest = api.CurrentTest;
            if (clashTest == null)
            {
                Debug.LogError("No open test");
                return;
            }
            if (!clashTest.IsLocked && !clashTest.IsLocal)
            {
                Debug.LogError("Clash test not locked");
                return;
            }
            Statistics.AddStat(vim.StatActionType.TestsUnlocked, "OnQuit", "false");
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Relinqusih current test with reopen", async token =>
            {
                //relinquish current test
                var clashList = new List<IClashesTest>(1) { clashTest };
                var result = await api.CommitTestAsync(token, clashTest);
                // A failed reload after a successful commit is only logged, and the callback still
                // runs. A failed commit shows a popup and skips the callback, as do the early
                // returns above.
                if (result.IsOk)
                {
                    result = await api.LoadTestAsync(token, clashTest);
                    if (!result.IsOk)
                    {
                        Debug.LogError("Can't load test {0}. Error:{1}".Form(clashTest.Name, result.ToString()));
                    }
                }
                else
                {
                    Debug.LogError("Can't relinquish clash test. Error: " + result.ToString());

                    var errorCaption = $"Can't relinquish clash test '{clashTest.Name}'. Error: {result.ToString()}";
                    SingletonShared<IMessageBoxPopup>.Instance.ShowError(errorCaption);
                    return;
                }
                callback?.Invoke();
            });
        }
        ///<summary>
        ///Принудительное освобождение теста
        ///</summary>
        public void RequestForceRelinquishCurrentTest(Action<ResultInfo> callback)
        {
            if (api == null)
            {
                return;
            }

            var clashTest = api.CurrentTest;
            if (clashTest == null)
            {
                Debug.LogError("No open test");
                callback?.Invoke(new ResultInfo(Result.NotOpen));
                return;
            }
            if (!clashTest.IsLocked && !clashTest.IsLocal)
            {
                Debug.LogError("Clash test not locked");
                callback?.Invoke(new ResultInfo(Result.NotOpen));
                return;
            }
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Relinqusih current test with reopen", async token =>
            {
                //relinquish current test
                var clashList = new List<IClashesTest>(1) { clashTest };
                // Force-unlock works like a normal relinquish: success is followed by a reload.
                // Unlike RequestRelinquishCurrentTest, the callback always runs, with the reload
                // result after a successful unlock or the unlock error otherwise.
                var result = await api.ForceUnLockTestsAsync(token, clashList);
                if (result.IsOk)
                {
                    result = await api.LoadTestAsync(token, clashTest);
                    if (!result.IsOk)
                    {
                        Debug.LogError("Can't load test {0}. Error:{1}".Form(clashTest.Name, result.ToString()));
                    }
                }
                else
                {
                    Debug.LogError("Can't relinquish clash test. Error: " + result.ToString());

                    var errorCaption = $"Can't relinquish clash test '{clashTest.Name}'. Error: {result.ToString()}";
                    SingletonShared<IMessageBoxPopup>.Instance.ShowError(errorCaption);
                }
                callback?.Invoke(result);
            });
        }

        /// <summary>
        /// When the API is unavailable nothing is queued and the callback is never invoked.
        /// </summary>
        public void ForceRelinquishClashTests(List<IClashesTest> clashTests, Action<ResultInfo> callback)
        {
            if (IsAPIExistAndOpened())
            {
                SceneOperationsQueue.Instance.EnqueueThreadingOperation("Relinquish tests", token => ForceUnlockClashTestsAsync(token, clashTests, callback));
                return;
            }
        }

        /// <summary>
        /// The callback receives the API result whether or not the unlock succeeded.
        /// </summary>
        private async Task ForceUnlockClashTestsAsync(CancellationToken token, List<IClashesTest> clashTests, Action<ResultInfo> callback)
        {
            var result = await api.ForceUnLockTestsAsync(token, clashTests);
            if (!result.IsOk)
                Debug.LogError("Can't force relinquish tests. Error: " + result.ToString());
            callback?.Invoke(result);
        }

        /// <summary>
        /// Загружает тест только если его другой для уже загруженного
        /// </summary>
        public static async Task<LoadClashResult> TryToLoadClashTestAsync(IClashesTest test, CancellationToken token)
        {
            var loadTest = false;
            if (api.CurrentTest != test)
            {
                loadTest = true;
                var resultLoad = await api.LoadTestAsync(token, test);
                if (!resultLoad.IsOk)
                    return new LoadClashResult
                    {
                        IsOk = false,
                        ErrorCaption = "Can't load test " + test.Name + ". Error: " + resultLoad.ToString(),
                        Result = resultLoad
                    };
            }
            return new LoadClashResult { IsOk = true, Loaded = loadTest, Result = new ResultInfo(Result.Ok) };
        }

        ///<summary>
        ///Добавляет архивацию тестов в очередь операций
        ///</summary>
        public async void ArchiveTests(List<ClashTestDataWrapper> tests)
        {
            // When the API is unavailable nothing happens; the queued operation's result is not
            // used either.
            if (IsAPIExistAndOpened())
            {
                Statistics.AddStat(vim.StatActionType.ArchiveTest);

                var result = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Archive tests",
                    token => ArchiveTestsAsync(tests, token));
            }
        }

        /// <summary>
        /// All tests are locked in one call first. If that fails, none is archived and the lock
        /// result is returned.
        /// </summary>
        private async Task<ResultInfo> ArchiveTestsAsync(List<ClashTestDataWrapper> tests, CancellationToken token)
        {
            var result = await api.LockTestsAsync(token, tests.Select(x => x.Data).ToList());
            if (!result.IsOk)
            {
                Debug.LogError("Can't lock tests. Error: " + result.ToString());
                return result;
            }

            var removedClashTests = new List<ClashTestDataWrapper>();
            // Tests are archived one at a time; failures are logged and skipped. Cancellation is
            // checked after each archive, so the test in progress always finishes.
            foreach (var test in tests)
            {
                result = await api.ArchiveTestAsync(token, test.Data);
                if (!result.IsOk)
                    Debug.LogError("Can't archive clash test: " + test.Name + ". Error: " + result.ToString());
                else
                    removedClashTests.Add(test);
                if (token.IsCancellationRequested)
                    break;
            }
            // Only tests that were actually archived are passed on for removal. The method returns
            // Ok even when some archives failed.
            if (removedClashTests.Count > 0)
                ClashTestsRemovedHandler(removedClashTests);
            return new ResultInfo(Result.Ok);
        }

        public async void RevertRevision(ClashTestDataWrapper clashTest, ClashDetection.ClashTestRevision.RevisionData revision, Action<ResultInfo> callback)
        {
            var result = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Revert revision",
                 token => RevertRevisionAsync(token, clashTest, revision));
            callback?.Invoke(result);
        }

        /// <summary>
        /// The test is locked only if it isn't locked yet. A lock failure or a cancel request stops
        /// the revert before the restore call, returning the failure or Result.Cancel.
        /// </summary>
        private async Task<ResultInfo> RevertRevisionAsync(CancellationToken token, ClashTestDataWrapper clashTest, ClashDetection.ClashTestRevision.RevisionData revision)
        {
            var result = new ResultInfo(Result.Ok);
            if (!clashTest.Data.IsLocked)
                result = await api.LockTestsAsync(token, new List<IClashesTest>(1) { clashTest.Data });
            if (!result.IsOk)
            {
                Debug.LogError("Can't checkout test. Error: {0}".Form(result));
                return result;
            }
            if (token.IsCancellationRequested)
            {
                Debug.LogError("Canceled by user");
                return new ResultInfo(Result.Cancel);
            }
            // The restore is given the revision's own test object. Listeners are notified on the
            // wrapper only when the restore succeeds.
            result = await api.RestoreTestsAsync(token, new List<IClashesTest>(1) { revision.ClashTest });
            if (!result.IsOk)
                Debug.LogError("Can't restore test. Error : " + result.ToString());
            else
                NotifyListenersOfClashTestChange(clashTest, eClashTestChangedField.Other, eChangeFieldSource.Local);
            return result;
        }
        #endregion

        /// <summary>
        /// Without an API the callback gets UnknowCommand and nothing is queued. Otherwise each
        /// test is processed in one queued operation. A failing step logs and moves to the next
        /// test, so the callback receives only the result of the last step attempted.
        /// </summary>
        public void DiscardLocalChanges(List<ClashTestDataWrapper> clashTests, bool relinquishTests, Action<ResultInfo> callback)
        {
            if (api == null)
            {
                callback?.Invoke(new ResultInfo(Result.UnknowCommand, aux.UserText.ClashDetection_ClashAPINotOpen));
                return;
            }

            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Discard local changes for the list of tests", async token =>
            {
                var result = new ResultInfo(Result.Ok);
                for (int i = 0; i < clashTests.Count; i++)
                {
                    // This flag is true when the test is the API's current test, compared by
                    // reference, and that branch loads the test before and after clearing.
                    bool isNotCurrent = ReferenceEquals(api.CurrentTest, clashTests[i].Data);

                    if (isNotCurrent)
                    {
                        result = await api.LoadTestAsync(token, clashTests[i].Data);
                        if (!result.IsOk)
                        {
                            Debug.LogError("Test {0} can't load because of {1}".Form(clashTests[i].Name, result));
                            continue;
                        }
                    }

                    result = api.ClearTestLocalChanges(clashTests[i].Data);

                    if (!result.IsOk)
                    {
                        Debug.LogError("Failed to remove local changes from test {0} because of {1}".Form(clashTests[i].Name, result));
                        continue;
                    }

                    if (isNotCurrent)
                    {
                        result = await api.LoadTestAsync(token, clashTests[i].Data);
                        if (!result.IsOk)
                        {
                            Debug.LogError("Test {0} can't load because of {1}".Form(clashTests[i].Name, result));
                            continue;
                        }
                    }
                    else
                    {
                        // For the other tests, the reload and listener notification are left to
                        // OpenFirstClashTestOrResetView.
                        await OpenFirstClashTestOrResetView(clashTests[i]);
                    }

                    // The commit runs only if every earlier step for this test succeeded.
                    if (relinquishTests)
                    {
                        result = await api.CommitTestAsync(token, clashTests[i].Data);
                        if (!result.IsOk)
                        {
                            Debug.LogError("Test {0} can't relinquish because of {1}".Form(clashTests[i].Data, result));
                            continue;
                        }
                    }
                }
                callback?.Invoke(result);
            });
        }

        /// <summary>
        /// A test whose local changes were cleared is opened again so its panels show the stored
        /// state; one that can't load leaves the result view closed.
        /// </summary>
        private async Task OpenFirstClashTestOrResetView(ClashTestDataWrapper clashTest)
        {
            // Uses CancellationToken.None, so this reload ignores the queued operation's token.
            // TryToLoadClashTestAsync skips the API call when the test is already current.
            var load = await TryToLoadClashTestAsync(clashTest.Data, CancellationToken.None);
            if (load.IsOk)
            {
                NotifyListenersOfClashTestChange(clashTest, eClashTestChangedField.Other, eChangeFieldSource.Local);
                return;
            }
            Debug.LogError(load.ErrorCaption);
            CloseCurrentClashTest();
        }

        public void RequestDiscardLocalChangesInCurrentTest(Action callback)
        {
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Discard local changes for the current test", token => DiscardLocalChangesInCurrentTestAsync(token, callback));
        }

        /// <summary>
        /// Closes the current test before clearing its local changes, then reloads and commits it.
        /// Each failure is only logged and the later steps still run. The callback is invoked in
        /// every case, including when no test is open.
        /// </summary>
        private async Task DiscardLocalChangesInCurrentTestAsync(CancellationToken token, Action callback)
        {
            #region Relinquish current test
            var currentTest = api.CurrentTest;
            if (currentTest == null)
            {
                Debug.LogError("There is no opened clash test");
                callback?.Invoke();
                return;
            }
            api.CloseTest();
            //overwrite test
            var result = api.ClearTestLocalChanges(currentTest);
            if (!result.IsOk)
                Debug.LogError("Can't clear test local changes for test " + currentTest.Name + ". Error: " + result.ToString());

            result = await api.LoadTestAsync(token, currentTest);
            if (!result.IsOk)
                Debug.LogError("Can't load clash test " + currentTest.Name + ".Error:" + result.ToString());

            result = await api.CommitTestAsync(token, currentTest);
            if (!result.IsOk)
            {
                Debug.LogError("Can't relinquish clash test " + currentTest.Name + ".Error:" + result.ToString());
            }
            callback?.Invoke();
            #endregion
        }

        /// <summary>
        /// The group is removed from the API result first. Only on success is the wrapper released
        /// and removed from both ClashesDict and Clashes.
        /// </summary>
        public void RemoveClashGroup(ClashDetectionGroupDataWrapper group)
        {
            if (IsAPIExistAndOpened())
            {
                var resInfo = api.CurrentResult.RemoveGroup(group.ClashGroupData);
                if (!resInfo.IsOk)
                {
                    Debug.LogError("Group won't be removed. Error: " + resInfo.ToString());
                    return;
                }
                group.Release(true);
                ClashesDict.Remove(group.GUID);
                Clashes.Remove(group);
            }
            else
                Debug.LogError("Can't remove group");
        }

        #region ClashBase wrappers
        /// <summary>
        /// Only raises the flag; the actual write happens in TryToFlushChangesOfCurrentTest.
        /// </summary>
        public void CurrentTest_FlushChanges() => needToFlushCurrentTestChanges = true;
        #endregion

        /// <summary>
        /// Flushes while the current result still exists, then clears the local clash data, then
        /// closes the test.
        /// </summary>
        public void CloseCurrentClashTest()
        {
            if (IsAPIExistAndOpened() && (api.CurrentTest != null))
            {
                TryToFlushChangesOfCurrentTest(true);
                ClearClashResultData();
                api.CloseTest();
            }
        }

        /// <summary>
        /// Same as CloseCurrentClashTest but leaves Clashes and ClashesDict as they are.
        /// </summary>
        public void CloseCurrentClashTestWithoutClearing()
        {
            if (IsAPIExistAndOpened() && (api.CurrentTest != null))
            {
                TryToFlushChangesOfCurrentTest(true);
                api.CloseTest();
            }
        }

        /// <summary>
        /// Each clash is recycled before the list is emptied; the dictionary holds the same
        /// objects, so it is simply cleared.
        /// </summary>
        public void ClearClashResultData()
        {
            ClashesDict.Clear();
            Clashes.ForEach(c => c.Recycle());
            Clashes.Clear();
        }

        /// <summary>
        /// Flushes only when the flag is set, a test is open, and that test is local or locked by
        /// this user on this device. The flag is reset before flushing, so a failed flush is logged
        /// once and not retried on the next call.
        /// </summary>
        public void TryToFlushChangesOfCurrentTest(bool closing = false)
        {
            if (api == null)
                return;
            // GetClashTest may initialize the test list as a side effect.
            if (needToFlushCurrentTestChanges && (api.CurrentTest != null) && ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(GetClashTest(api.CurrentTest.GUID)))
            {
                needToFlushCurrentTestChanges = false;
                FixIssueAutomationStampRefs(api.CurrentTest);

                FlushCurrentTestChanges();
            }
        }

        /// <summary>
        /// Passes closing to the API's FlushChanges; a failure is only logged.
        /// </summary>
        private void FlushCurrentTestChanges(bool closing = false)
        {
            if (IsAPIExistAndOpened())
            {
                var res = api.CurrentResult.FlushChanges(closing);
                if (!res.IsOk)
                {
                    Debug.LogError($"Can't flush changes. Error: {res}");
                }
            }
        }
    }

}
