/*
 * Manages the clash tests of an open project: unlocking, archiving, restoring and un-archiving
 * them, reverting local edits, reading history, editing the name, tags, editors, public flag and
 * synced-result GUID, deciding visibility and rights, and exporting or importing tests to a file.
 * Most changing methods first refuse a closed or read-only API, then branch. A test with IsLocal
 * set is changed directly in the local cache inside cache.try_transaction_commit. Other tests go
 * through a do...Async server call, held under semaphoreWeb and wrapped in a CollectActions scope.
 * Rights and visibility come from the local flag, project permission markers and the test's editor
 * list matched against the current user's e-mail, with mapClashesTests as the shared GUID lookup.
 */
using amazon.lib;
using Evvirel;
using Evvirel.Clashes;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto;

namespace Evvirel.Clashes
{
	public partial class ClashesAPI
	{
		/// <summary>
		/// Gathers the GUIDs of all given tests and unlocks them in a single doUnLockAsync call.
		/// Only if that succeeds does it run doUpdateAsync and return that result; otherwise the
		/// unlock failure is returned as it is. No per-test rights or lock checks are made here.
		/// </summary>
		public async Task<ResultInfo> ForceUnLockTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			// A cancelled or failed wait returns Result.Cancel before the try/finally is entered,
			// so Release runs only after the semaphore was actually acquired.
			try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
			try
			{
				// The using block sits inside the try, so the CollectActions scope is disposed
				// before the semaphore is released.
				using (new CollectActions())
				{
					List<Guid> Guids = new List<Guid>();
					foreach (var test in iTests)
						Guids.Add(test.GUID);

					ResultInfo res_unlock = await doUnLockAsync(cancellationToken, Guids, true, false);
					if (res_unlock.IsOk)
						return await doUpdateAsync();
					else
						return res_unlock;
				}
			}
			finally { semaphoreWeb.Release(); }
		}

		/// <summary>
		/// Refuses the currently opened test. A local test is dropped from the in-memory map and
		/// then deleted from the cache. A cloud test must be locked by the current user and have
		/// Admin rights before doArchiveAsync runs under semaphoreWeb.
		/// </summary>
		public async Task<ResultInfo> ArchiveTestAsync(CancellationToken cancellationToken, IClashesTest iTest)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			var test = iTest as ClashesTest;

			if (currentTest == test)
				return new ResultInfo(Result._ItemDoesntExist, "ClashesAPI.CurrentTest is opened, not removed");

