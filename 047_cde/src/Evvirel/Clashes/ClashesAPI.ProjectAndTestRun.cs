/*
 * Keeps one clash-detection project open and mirrors its tests in memory. Opening rebuilds the
 * test map from the local SQLite cache and prunes rows whose revisions can't be read. Closing
 * stops the update chain, then tears down the loaded test, the map, the cache and the queued
 * notifications, in that order. Test additions, removals, field changes and current-test switches
 * are gathered under actionsLock from any thread and delivered as batched events by a single
 * queued main-thread action. One test at a time can be loaded, then run or regrouped; those calls
 * and lock/unlock wait on semaphoreWeb, the same semaphore endUpdate releases.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;
using amazon.lib;
using vim;
using static ralveto.Utils;
using aux;
using SQLite;
using System.IO;
using System.Diagnostics;
namespace Evvirel.Clashes
{
	public partial class ClashesAPI
	{
		/// <summary>
		/// Runs when a background update finishes. If it succeeded and another update was requested
		/// meanwhile, a new one starts and semaphoreWeb stays held, so it is released only once,
		/// when the last update in the chain ends. An update that CloseProject cut off only releases
		/// semaphoreWeb: the update state it finds is a later one's.
		/// </summary>
		void endUpdate(ResultInfo resUpdate, CancellationTokenSource cancellation)
		{
			if (cancellation != UpdateCancellation)
			{
				cancellation.Dispose();
				semaphoreWeb.Release();
				return;
			}
			if (resUpdate.IsOk)
			{
				if (updateRequered)
				{
					updateRequered = false;
					Task.Run(beginUpdate);
					return;
				}
			}
			else
				Log.Write("ClashesAPI Update result: " + resUpdate.ToString());

			// Reached when the update failed or nothing more was requested. The chain's collect
			// scope and token source are disposed and cleared before the semaphore is freed, so
			// the wait loop in OpenProjectAsync sees no update running.
			UpdateCollectActions?.Dispose();
			UpdateCollectActions = null;
			UpdateCancellation?.Dispose();
			UpdateCancellation = null;
			semaphoreWeb.Release();
		}

		#region Events

		public event Action<List<IClashesTest>> OnAddedTests;
		public event Action<List<IClashesTest>> OnRemovedTests;
		public event Action<IClashesTest, ChangedField> OnChangedTest;
		public event Action OnCurrentTest;
		public event Action OnChangedAccessEvvirelPlus;

		#endregion

		#region Send Events

		/// <summary>
		/// Delivers queued test notifications on the main thread. The pending sets are taken under
		/// actionsLock and the lock is left before any handler runs, so a handler can post further
		/// changes, which schedule a fresh run. Events fire in the order added, changed, removed,
		/// current test.
		/// </summary>
		void testsActionFunc()
		{
			var addedAction = default(List<IClashesTest>);
			var removedAction = default(List<IClashesTest>);
			var changedAction = default(Dictionary<ClashesTest, ChangedField>);
			var changedCurr = false;
			lock (actionsLock)
			{
				// Cleared first so any post arriving after this point queues a new run instead of
				// relying on this one. While actionsSleepCounter is non-zero, the pending sets are
				// kept untouched for a later run.
				doTestsAction = null;

				if (actionsSleepCounter != 0)
					return;

				if (addedTests.Count > 0)
				{
					addedAction = new List<IClashesTest>(addedTests);
					addedTests.Clear();
				}
				if (removedTests.Count > 0)
				{
					removedAction = new List<IClashesTest>(removedTests);
					removedTests.Clear();
				}
				if (changedTest.Count > 0)
				{
					// The dictionary is handed over and replaced rather than copied, because the
					// handlers iterate it after the lock is released.
					changedAction = changedTest;
					changedTest = new Dictionary<ClashesTest, ChangedField>();
				}
				changedCurr = currentTestChanged;
				currentTestChanged = false;
			}

			if (OnAddedTests != null && addedAction != null)
				OnAddedTests(addedAction);

			if (OnChangedTest != null && changedAction != null)
				foreach (var i in changedAction)
					OnChangedTest(i.Key, i.Value);

			if (OnRemovedTests != null && removedAction != null)
				OnRemovedTests(removedAction);

			if (OnCurrentTest != null && changedCurr)
				OnCurrentTest();
		}

		/// <summary>
		/// Must be called with actionsLock held. At most one run is queued on MainThreadActions at
		/// a time: doTestsAction stays non-null until testsActionFunc starts, so a burst of posts
		/// gives one batched delivery.
		/// </summary>
		void tryAddTestsAction()
		{
			if (doTestsAction == null && actionsSleepCounter == 0)
			{
				doTestsAction = testsActionFunc;
				MainThreadActions.Add(doTestsAction);
			}
		}

		void postAddedTest(ClashesTest test)
		{
			// Posts are dropped while the cache holds no project, so changes made after the
			// project is gone never reach the handlers.
			lock (actionsLock)
			{
				if (project == null) return;
				addedTests.Add(test);
				tryAddTestsAction();
			}
		}
		void postRemovedTest(ClashesTest test)
		{
			lock (actionsLock)
			{
				if (project == null) return;
				removedTests.Add(test);
				tryAddTestsAction();
			}
		}
		void postChangedTest(ClashesTest test, ChangedField field)
		{
			lock (actionsLock)
			{
				if (project == null) return;
				// Repeated changes to one test before delivery are merged by OR-ing the flags. A
				// test posted with field A and then with field B is reported once with A | B.
				if (changedTest.TryGetValue(test, out var oldField))
				{
					oldField |= field;
					changedTest[test] = oldField;
				}
				else
					changedTest.Add(test, field);
				tryAddTestsAction();
			}
		}
		void postCurrentTestChanged()
		{
			lock (actionsLock)
			{
				if (project == null) return;
				currentTestChanged = true;
				tryAddTestsAction();
			}
		}

		/// <summary>
		/// Empties the pending sets and resets the sleep counter to zero.
		/// </summary>
		void clearActions()
		{
			lock (actionsLock)
			{
				addedTests.Clear();
				removedTests.Clear();
				changedTest.Clear();

				actionsSleepCounter = 0;
			}
		}

		#endregion

		/// <summary>
		/// Unlike the test events, this one is raised at once on the caller's thread rather than
		/// batched through MainThreadActions.
		/// </summary>
		public void PostOnChangedAccessEvvirelPlus()
		{
			if (OnChangedAccessEvvirelPlus != null)
				OnChangedAccessEvvirelPlus();
		}

		/// <summary>
		/// Both are read from the cache, so IsOpen depends only on whether the cache currently
		/// holds a project.
		/// </summary>
		ralveto.Project project => cache.project;
		bool IsRO => cache.IsRO;

		public bool IsOpen() => project != null;

		public IClashesTest CurrentTest => currentTest;
		public IClashesTestRevision CurrentRevision => currentRevision;
		public IClashesTestCustomization CurrentCustomization => currentCustomization;
		public IClashesTestResult CurrentResult => currentResult;

		// After closing, always set to null
		public ClashesTest currentTest { get; private set; }
		/// <summary>
		/// These follow the current test's active revision, so all three are null when currentTest
		/// is null or has no revision.
		/// </summary>
		public ClashesTestRevision currentRevision => currentTest?.revision;
		public ClashesTestCustomization currentCustomization => currentTest?.revision?.customization;
		public ClashesTestResult currentResult => currentTest?.revision?.result;

		/// <summary>
		/// Walks the live ConcurrentDictionary, which permits enumeration while other threads add
		/// or remove tests. The sequence may reflect such changes and is not a snapshot.
		/// </summary>
		public IEnumerable<IClashesTest> ClashesTests
		{
			get
			{
				foreach (var i in mapClashesTests)
					yield return i.Value;
			}
		}

		/// <summary>
		/// A test whose GUID is already mapped is not added; the first one stays.
		/// </summary>
		void addClashTest(ClashesTest test) => mapClashesTests.TryAdd(test.GUID, test);

		bool removeClashTest(Guid guid)
		{
			if (mapClashesTests.ContainsKey(guid))
			{
				mapClashesTests.TryRemove(guid, out _);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Any previous project is closed before the rights checks, so a refused project still
		/// leaves nothing open. Each later failure calls CloseProject again to undo the partly
		/// opened cache or map.
		/// </summary>
		public ResultInfo OpenProject(ralveto.Project project)
		{
			if (project == null || project.IsDisposed)
				return new(Result.Undefined, null, null);

			// Close
			CloseProject();

			if (project.IsLocal)
				return new ResultInfo(Result.ClashAPINoRights);

			if (!project.Params.clashAutomation)
				return new ResultInfo(Result.ClashAPINoRights);

			var res = cache.OpenProject(project);

			if (!res.IsOk)
			{
				CloseProject();
				return res;
			}

			// Fill Cache
			res = InitializeClashTestMapFromCache();

			if (!res.IsOk)
			{
				CloseProject();
				return res;
			}

			// subscribe runs only on the first successful open of this instance; later opens reuse
			// those subscriptions.
			if (!inited)
			{
				inited = true;
				subscribe();
			}

			//onOpen
			opProjectOpen();
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Follows the same steps as OpenProject, adding cancellation checks after the cache opens
		/// and a wait while an update is in progress.
		/// </summary>
		public async Task<ResultInfo> OpenProjectAsync(ralveto.Project project, CancellationToken token)
		{
			if (project is not { IsDisposed: false })
				return new(Result.Undefined, null, null);

			// Close
			CloseProject();

			if (project.IsLocal || !project.Params.clashAutomation)
				return new(Result.ClashAPINoRights);

			var res = cache.OpenProject(project);

			if (!res.IsOk)
			{
				CloseProject();
				return res;
			}

			if (token.IsCancellationRequested)
			{
				CloseProject();
				return ResultInfo.UserCancel;
			}

			res = InitializeClashTestMapFromCache();

			if (!res.IsOk)
			{
				CloseProject();
				return res;
			}

			if (!inited)
			{
				inited = true;
				subscribe();
			}

			// onOpen
			opProjectOpen();

			// The condition is true only when a token source exists and isn't cancelled; a null
			// source compares as false. The loop therefore yields until endUpdate clears the
			// source, CloseProject cancels or clears it, or the caller cancels.
			while (UpdateCancellation?.IsCancellationRequested == false && !token.IsCancellationRequested)
				await Task.Yield();

			if (token.IsCancellationRequested)
			{
				CloseProject();
				return ResultInfo.UserCancel;
			}
			if (!res.IsOk)
			{
				CloseProject();
				return res;
			}

			return ResultInfo.Ok;
		}

		/// <summary>
		/// Loading a scene ends the loaded test. Pending result edits are flushed before CloseTest
		/// closes the result, and listeners are told the current test changed. Every test is then
		/// told of the new scene.
		/// </summary>
		void OnSceneLoaded()
		{
			if (IsOpen())
			{
				if (currentTest != null)
				{
					if (currentResult?.NeedToFlush ?? false)
					{
						currentResult.NeedToFlush = false;
						currentResult.FlushChanges(true);
					}
					CloseTest();
					postCurrentTestChanged();
				}

				foreach (var i in ClashesTests)
					(i as ClashesTest).onSceneLoaded();
			}
		}

		/// <summary>
		/// Assembles a revision with its customization and result from three cache rows. rev_id 0
		/// means no revision and yields null without a log. A missing revision row, a zero or
		/// missing customization id, or a missing result row is logged and also yields null. The
		/// IsRO parameter, not the API-wide property, marks the parts read-only, and only writable
		/// parts record the revision start state.
		/// </summary>
		ClashesTestRevision readRevision(SQLiteConnection dbc, ClashesTest test, long rev_id, bool IsRO)
		{
			if (rev_id == 0)
				return null;
			var prevRevision = dbc.Find<Cache.dbClashesTestRevision>(rev_id);
			if (prevRevision == null)
			{
				Log.Write($"ClashesAPI: Ignored ClashTest {test.Name}: revision {rev_id} not found");
				return null;
			}
			var internal_body = SClashesTestRevision.Deserialize(prevRevision.body);
			internal_body.db_id = prevRevision.id;
			internal_body.result_db_id = prevRevision.result_id;
			internal_body.custom_db_id = prevRevision.custom_id;
			// Customization
			if (prevRevision.custom_id == 0)
			{
				Log.Write($"ClashesAPI: Ignored ClashTest {test.Name}: customization not found");
				return null;
			}

			var prevCustomization = dbc.Find<Cache.dbClashesTestCustomization>(prevRevision.custom_id);

			if (prevCustomization == null)
			{
				Log.Write($"ClashesAPI: Ignored ClashTest {test.Name}: customization {prevRevision.custom_id} not found");
				return null;
			}

			var cc_body = SClashesTestCustomization.Deserialize(prevCustomization.body);
			cc_body.db_id = prevCustomization.id;
			cc_body.IsRO = IsRO;
			var cc = new ClashesTestCustomization(cc_body);

			// Result
			var prevResult = dbc.Find<Cache.dbClashesTestResult>(prevRevision.result_id);

			if (prevResult == null)
			{
				Log.Write($"ClashesAPI: Ignored ClashTest {test.Name}: result {prevRevision.result_id} not found");
				return null;
			}

			var res_body = SClashesTestResult.Deserialize(prevResult.body);
			res_body.db_id = prevResult.id;
			res_body.IsRO = IsRO;
			var res = new ClashesTestResult(res_body);

			var tr = new ClashesTestRevision(internal_body);

			tr.setCustomization(cc);
			tr.setResult(res);

			if (!IsRO)
			{
				cc.setRevisionStartState(tr);
				res.setRevisionStartState(tr);
			}


			return tr;
		}

		/// <summary>
		/// Rebuilds the test map inside one cache transaction into a new dictionary, which replaces
		/// mapClashesTests only if the transaction result is Ok. Test rows are deleted on the way
		/// when their GUID repeats, their cloud revision can't be read, or their non-zero local
		/// revision id can't be read.
		/// </summary>
		ResultInfo InitializeClashTestMapFromCache()
		{
			var map = new ConcurrentDictionary<Guid, ClashesTest>();

			var res = cache.try_transaction_commit(dbc =>
			{
				var needToCasheClear = false;
				var changesMade = false;
				foreach (var dbTest in dbc.Table<Cache.dbClashesTest>())
				{
					var internal_body = SClashesTest.Deserialize(dbTest.body);
					internal_body.db_id = dbTest.id;

					if (map.ContainsKey(internal_body.GUID))
					{
						Log.Write($"ClashesAPI: Ignored ClashTest {internal_body.Name}: guid {internal_body.GUID} dublicated -> remove test");
						dbc.Delete<Cache.dbClashesTest>(dbTest.id);
						changesMade = true;
						continue;
					}
					internal_body.cloud_rev_id = dbTest.cloud_rev_id;
					internal_body.local_rev_id = dbTest.local_rev_id;

					// A non-zero local revision id marks a test with local edits; such a test is
					// kept even when its cloud cache version differs.
					var modifiedByMe = dbTest.local_rev_id != 0;

					var test = new ClashesTest(internal_body);

					if (dbTest.cloud_rev_id != 0)
					{
						var cloud_revision = readRevision(dbc, test, dbTest.cloud_rev_id, true);
						if (cloud_revision == null)
						{
							Log.Write($"ClashesAPI: Ignored ClashTest {internal_body.Name}: guid {internal_body.GUID} empty cloud revision -> remove test");
							dbc.Delete<Cache.dbClashesTest>(dbTest.id);
							changesMade = true;
							continue;
						}
						else
						{
							test.setCloudRevision(cloud_revision);

							// CreateTest writes cache version 2. An unmodified test whose cloud
							// revision carries another version is deleted from the cache, and the
							// parameter row with id 2 is cleared after the loop.
							if (cloud_revision.body.CacheVersion != 2 && !modifiedByMe)
							{
								// we find outdated cloud cache, re-fetch all clash tests
								cache.Delete(test);
								needToCasheClear = true;
								changesMade = true;
								continue;
							}
						}
					}

					// The local revision is loaded read-only when the test has a cloud revision
					// but isn't locked by this user, or when the whole cache is read-only. With
					// local_rev_id 0, readRevision returns null and the test is kept with only its
					// cloud revision.
					var isNeedReadLocalRevision = (!internal_body.IsMyLock && dbTest.cloud_rev_id != 0) || IsRO;
					var local_revision = readRevision(dbc, test, dbTest.local_rev_id, isNeedReadLocalRevision);

					if (local_revision != null)
					{
						test.setLocalRevision(local_revision);
					}
					else if (dbTest.local_rev_id != 0)
					{
						Log.Write($"ClashesAPI: Ignored ClashTest {internal_body.Name}: guid {internal_body.GUID} empty local revision -> remove test");
						dbc.Delete<Cache.dbClashesTest>(dbTest.id);
						changesMade = true;
						continue;
					}

					map.TryAdd(test.GUID, test);
				}

				if (needToCasheClear)
				{
					dbc.Update<Cache.ParamAsString>(new Cache.ParamAsString()
					{
						id = 2,
						value = null,
					});
					changesMade = true;
				}
				// The callback answers Result.CacheReadOnly when no row was touched. That code is
				// turned back into Ok below, so both outcomes count as success.
				if (!changesMade)
					return new ResultInfo(Result.CacheReadOnly);
				return ResultInfo.Ok;
			}, false);

			if (res.res == Result.CacheReadOnly)
				res = ResultInfo.Ok;

			if (res.IsOk)
				mapClashesTests = map;

			return res;
		}

		/// <summary>
		/// Also runs at the start of every open. The update is cancelled and any pending request
		/// dropped; then the loaded test is closed while its result is still reachable; then the
		/// map is emptied and the cache closed. Queued notifications are discarded last.
		/// </summary>
		public void CloseProject()
		{
			UpdateCollectActions?.Dispose();
			UpdateCollectActions = null;
			UpdateCancellation?.Cancel();
			UpdateCancellation = null;
			updateRequered = false;
			updateRequeredServerStamp = null;

			CloseTest();
			mapClashesTests.Clear();

			cache.CloseProject();

			clearActions();
		}

		/// <summary>
		/// Writes pending customization changes in one cache transaction; refused in read-only
		/// mode.
		/// </summary>
		public ResultInfo FlushCustomizationsChanges()
		{
			if (IsRO)
				return new(Result.ClashAPINoRights, UserText.ClashDetection_ClashAPIROMode);

			return cache.try_transaction_commit(saveCustomizationChanges, false);
		}

		/// <summary>
		/// Only one test may be loaded at a time; CloseTest must run before another load. For a
		/// cloud test of a shared project, a missing result file is downloaded. If the active
		/// revision uses the local revision's result, the file is also copied to the local path.
		/// currentTest is set only after Open and LoadAll both succeed; a LoadAll failure closes
		/// the result again.
		/// </summary>
		public async Task<ResultInfo> LoadTestAsync(CancellationToken cancellationToken, IClashesTest iTest)
		{
			if (!IsOpen())
				return new(Result.ClashAPINotOpen, UserText.ClashDetection_ClashAPINotOpen);

			if (currentTest != null)
				return new(Result.ClashAPINotOpen, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} is opened");

			var test = iTest as ClashesTest;

			var testResult = test.revision.result;

			if (!test.IsLocal && !project.IsLocal)
			{
				SClashesTestResult body = test.cloud_revision.result.body;

				string cloud_path = body.FileLocation.FullLocalPath(project);

				if (!File.Exists(cloud_path))
				{
					var rinfo = await web.DownloadTaskResultAsync(cancellationToken, project, test.cloud_revision.result.body);

					if (!rinfo.IsOk)
						return rinfo;

					if (test.revision.result == test.local_revision?.result)
					{
						body = test.local_revision.result.body;

						string local_path = body.FileLocation.FullLocalPath(project);

						if (!File.Exists(local_path))
						{
							try
							{
								File.Copy(cloud_path, local_path);
							}
							catch (Exception ex)
							{
								Log.Write(ex.ToString());
								return ResultInfo.FromException(ex);
							}
						}
					}
				}
			}

			var res = testResult.Open(project, IsRO);

			if (!res.IsOk)
				return res;

			res = testResult.LoadAll();

			if (!res.IsOk)
			{
				testResult.Close();
				return res;
			}

			currentTest = test;

			return res;
		}

		/// <summary>
		/// Checks run in order: project open, test loaded, scene present, writable cache, a cloud
		/// test locked by this user, and no revision above version 2. WaitAsync throws when the
		/// token is cancelled, which is reported as UserCancel.
		/// </summary>
		public async Task<(ResultInfo result, RunTestStat stat)> RunTestAsync(CancellationToken cancellationToken, bool isRunAndSyncOperation, ProgressData progress = null)
		{
			if (!IsOpen())
				return (new(Result.ClashAPINotOpen, UserText.ClashDetection_ClashAPINotOpen), null);

			if (currentTest == null)
				return (new(Result.ClashAPINotOpen, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} not open"), null);

			if (SceneBuilder.Instance == null)
				return (new(Result.ClashAPINotOpen, $"{nameof(ClashesAPI)}: Scene not loaded"), null);

			if (IsRO)
				return (new(Result.ClashAPINoRights, UserText.ClashDetection_ClashAPIROMode), null);

			if (!currentTest.IsLocal && !currentTest.IsLockedByMe)
				return (new(Result.ClashAPINoRights), null);

			if (currentRevision?.Version is > 2)
				return (new(Result.ClashAPINewerVersion, "This clash test has been modified in a newer Evvirel version"), null);

			if (progress == null)
				progress = new(currentTest.Name);

			try
			{
				await semaphoreWeb.WaitAsync(cancellationToken);
			}
			catch
			{
				return (new(Result.UserCancel), null);
			}

			// The scene is prepared before the run and restored in finally, together with the
			// semaphore release, whether Run succeeds, fails or throws. rinfo starts as
			// ClashAPINotOpen so the log shows that code if Run throws. Statistics are recorded
			// only for a successful run.
			var context = PrepareForScreenshot(currentTest);
			var rinfo = new ResultInfo(Result.ClashAPINotOpen);
			try
			{
				using (new LogStopwatch($"{nameof(ClashesAPI)}.{nameof(RunTestAsync)} '{currentTest?.Name}'"))
				{
					rinfo = await currentResult.Run(cancellationToken, progress, isRunAndSyncOperation);
					return (rinfo, progress.stats);
				}
			}
			finally
			{
				UnityEngine.Debug.LogWarning($"CT name: '{currentTest?.Name ?? "null test"}' \nCD run: {rinfo.res}" + (progress.stats.GetLogString() ?? "null stats"));
				if (rinfo.IsOk)
					Statistics.AddStat(StatActionType.RunClashDetect, progress.stats.ParamsForStatistics());
				RestoreFromScreenshots(context);
				semaphoreWeb.Release();
			}
		}

		/// <summary>
		/// Mirrors RunTestAsync but skips the lock check and the screenshot preparation. It reruns
		/// the result's local jobs, passing false where RunTestAsync passes isRunAndSyncOperation.
		/// </summary>
		public async Task<(ResultInfo, RunTestStat)> RegroupAsync(CancellationToken cancellationToken, ProgressData progress = null)
		{
			if (!IsOpen())
				return (new(Result.ClashAPINotOpen, UserText.ClashDetection_ClashAPINotOpen), null);

			if (currentTest == null)
				return (new(Result.ClashAPINotOpen, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} not open"), null);

			if (SceneBuilder.Instance == null)
				return (new(Result.ClashAPINotOpen, $"{nameof(ClashesAPI)}: Scene not loaded"), null);

			if (IsRO)
				return (new(Result.ClashAPINoRights, UserText.ClashDetection_ClashAPIROMode), null);

			if (currentRevision?.Version is > 2)
				return (new(Result.ClashAPINewerVersion, "This clash test has been modified in a newer Evvirel version"), null);

			try
			{
				await semaphoreWeb.WaitAsync(cancellationToken);
			}
			catch
			{
				return (new(Result.UserCancel), null);
			}

			if (progress == null)
				progress = new(currentTest.Name);

			var rinfo = new ResultInfo(Result.ClashAPINotOpen);
			try
			{
				using (new LogStopwatch($"{nameof(ClashesAPI)}.{nameof(RegroupAsync)}"))
				{
					rinfo = await currentResult.do_local_jobs_with_sync(cancellationToken, progress, false);
					return (rinfo, progress.stats);
				}
			}
			finally
			{
				UnityEngine.Debug.LogWarning($"{currentTest?.Name ?? "null test"} \nCD regroup: {rinfo.res}" + (progress.stats.GetLogString() ?? "null stats"));
				semaphoreWeb.Release();
			}
		}

		// use after run if need
		public void CloseTest()
		{
			// Closes the loaded result before clearing currentTest, since the current* properties
			// read through currentTest. Does nothing when no test is loaded.
			if (currentTest != null)
			{
				currentResult.Close();
				currentTest = null;
			}
		}

		/// <summary>
		/// Creates a local test in one transaction. Rows are inserted as result, customization,
		/// revision, then test, because each Insert fills the db_id that the next row refers to.
		/// itest stays null unless the callback gets as far as building the test.
		/// </summary>
		public ResultInfo CreateTest(string Name, TestTypeCategoryEnum testTypeCategoryEnum, out IClashesTest itest)
		{
			itest = null;

			if (!IsOpen())
				return new(Result.ClashAPINotOpen, UserText.ClashDetection_ClashAPINotOpen);

			if (!IsEnableCreateTest())
				return new(Result.ClashAPINoRights);

			ClashesTest test = null;


			var res = cache.try_transaction_commit(dbc =>
			{
				// Create new result
				var newResult = new SClashesTestResult();
				newResult.GUID = Guid.NewGuid();
				newResult.FileLocation.MakeNew(newResult.GUID);

				cache.Insert(ref newResult);

				// Create new Customization
				var newCustomization = new SClashesTestCustomization();
				newCustomization.GUID = Guid.NewGuid();
				cache.Insert(ref newCustomization);

				// Create new Revision
				var newTestGUID = Guid.NewGuid();

				var newRevision = new SClashesTestRevision();
				newRevision.GUID = Guid.NewGuid();
				newRevision.Test_GUID = newTestGUID;
				newRevision.Customization_GUID = newCustomization.GUID;
				newRevision.Result_GUID = newResult.GUID;

				newRevision.custom_db_id = newCustomization.db_id;
				newRevision.result_db_id = newResult.db_id;

				newRevision.Version = VersionByCategory(testTypeCategoryEnum);
				// Matches the cache version that the open-time check expects of cloud revisions.
				newRevision.CacheVersion = 2;
				newRevision.FillLocalCreated();
				cache.Insert(ref newRevision);

				// Create new Test
				var newTest = new SClashesTest();
				newTest.GUID = newTestGUID;
				newTest.Name = Name;
				newTest.local_rev_id = newRevision.db_id;
				cache.Insert(ref newTest);


				var testResult = new ClashesTestResult(newResult);

				// Creates the result's file under the project; on failure the callback returns
				// before the test is mapped.
				var rf = testResult.Create(project);

				if (!rf.IsOk)
					return rf;

				var testCustomization = new ClashesTestCustomization(newCustomization);
				testCustomization.internal_body.Rule.TestType = (int)TestTypeDefault(testTypeCategoryEnum);

				var testRevision = new ClashesTestRevision(newRevision);
				testRevision.setResult(testResult);
				testRevision.setCustomization(testCustomization);

				testCustomization.setRevisionStartState(testRevision);
				testResult.setRevisionStartState(testRevision);


				test = new ClashesTest(newTest);
				test.setLocalRevision(testRevision);
				addClashTest(test);
				// Closed right after creation; LoadTestAsync opens it again when the test is
				// loaded.
				testResult.Close();

				return ResultInfo.Ok;
			}, false);

			itest = test;

			return res;
		}

		/// <summary>
		/// Every test is checked before anything is locked: one test without rights or with a
		/// revision above version 2 fails the whole call. An empty list returns Ok without taking
		/// semaphoreWeb. After a successful lock, doUpdateAsync refreshes state while the semaphore
		/// is still held.
		/// </summary>
		public async Task<ResultInfo> LockTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests)
		{
			if (!IsOpen())
				return new(Result.ClashAPINotOpen, UserText.ClashDetection_ClashAPINotOpen);
			if (IsRO)
				return new(Result.ClashAPINoRights, UserText.ClashDetection_ClashAPIROMode);

			foreach (var i in iTests)
			{
				if (GetRights(i.GUID) == RightsEnum.None)
					return new(Result.ClashAPINoRights, UserText.ClashDetection_ResultsPanel_Checkout_NotBlockedHasntRights);
				if (i.Revision?.Version is > 2)
					return new(Result.ClashAPINewerVersion, "This clash test has been modified in a newer Evvirel version");
			}


			if (iTests.Count == 0)
				return ResultInfo.Ok;

			try
			{
				await semaphoreWeb.WaitAsync(cancellationToken);
			}
			catch
			{
				return new(Result.UserCancel);
			}
			try
			{
				using (new CollectActions())
				{
					List<Guid> guids = new List<Guid>();
					foreach (var i in iTests)
						guids.Add(i.GUID);

					var res = await doLockAsync(cancellationToken, guids, false);

					if (res.IsOk)
						return await doUpdateAsync();
					return res;
				}
			}
			finally
			{
				semaphoreWeb.Release();
			}
		}

		// Written from its caller, ClashTestsManager.RequestLockClashTests (044): a lock of several tests that may leave
		// some out. With breakOnAnyError a single bad test locks none (LockTestsAsync above); without it the tests the
		// user may lock are locked and each other one is listed with why (the caller then accepts those it already holds).
		public sealed class LockTestsResult
		{
			public readonly ResultInfo result;
			public readonly List<LockFailureInfo> FailureInfoList;

			public LockTestsResult(ResultInfo result, List<LockFailureInfo> failures)
			{
				this.result = result;
				FailureInfoList = failures;
			}

			public bool IsUserCancel => result.IsUserCancel;
			public bool IsAllOk => result.IsOk && FailureInfoList.Count == 0;
		}

		public sealed class LockFailureInfo
		{
			public Guid sFailedTestGUID;
			public IssueFailedInfo issueFailedInfo;
		}

		/// <summary> Why a test was not locked; issueList holds the test's issues the failure concerns (none for a test-level failure). </summary>
		public sealed class IssueFailedInfo
		{
			public string sError;
			public List<Guid> issueList = new List<Guid>();
		}

		public async Task<LockTestsResult> LockTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests, bool breakOnAnyError)
		{
			var failures = new List<LockFailureInfo>();
			if (breakOnAnyError)
				return new LockTestsResult(await LockTestsAsync(cancellationToken, iTests), failures);

			// Every failure recorded here is test-level, so issueList stays empty.
			void fail(Guid guid, string error) =>
				failures.Add(new LockFailureInfo { sFailedTestGUID = guid, issueFailedInfo = new IssueFailedInfo { sError = error } });

			var lockable = new List<IClashesTest>();
			foreach (var i in iTests)
			{
				if (GetRights(i.GUID) == RightsEnum.None)
					fail(i.GUID, UserText.ClashDetection_ResultsPanel_Checkout_NotBlockedHasntRights);
				else if (i.Revision?.Version is > 2)
					fail(i.GUID, "This clash test has been modified in a newer Evvirel version");
				else
					lockable.Add(i);
			}

			// If every test was refused, lockable is empty and the inner call returns Ok at once
			// when the project is open and writable. A user cancel adds no entries, even though
			// nothing was locked.
			var res = await LockTestsAsync(cancellationToken, lockable);
			// A refused lock leaves every test it asked for unlocked.
			if (!res.IsOk && !res.IsUserCancel)
				foreach (var i in lockable)
					fail(i.GUID, res.ToString());
			return new LockTestsResult(res, failures);
		}

		/// <summary>
		/// Unlike locking, no per-test rights or version check is made, and an empty list still
		/// takes semaphoreWeb and goes to doUnLockAsync. A successful unlock is followed by
		/// doUpdateAsync under the same semaphore hold.
		/// </summary>
		public async Task<ResultInfo> UnLockTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests)
		{
			if (!IsOpen())
				return new(Result.ClashAPINotOpen, UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new(Result.ClashAPINoRights, UserText.ClashDetection_ClashAPIROMode);

			try
			{
				await semaphoreWeb.WaitAsync(cancellationToken);
			}
			catch
			{
				return new(Result.UserCancel);
			}

			try
			{
				using (new CollectActions())
				{
					List<Guid> guids = new List<Guid>();
					foreach (var i in iTests)
						guids.Add(i.GUID);
					var res = await doUnLockAsync(cancellationToken, guids, false, false);

					if (res.IsOk)
						return await doUpdateAsync();
					return res;
				}
			}
			finally
			{
				semaphoreWeb.Release();
			}
		}
	}
}