			if (test.IsLocal)
			{
				// The test leaves the in-memory map before the cache transaction below runs, and
				// independently of its outcome.
				removeClashTest(test.GUID);

				return cache.try_transaction_commit
				(dbc =>
				{
					cache.Delete(test);
					return ResultInfo.Ok;
				});
			}
			else
			{
				if (!test.IsLockedByMe)
					return new ResultInfo(Result.NotAllowed);

				// GetRights(Guid) looks the test up in mapClashesTests, so a test that is not in
				// the map gets None here and is refused.
				if (GetRights(test.GUID) != RightsEnum.Admin)
					return new ResultInfo(Result.NotAllowed);

				try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
				try
				{
					using (new CollectActions())
						return await doArchiveAsync(cancellationToken, test, true);
				}
				finally { semaphoreWeb.Release(); }
			}
		}

		/// <summary>
		/// Works only on a non-local test that is locked by the current user and is not the opened
		/// one. The cache clears the local changes in a transaction and returns the resulting
		/// revision. On success, that revision's bodies are copied into the in-memory local
		/// revision, its customization and its result, so these objects match the cache again.
		/// </summary>
		public ResultInfo ClearTestLocalChanges(IClashesTest iTest)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			var test = iTest as ClashesTest;

			if (currentTest == test)
				return new ResultInfo(Result._ItemDoesntExist, "ClashesAPI.CurrentTest is opened, not removed");

			if (test.IsLocal)
				return new ResultInfo(Result._ItemDoesntExist, "ClashesAPI.ClearLocalChanges local test");

			if (!test.IsLockedByMe)
				return new ResultInfo(Result.NotAllowed);

			ClashesTestRevision rev = null;
			var res = cache.try_transaction_commit
			(dbc =>
			{
				// Needed for the out parameter of ClearLocalChanges, but its value is not read
				// afterwards.
				ChangedField changed_fields;
				rev = cache.ClearLocalChanges(test, out changed_fields);

				return ResultInfo.Ok;
			});

			if (res.IsOk)
			{
				// rev is read only when res is Ok, which means the transaction lambda has already
				// assigned it.
				var dst = test.local_revision;

				dst.setBody(rev.body);

				var dstCustom = dst.customization;
				dstCustom.setBody(rev.customization.body);

				var dstResult = dst.result;
				dstResult.setBody(rev.result.body);

				// Runs after all three bodies are copied, so the customization and the result
				// record the revision with its new body as their start state.
				dstCustom.setRevisionStartState(dst);
				dstResult.setRevisionStartState(dst);
			}

			return res;
		}

		/// <summary>
		/// Always returns an object whose Items list is non-null. Items are filled from
		/// doGetRemovedAsync only when its ResultInfo is Ok; otherwise resInfo carries the reason
		/// and Items stays empty. This call is not serialized by semaphoreWeb.
		/// </summary>
		public async Task<RemovedTestsResult> GetRemovedTestsAsync(CancellationToken cancellationToken)
		{
			var res = new RemovedTestsResult() { Items = new List<IClashesTest>() };

			if (!IsOpen())
			{
				res.resInfo = new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);
				return res;
			}

			if (IsRO)
			{
				res.resInfo = new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);
				return res;
			}

			var resInfo = await doGetRemovedAsync(cancellationToken);
			var resultInfo = resInfo.Item1;
			var sTests = resInfo.Item2;

			res.resInfo = resultInfo;

			if (res.resInfo.IsOk)
			{
				foreach (var sTest in sTests)
					res.Items.Add(sTest);
			}

			return res;
		}

		/// <summary>
		/// Rights are checked with GetRights(IClashesTest) on the passed object itself, so the test
		/// does not need to be in mapClashesTests. Unlike archiving, no lock by the current user is
		/// required.
		/// </summary>
		public async Task<ResultInfo> UnRemoveTestAsync(CancellationToken cancellationToken, IClashesTest iTest)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			var test = iTest as ClashesTest;

			if (currentTest == test)
				return new ResultInfo(Result._ItemDoesntExist, "ClashesAPI.CurrentTest is opened, not removed");

			if (GetRights(test) != RightsEnum.Admin)
				return new ResultInfo(Result.NotAllowed);

			try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
			try
			{
				using (new CollectActions())
					return await doUnArchiveAsync(cancellationToken, test, true);
			}
			finally { semaphoreWeb.Release(); }
		}

		/// <summary>
		/// Checks only IsOpen and not IsRO, so history can also be read in read-only mode. On
		/// success it copies Test and StampSync of each page entry, along with the page's limit,
		/// total and page fields.
		/// </summary>
		public async Task<HistoryTestsResult> GetHistoryTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests, string StampSync)
		{
			var res = new HistoryTestsResult() { Items = new List<HistoryTestItemResult>() };

			if (!IsOpen())
			{
				res.resInfo = new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);
				return res;
			}

			var resInfo = await doGetHistoryAsync(cancellationToken, iTests, StampSync);
			var resultInfo = resInfo.Item1;
			var page = resInfo.Item2;

			res.resInfo = resultInfo;

			if (res.resInfo.IsOk)
			{
				foreach (var item in page.list)
					res.Items.Add(new HistoryTestItemResult() { Test = item.Test, StampSync = item.StampSync });

				res.limit = page.limit;
				res.total = page.total;
				res.page = page.page;
			}

			return res;
		}

		/// <summary>
		/// Checks every test before any server work starts, and the first test that fails aborts
		/// the whole call, so nothing is restored. Each test must be in mapClashesTests, have a
		/// cloud revision, be locked by the current user in its map copy, and have Admin rights.
		/// The instance passed in, not the map's copy, is the one handed to doRestoreAsync.
		/// </summary>
		public async Task<ResultInfo> RestoreTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			var tests = new List<ClashesTest>(iTests.Count);
			foreach (var iTest in iTests)
			{
				var test = iTest as ClashesTest;
				ClashesTest mapTest;
				if (mapClashesTests.TryGetValue(test.GUID, out mapTest))
				{
					if (test.cloud_revision == null) // all rights are bind to the cloud, because share-owner can removed mirrors form cloud and restore is not possible for him
						return new ResultInfo(Result._ItemDoesntExist, $"ClashesAPI restore test local");

					// The lock state is read from the map's instance, while cloud_revision above
					// is read from the passed instance.
					if (!mapTest.IsLockedByMe)
						return new ResultInfo(Result.NotAllowed);

					if (GetRights(test.GUID) != RightsEnum.Admin)
						return new ResultInfo(Result.NotAllowed);

					tests.Add(test);
				}
				else
					return new ResultInfo(Result._ItemDoesntExist, $"ClashesAPI restore unknown test");
			}

			try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
			// doRestoreAsync takes a CancellationTokenSource, so a new source is created and the
			// caller's token cancels it through Register.
			var Cancellation = new CancellationTokenSource();
			cancellationToken.Register(() => Cancellation.Cancel());
			try
			{
				using (new CollectActions())
					return await doRestoreAsync(Cancellation, tests);
			}
			finally { semaphoreWeb.Release(); }
		}

		/// <summary>
		/// For a local test, the editor list is assigned to internal_body and that row is updated
		/// in a cache transaction, with no server call. Otherwise doSetEditorsAsync runs under
		/// semaphoreWeb. No rights check is made here.
		/// </summary>
		public async Task<ResultInfo> SetTestEditorsAsync(CancellationToken cancellationToken, IClashesTest iTest, List<SClashesTestEditor> Editors)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			if (iTest.IsLocal)
			{
				return cache.try_transaction_commit
				(dbc =>
				{
					var test = iTest as ClashesTest;
					test.internal_body.Editors = Editors;
					// Passed by ref, so any change Update makes to the body lands in the test's
					// own field.
					cache.Update(ref test.internal_body);
					return ResultInfo.Ok;
				});
			}

			try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
			try
			{
				using (new CollectActions())
					return await doSetEditorsAsync(cancellationToken, iTest as ClashesTest, Editors, true);
			}
			finally { semaphoreWeb.Release(); }
		}

		/// <summary>
		/// Same local-or-cloud split as SetTestEditorsAsync, applied to the Tags list.
		/// </summary>
		public async Task<ResultInfo> SetTestTagsAsync(CancellationToken cancellationToken, IClashesTest iTest, List<String> Tags)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			if (iTest.IsLocal)
			{
				return cache.try_transaction_commit
				(dbc =>
				{
					var test = iTest as ClashesTest;
					test.internal_body.Tags = Tags;
					cache.Update(ref test.internal_body);
					return ResultInfo.Ok;
				});
			}

			try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
			try
			{
				using (new CollectActions())
					return await doSetTagsAsync(cancellationToken, iTest as ClashesTest, Tags, true);
			}
			finally { semaphoreWeb.Release(); }
		}

		/// <summary>
		/// Same local-or-cloud split as SetTestEditorsAsync, applied to the Name.
		/// </summary>
		public async Task<ResultInfo> SetTestNameAsync(CancellationToken cancellationToken, IClashesTest iTest, String Name)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			if (iTest.IsLocal)
			{
				return cache.try_transaction_commit
				(dbc =>
				{
					var test = iTest as ClashesTest;
					test.internal_body.Name = Name;
					cache.Update(ref test.internal_body);
					return ResultInfo.Ok;
				});
			}

			try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
			try
			{
				using (new CollectActions())
					return await doSetNameAsync(cancellationToken, iTest as ClashesTest, Name, true);
			}
			finally { semaphoreWeb.Release(); }
		}

		/// <summary>
		/// Same split as the other setters. A local test stores the Guid itself, while the cloud
		/// call receives its string form.
		/// </summary>
		public async Task<ResultInfo> SetTestLastITSyncedResultStateAsync(CancellationToken cancellationToken, IClashesTest iTest, Guid lastITSyncedResultStateGuid)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			if (iTest.IsLocal)
			{
				return cache.try_transaction_commit
				(dbc =>
				{
					var test = iTest as ClashesTest;
					test.internal_body.LastITSyncedResultState_GUID = lastITSyncedResultStateGuid;
					cache.Update(ref test.internal_body);
					return ResultInfo.Ok;
				});
			}

			try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
			try
			{
				using (new CollectActions())
					return await doSetLastItSyncedAsync(cancellationToken, iTest as ClashesTest, lastITSyncedResultStateGuid.ToString(), true);
			}
			finally { semaphoreWeb.Release(); }
		}

		/// <summary>
		/// Returns false when the API is closed or the GUID is not in the map. A test is visible
		/// when it is local, when the project enables the admin or delete-unlock marker, when it is
		/// public and the write-visible marker is on, or when any editor e-mail matches the current
		/// user. Unlike GetRights, the editor's permission level does not matter here.
		/// </summary>
		public bool IsVisible(Guid testGuid)
		{
			if (!IsOpen())
				return false;

			ClashesTest test;
			if (mapClashesTests.TryGetValue(testGuid, out test))
			{
				if (test.IsLocal)
					return true;
				if (project.IsEnable(vim.Marker.OP.OP_165_CLASH_DETECTION_ADMIN))
					return true;
				if (project.IsEnable(vim.Marker.OP.OP_197_CLASH_DETECTION_DELETE_UNLOCK))
					return true;
				if (test.IsPublic && project.IsEnable(vim.Marker.OP.OP_203_CLASH_DETECTION_WRITE_VISIBLE))
					return true;

				if (test.Editors != null)
				{
					var email = vim.UserInfo.CurrentUserEMail;
					foreach (var e in test.Editors)
						if (services.AccountController.EmailsAreEqual(e.Email, email))
							return true;
				}

				return false;
			}
			return false;
		}

		/// <summary>
		/// Recomputes visibility for every mapped test and compares it with PrevVisible. It stores
		/// the new value and posts ChangedField.IsVisible only for tests that changed, so a
		/// repeated call with unchanged permissions posts nothing.
		/// </summary>
		void checkVisible()
		{
			foreach (var pair in mapClashesTests)
			{
				var test = pair.Value;
				var isVisible = IsVisible(test.GUID);
				if (test.PrevVisible != isVisible)
				{
					test.PrevVisible = isVisible;
					postChangedTest(test, ChangedField.IsVisible);
				}
			}
		}

		void onPermissionsChanged()
		{
			if (!IsOpen())
				return;

			checkVisible();
		}

		/// <summary>
		/// When open and writable, a local project always allows creation. Otherwise the OP_198
		/// marker decides.
		/// </summary>
		public bool IsEnableCreateTest()
		{
			if (!IsOpen())
				return false;

			if (IsRO)
				return false;

			if (project.IsLocal)
				return true;

			return project.IsEnable(vim.Marker.OP.OP_198_CLASH_DETECTION_CREATE, true);
		}

		/// <summary>
		/// The order of checks decides the result. A closed or read-only API gives None, even for
		/// local tests. A local test gives Admin, and so do the admin or delete-unlock markers.
		/// Otherwise the first editor whose e-mail matches decides: Admin permission gives Admin,
		/// and any other value gives EditResult; later matching entries are ignored.
		/// </summary>
		public RightsEnum GetRights(IClashesTest test)
		{
			if (!IsOpen())
				return RightsEnum.None;
			if (IsRO)
				return RightsEnum.None;
			if (test.IsLocal)
				return RightsEnum.Admin;
			if (project.IsEnable(vim.Marker.OP.OP_165_CLASH_DETECTION_ADMIN))
				return RightsEnum.Admin;
			if (project.IsEnable(vim.Marker.OP.OP_197_CLASH_DETECTION_DELETE_UNLOCK))
				return RightsEnum.Admin;
			if (test.Editors != null)
			{
				var email = vim.UserInfo.CurrentUserEMail;
				foreach (var e in test.Editors)
					if (services.AccountController.EmailsAreEqual(e.Email, email))
						if (e.Permission == (int)SClashesTestEditor.PermissionEnum.Admin)
							return RightsEnum.Admin;
						else
							return RightsEnum.EditResult;
			}

			return RightsEnum.None;
		}

		public RightsEnum GetRights(Guid testGuid)
		{
			if (!IsOpen())
				return RightsEnum.None;

			ClashesTest test;
			if (mapClashesTests.TryGetValue(testGuid, out test))
				return GetRights(test);

			return RightsEnum.None;
		}

		/// <summary>
		/// Same local-or-cloud split as SetTestEditorsAsync. IsPublic feeds IsVisible, but
		/// checkVisible is not called from here.
		/// </summary>
		public async Task<ResultInfo> SetTestPublicAsync(CancellationToken cancellationToken, IClashesTest iTest, Boolean IsPublic)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (IsRO)
				return new ResultInfo(Result.NotAllowed, aux.UserText.ClashDetection_ClashAPIROMode);

			if (iTest.IsLocal)
			{
				return cache.try_transaction_commit
				(dbc =>
				{
					var test = iTest as ClashesTest;
					test.internal_body.IsPublic = IsPublic;
					cache.Update(ref test.internal_body);
					return ResultInfo.Ok;
				});
			}

			try { await semaphoreWeb.WaitAsync(cancellationToken); } catch { return new ResultInfo(Result.Cancel); }
			try
			{
				using (new CollectActions())
					return await doSetPublicAsync(cancellationToken, iTest as ClashesTest, IsPublic, true);
			}
			finally { semaphoreWeb.Release(); }
		}

		/// <summary>
		/// Writes the given tests to an SClashesTestsFile with Ident FileIdend and version 1.0.
		/// File.Create replaces any existing file. Any exception, whether from creating the file,
		/// casting or serializing, is turned into a ResultInfo by FromException.
		/// </summary>
		public ResultInfo Export(String filePath, List<IClashesTest> tests)
		{
			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			try
			{
				using (var stream = File.Create(filePath))
				{
					var testsFile = new SClashesTestsFile
					{
						Ident = FileIdend,
						VersionMajor = 1,
						VersionMinor = 0,

						Tests = new List<SClashesTest>(tests.Count),
						Revisions = new List<SClashesTestRevision>(tests.Count),
						Customizations = new List<SClashesTestCustomization>(tests.Count),
					};
					foreach (var iTest in tests)
					{
						var test = iTest as ClashesTest;

						// Author, creation time, lock state and synced-result GUID are reset
						// before writing, so the file carries no per-user or per-server state.
						var body = test.body;
						body.Autor = null;
						body.Created = DateTime.MinValue;
						body.IsLock = false;
						body.IsMyLock = false;
						body.LockAuthor = null;
						body.LockDateTime = DateTime.MinValue;
						body.LastITSyncedResultState_GUID = Guid.Empty;
						testsFile.Tests.Add(body);

						var bodyRev = test.revision.body;
						// Only the IDs and version numbers are copied into a fresh revision; every
						// other revision field keeps its default.
						SClashesTestRevision rev = new SClashesTestRevision();
						rev.Test_GUID = body.GUID;
						rev.GUID = bodyRev.GUID;
						rev.Customization_GUID = bodyRev.Customization_GUID;
						rev.Version = bodyRev.Version;
						rev.CacheVersion = bodyRev.CacheVersion;
						testsFile.Revisions.Add(rev);

						var bodyCustom = test.revision.customization.RefreshedBody();
						testsFile.Customizations.Add(bodyCustom);
					}
					SClashesTestsFile.Serialize(stream, testsFile);
				}
			}
			catch (Exception ex)
			{
				return ResultInfo.FromException(ex);
			}

			return ResultInfo.Ok;
		}

		/// <summary>
		/// tests is always a non-null list, even on failure. Creation rights are required. The file
		/// must match FileIdend and be version 1.0; a higher minor version or any other major
		/// version is rejected. In one transaction, each test becomes a new local test with fresh
		/// GUIDs; on success the tests are added to the map, and on failure the list is cleared.
		/// </summary>
		public ResultInfo Import(String filePath, out List<IClashesTest> tests)
		{
			tests = new List<IClashesTest>();

			if (!IsOpen())
				return new ResultInfo(Result._ProjectDoesntExist, aux.UserText.ClashDetection_ClashAPINotOpen);

			if (!IsEnableCreateTest())
				return new ResultInfo(Result.NotAllowed);

			try
			{
				SClashesTestsFile testsFile = null;
				using (var stream = File.OpenRead(filePath))
				{
					testsFile = SClashesTestsFile.Deserialize(stream);

					if (testsFile.Ident != FileIdend)
						throw new Exception($"Unknown File Ident: {testsFile.Ident}");

					if (testsFile.VersionMajor != 1 || testsFile.VersionMinor > 0)
						throw new Exception($"Unknown File Version: {testsFile.VersionMajor}.{testsFile.VersionMinor}");
				}

				// An out parameter cannot be used inside a lambda, so the list is captured through
				// this local instead.
				var new_tests = tests;

				var res = cache.try_transaction_commit
				(dbc =>
				{
					foreach (var stest in testsFile.Tests)
					{
						var sTest = stest;

						// The revision is matched by the test's GUID from the file, and the
						// customization by that revision's Customization_GUID, before any of these
						// GUIDs are replaced below.
						SClashesTestRevision sRev = testsFile.Revisions.Find(item => item.Test_GUID == stest.GUID);

						SClashesTestCustomization sCustom = testsFile.Customizations.Find(item => item.GUID == sRev.Customization_GUID);

						// Tests whose rule type maps to the Unknown category are logged and
						// skipped, so the returned list can be shorter than the file's test list.
						var category = GetCategory((TestTypeEnum)sCustom.Rule.TestType);
						if (category == TestTypeCategoryEnum.Unknown)
						{
							Log.Write($"Skip unsupported verison: Test: {stest.Name}, TestType: {sCustom.Rule.TestType}");
							continue;
						}

						// The version is taken from the category, and CacheVersion is set to 2
						// whatever the file held.
						sRev.Version = VersionByCategory(category);
						sRev.CacheVersion = 2;
						// Fresh GUIDs for the customization, revision and test let the same file
						// be imported twice as distinct tests, and the cross-links are rewired to
						// match.
						sCustom.GUID = Guid.NewGuid();
						sRev.Customization_GUID = sCustom.GUID;
						sRev.GUID = Guid.NewGuid();

						sTest.GUID = Guid.NewGuid();
						sRev.Test_GUID = sTest.GUID;

						var sResult = new SClashesTestResult();
						sResult.GUID = Guid.NewGuid();
						sResult.FileLocation.MakeNew(sResult.GUID);
						// The result and customization are inserted first, so their db_id values
						// exist when the revision stores them. The revision is inserted before the
						// test, which stores local_rev_id.
						cache.Insert(ref sResult);

						cache.Insert(ref sCustom);

						sRev.Result_GUID = sResult.GUID;
						sRev.custom_db_id = sCustom.db_id;
						sRev.result_db_id = sResult.db_id;
						cache.Insert(ref sRev);

						sTest.local_rev_id = sRev.db_id;
						cache.Insert(ref sTest);

						var result = new ClashesTestResult(sResult);
						// If result creation fails, the lambda returns that failure, which becomes
						// res and leads to the list being cleared below.
						var resInfoResult = result.Create(project);
						if (!resInfoResult.IsOk)
							return resInfoResult;

						result.Close();

						var custom = new ClashesTestCustomization(sCustom);

						var rev = new ClashesTestRevision(sRev);
						rev.setResult(result);
						rev.setCustomization(custom);
						// Start states are set only after the revision has both its result and its
						// customization attached.
						custom.setRevisionStartState(rev);
						result.setRevisionStartState(rev);

						var test = new ClashesTest(sTest);
						test.setLocalRevision(rev);
						new_tests.Add(test);
					}
					return ResultInfo.Ok;
				});
				// Tests are added to the in-memory map only after the transaction reports success.
				if (res.IsOk)
					foreach (var test in new_tests)
						addClashTest(test as ClashesTest);
				else
					new_tests.Clear();

				return res;
			}
			catch (Exception ex)
			{
				return ResultInfo.FromException(ex);
			}
		}

		/// <summary>
		/// Looks up the scene entity by sceneBindUniqueId. The found id is kept only when the
		/// entity is found and its head is visible; otherwise EntityID.Invalid is used. The name is
		/// carried over in both cases.
		/// </summary>
		private static ralveto.Project.Props5.EntityIdNamed? entityIdBySceneBindUniqueId(SPermanentLinkIdNamed sLinkIdNamed)
		{
			var partId = new ralveto.Project.PermanentInstanceCadPartId();
			partId.sceneBindUniqueId = sLinkIdNamed.sceneBindUniqueId;
			ralveto.Project.Props5.EntityID entityId = ralveto.Project.Props5.EntityID.Invalid;
			ralveto.Project.Props5.EntityID eid;
			if (global::SceneProps.Instance.Find(partId, out eid))
				if (global::SceneProps.Instance.IsHeadVisible(eid))
					entityId = eid;

			return new ralveto.Project.Props5.EntityIdNamed(entityId, sLinkIdNamed.Name);
		}
	}
}
