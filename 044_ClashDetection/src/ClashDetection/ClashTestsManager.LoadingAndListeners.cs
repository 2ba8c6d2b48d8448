/*
 * Pushes rule, ignore and search-set settings into a clash test's customization. It loads the
 * clash tests visible in the opened project into a wrapper list and a GUID lookup, kept in step
 * with API add, remove and change events. It also forwards changes to registered listeners and
 * builds the localized warning shown before running outdated tests. Every public setter goes
 * through SetClashTestValueGenericSync, which checks that the API is open, runs the setter and
 * then reports the change through NotifyListenersOfClashTestChange. The wrapper list, the GUID
 * dictionary and the labels tracker are updated together by the create and remove helpers, so they
 * describe the same set of tests. The loaded and clashTestsLoaded flags gate opening the project
 * and building the list, and UnloadAll resets both.
 */
using amazon.lib;
using aux;
using Evvirel.Clashes;
using iGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using UnityEngine;
using UnityEngine.Pool;

namespace ClashDetection
{
    public partial class ClashTestsManager : IClashTestsManager
    {
        /// <summary>
        /// Set A is written before set B, and a failure on A returns at once, so B is never touched
        /// in that case. Nothing already applied is rolled back on a later failure.
        /// </summary>
        private ResultInfo SetClashTestCustomizationInternal(ClashesAPI.IClashesTest clashTest, ClashTestCustomization customizationInfo)
        {
            var setAResult = clashTest.Revision.Customization.SetSearchSets(false, customizationInfo.SetsA, false);
            if (!setAResult.IsOk)
            {
                Debug.LogError("Can't set A SearchSets. Error: " + setAResult);
                return setAResult;
            }

            var setBResult = clashTest.Revision.Customization.SetSearchSets(true, customizationInfo.SetsB, true);
            if (!setBResult.IsOk)
            {
                Debug.LogError("Can't set B SearchSets. Error: " + setBResult);
                return setBResult;
            }
            
            return new ResultInfo(Result.Success);
        }

        /// <summary>
        /// The setter delegate only takes the test and the value, so the lambda captures
        /// isFlushChanges to hand it on to the internal method. The same flag also decides in the
        /// generic wrapper whether listeners are notified.
        /// </summary>
        public ResultInfo SetClashTestClashingType(ClashesAPI.IClashesTest clashTest, SClashesTestRule rule, bool isFlushChanges = true)
        {
            return SetClashTestValueGenericSync(clashTest, (t, v) =>
            {
                return SetClashTestClashingTypeInternal(t, v, isFlushChanges);
            }, rule, isFlushChanges);
        }

        /// <summary>
        /// Applies each rule field in a fixed order and stops at the first call that fails, logging
        /// and returning that failure. Fields set before the failure stay applied. Only the last
        /// call, RequiredObjectCount, receives the caller's isFlushChanges; the middle calls pass
        /// false.
        /// </summary>
        private ResultInfo SetClashTestClashingTypeInternal(ClashesAPI.IClashesTest clashTest, SClashesTestRule rule, bool isFlushChanges)
        {
            var surfaceFlags = clashTest.Revision.Customization.SetRuleSurfaceFlags(rule.SurfaceType, true);
            if (!surfaceFlags.IsOk)
            {
                Debug.LogError("Can't set surface flags option. Error: " + surfaceFlags);
                return surfaceFlags;
            }

            var tolerance = clashTest.Revision.Customization.SetRuleTolerance(rule.Tolerance, false);
            if (!tolerance.IsOk)
            {
                Debug.LogError("Can't set tolerance value. Error: " + tolerance);
                return tolerance;
            }

            var testtype = clashTest.Revision.Customization.SetRuleTestType((Evvirel.Clashes.TestTypeEnum)rule.TestType, false);
            if (!testtype.IsOk)
            {
                Debug.LogError("Can't set test type. Error: " + testtype);
                return testtype;
            }

            var composite = clashTest.Revision.Customization.SetRuleIsCollideInFirstObject(rule.IsCollideInFirstObject, false);
            if (!composite.IsOk)
            {
                Debug.LogError("Can't set composite value. Error: " + composite);
                return composite;
            }

            var isCollideAsFirstObject = clashTest.Revision.Customization.SetRuleIsCollideAsFirstObject(rule.IsCollideAsFirstObject, false);
            if (!isCollideAsFirstObject.IsOk)
            {
                Debug.LogError("Can't set FirstObject value. Error: " + isCollideAsFirstObject);
                return isCollideAsFirstObject;
            }
            
            var touchIsClash = clashTest.Revision.Customization.SetTouchIsClash(rule.TouchIsClash, false);
            if (!touchIsClash.IsOk)
            {
                Debug.LogError("Can't set TouchIsClash value. Error: " + touchIsClash);
                return touchIsClash;
            }

            var useVerticalDistance = clashTest.Revision.Customization.SetUseVerticalDistance(rule.UseVerticalDistance, false);
            if (!useVerticalDistance.IsOk)
            {
                Debug.LogError("Can't set UseVerticalDistance value. Error: " + useVerticalDistance);
                return useVerticalDistance;
            }

            var checkInside = clashTest.Revision.Customization.SetCheckInside(rule.CheckInside, false);
            if (!checkInside.IsOk)
            {
                Debug.LogError("Can't set CheckInside value. Error: " + checkInside);
                return checkInside;
            }

            var requiredObjectCount = clashTest.Revision.Customization.SetRequiredObjectCount(rule.RequiredObjectCount, isFlushChanges);
            if (!requiredObjectCount.IsOk)
            {
                Debug.LogError($"Can't set RequiredObjectCount value. Error: {requiredObjectCount}");
                return requiredObjectCount;
            }
            
            return new ResultInfo(Result.Success); 
        }

        public ResultInfo SetClashTestIgnoreClashesData(ClashesAPI.IClashesTest clashTest, IgnoreClashes.IgnoreClashesData data, bool isFlushChanges = true)
        {
            return SetClashTestValueGenericSync(clashTest, SetClashTestIgnoreClashesDataInternal, data, isFlushChanges);
        }

        /// <summary>
        /// Starts from ResultInfo.Ok and runs each setter only while the previous one succeeded.
        /// For example, if SetRuleNotCollideAreas fails, the room, space, zone and ignore-rule
        /// setters are skipped. The failing result is returned and logged once at the end.
        /// </summary>
        private ResultInfo SetClashTestIgnoreClashesDataInternal(ClashesAPI.IClashesTest clashTest, IgnoreClashes.IgnoreClashesData data)
        {
            ResultInfo result = ResultInfo.Ok;
            if (result.IsOk)
                result = clashTest.Revision.Customization.SetRuleIgnoreDuplicates(data.IgnoreDuplicates, false);
            if (result.IsOk)
                result = clashTest.Revision.Customization.SetRuleNotCollideInSameModel(data.IgnoreBothObjectsInSameModel, true);
            if (result.IsOk)
                result = clashTest.Revision.Customization.SetRuleNotCollideAreas(data.IgnoreAreas, true);
            if (result.IsOk)
                result = clashTest.Revision.Customization.SetRuleNotCollideRooms(data.IgnoreRooms, true);
            if (result.IsOk)
                result = clashTest.Revision.Customization.SetRuleNotCollideSpaces(data.IgnoreSpaces, true);
            if (result.IsOk)
                result = clashTest.Revision.Customization.SetRuleNotCollideZones(data.IgnoreZones, true);
            if (result.IsOk)
                result = clashTest.Revision.Customization.SetIgnoreRules(data.BuildIgnoreRules(), true);

            if(!result.IsOk)
                Debug.LogError("Can't set the ignore rules. Reason: " + result);
            
            return result;
        }

        /// <summary>
        /// When the API is missing or closed, the setter is not called and cantGetAPIResult is
        /// returned. Otherwise listeners are notified whenever isFlushChanges is true, even if the
        /// setter returned a failure, so they refresh from whatever state the test is in now.
        /// changeEventField defaults to Other for callers that do not name a field.
        /// </summary>
        private ResultInfo SetClashTestValueGenericSync<T>(ClashesAPI.IClashesTest   clashTest, Func<ClashesAPI.IClashesTest, T, ResultInfo> setter, T data, bool isFlushChanges, eClashTestChangedField changeEventField = eClashTestChangedField.Other )
        {
            if (IsAPIExistAndOpened())
            {
                var result = setter.Invoke(clashTest, data);
                
                if (isFlushChanges)
                {
                    // FixIssueAutomationStampRefs writes back through SetClashTestAutomation. It
                    // is therefore left out when the change being reported is itself an
                    // issue-automation change.
                    if (changeEventField != eClashTestChangedField.IssueAutomation)
                    {
                        FixIssueAutomationStampRefs(clashTest);
                    }
                    
                    // Source is Local, which separates these notifications from the API-driven
                    // ones sent by OnClashTestsChanged.
                    NotifyListenersOfClashTestChange(clashTest.GUID, changeEventField, eChangeFieldSource.Local);
                }

                return result;
            }

            return cantGetAPIResult;
        }

        /// <summary>
        /// The leading checks make this a no-op when change operations are disabled for the
        /// project. It is also a no-op when the user lacks admin rights for the test, or when the
        /// test is neither local nor locked by this user on this device.
        /// </summary>
        private void FixIssueAutomationStampRefs(ClashesAPI.IClashesTest clashTest)
        {
            // Note: it doesn't make sense to fix these if there are no rights to change issue automation anyway
            if (global::LoadedProject.AllChangeOperationsDisabled() ||
                !ClashTestsRightsHelper.HasAdminRightsForTest(clashTest) ||
                !ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(clashTest))
            {
                return;
            }
            
            var automation = clashTest.Revision.Customization.IssueAutomation;
            // TryFixStampRefs returns the automation to use and reports through hasFixed whether
            // anything changed. The write below happens only in that case, so an unchanged
            // automation causes no extra flush or notification.
            automation = IssueAutomation.IssueAutomationHelperShared.TryFixStampRefs(automation, out var hasFixed);
            
            if(hasFixed)
            {
                var result = SetClashTestAutomation(clashTest, automation, true);
                
                // A failed write is only logged; the caller's own setter result is not affected.
                if(!result.IsOk)
                    Debug.LogErrorFormat("Failed to fix issue automation stamp references in clash test '{0}' - {1}", clashTest.Name, result);
            }
        }
        
        /// <summary>
        /// Only search sets A and B are carried over from the source customization. Rule and ignore
        /// settings on the target test are left as they are.
        /// </summary>
        private ResultInfo ApplyCustomizationInfoToAPICustomization(ClashesAPI.IClashesTest clashTest, ClashesAPI.IClashesTestCustomization customizationToCopy, bool isFlushChanges = true)
        {
            var info = ConvertAPICustomizationToCustomizationInfo(customizationToCopy);

            return SetClashTestCustomization(clashTest, info, isFlushChanges);
        }
        
        private ClashTestCustomization ConvertAPICustomizationToCustomizationInfo(ClashesAPI.IClashesTestCustomization customization)
        {
            return new ClashTestCustomization(customization.SearchSets(false), customization.SearchSets(true));
        }

        /// <summary>
        /// Because this is an iterator, TryToInitializeClashTestList runs on the first MoveNext,
        /// not when the method is called. A caller that never enumerates the result never triggers
        /// loading.
        /// </summary>
        public IEnumerable<TestPanel.ClashTestDataWrapper> GetAllLoadedClashTest()
        {
            TryToInitializeClashTestList();
            
            foreach (var clashData in ClashTests)
                yield return clashData;
        }

        /// <summary>
        /// Triggers the lazy list build first. If the API is not open, the count is that of
        /// whatever the list currently holds, possibly zero.
        /// </summary>
        public int GetClashTestsCount()
        {
            TryToInitializeClashTestList();
            return ClashTests.Count;
        }

        /// <summary>
        /// clashTestsLoaded is set before the list is filled, so the list is built at most once
        /// until UnloadAll clears the flag. A handler of OnClashTestsLoaded that reads the list
        /// again does not cause a rebuild. The default sort runs after all wrappers are added, and
        /// the event is raised only after sorting.
        /// </summary>
        private void TryToInitializeClashTestList()
        {
            if (!clashTestsLoaded && IsAPIExistAndOpened())
            {
                clashTestsLoaded = true;
                ClashTests.Clear();
                guidToClashTestDict.Clear();

                foreach (var clashTest in api.ClashesTests)
                    CreateClashTestWrapperAndAddToList(clashTest);

                TestPanel.ColumnSortComparer.Instance.SortByDefaultValues(ClashTests);
                
                OnClashTestsLoaded?.Invoke();
            }
        }
        
        /// <summary>
        /// Returns null for tests the API reports as not visible, and for tests whose GUID already
        /// has a wrapper in ClashTests. This keeps a repeated add or visibility event from creating
        /// a duplicate entry. The wrapper is not added to any collection here.
        /// </summary>
        public TestPanel.ClashTestDataWrapper TrySpawnWrapper(ClashesAPI.IClashesTest testData)
        {
            if (!api.IsVisible(testData.GUID))
                return null;

            if (ClashTests.Any(test => test.GUID == testData.GUID))
                return null;

            return new TestPanel.ClashTestDataWrapper(testData, ClashTestContext);
        }

        /// <summary>
        /// Adds the wrapper to the list, the GUID dictionary and the labels tracker together. A
        /// null wrapper leaves all three unchanged and is returned so callers can skip their own
        /// events.
        /// </summary>
        private TestPanel.ClashTestDataWrapper CreateClashTestWrapperAndAddToList(ClashesAPI.IClashesTest clashTest)
        {
            var wrapper = TrySpawnWrapper(clashTest);
            if (wrapper != null)
            {
                ClashTests.Add(wrapper);
                guidToClashTestDict[wrapper.GUID] = wrapper;
                labelsTracker.UpdateFrom(wrapper);
            }

            return wrapper;
        }

        /// <summary>
        /// Valid insert positions run from 0 to Count inclusive, matching List.Insert. With three
        /// tests, index 3 inserts at the end, while index 4 or -1 falls back to the plain append
        /// path.
        /// </summary>
        private TestPanel.ClashTestDataWrapper CreateClashTestWrapperAndInsertIntoList(ClashesAPI.IClashesTest clashTest, int index)
        {
            if (index < 0 || index > ClashTests.Count)
            {
                return CreateClashTestWrapperAndAddToList(clashTest);
            }
            
            var wrapper = TrySpawnWrapper(clashTest);
            
            if (wrapper != null)
            {
                ClashTests.Insert(index, wrapper);
                guidToClashTestDict[wrapper.GUID] = wrapper;
                labelsTracker.UpdateFrom(wrapper);
            }

            return wrapper;
        }

        /// <summary>
        /// Needs an open API and a current result; otherwise null is returned. A group created here
        /// is named, marked as manual and registered in ClashesDict under its GUID before being
        /// returned.
        /// </summary>
        public ResultsPanel.ClashDetectionGroupDataWrapper TryCreateGroup(string name)
        {
            if (!IsAPIExistAndOpened())
                return null;

            if(api.CurrentResult == null)
            {
                Debug.LogError("api.CurrentResult is null");
                return null;
            }
            
            var result = api.CurrentResult.CreateGroup(out var group);
            
            if (result.IsOk)
            {
                group.Name = name;
                group.IsManual = true;

                var newGroup = SpawnGroupData(group);
                ClashesDict[newGroup.GUID] = newGroup;
                return newGroup;
            }

            Debug.LogError("Can't create group. Result : " + result);
            return null;
        }

        /// <summary>
        /// The listener fires only for notifications about the test with this GUID.
        /// </summary>
        public void AddListenerToSpecificClashTest(Guid guid, Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> listener)
        {
            var listenerInfo = new ChangeClashTestListener(guid, false, listener);
            listeners.Add(listenerInfo);
        }
        
        /// <summary>
        /// Guid.Empty is stored as a placeholder. The ListenAll flag is what makes this listener
        /// receive every test's notifications.
        /// </summary>
        public void AddListenerToAllClashTests(Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> listener)
        {
            var listenerInfo = new ChangeClashTestListener(Guid.Empty, true, listener);
            listeners.Add(listenerInfo);
        }

        /// <summary>
        /// Removes every registration of the delegate, whether specific or for all tests. Matching
        /// uses delegate equality, so a newly created lambda with the same body will not match an
        /// earlier one.
        /// </summary>
        public void RemoveListener(Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> action)
        {
            listeners.RemoveAll(l => l.Listener == action);
        }

        /// <summary>
        /// Notifications for a GUID without a wrapper are dropped silently. This covers tests that
        /// are not visible or were already removed from the list.
        /// </summary>
        public void NotifyListenersOfClashTestChange(Guid guid, eClashTestChangedField changedFields, eChangeFieldSource source)
        {
            if (!guidToClashTestDict.TryGetValue(guid, out var wrapper))
                return;
        
            NotifyListenersOfClashTestChange(wrapper, changedFields, source);
        }

        public void NotifyListenersOfClashTestChange(TestPanel.ClashTestDataWrapper clashTest, eClashTestChangedField changedFields, eChangeFieldSource source)
        {
            // The wrapper is refreshed before any listener runs, so every listener reads the
            // updated values. This happens even when no listener matches.
            clashTest.RefreshByCurrentData();
            
            foreach (var listenerInfo in listeners)
            {
                if(listenerInfo.ListenAll || clashTest.GUID == listenerInfo.ClashTestGUID)
                    listenerInfo.Listener?.Invoke(clashTest, changedFields, source);
            }
        }
        
        /// <summary>
        /// Wrappers are removed from the list and the dictionary and released before
        /// OnClashTestsRemoved is raised. Subscribers therefore receive wrappers that are already
        /// released and can no longer be looked up by GUID.
        /// </summary>
        private void ClashTestsRemovedHandler(List<TestPanel.ClashTestDataWrapper> tests)
        {
            foreach (var removedTest in tests)
            {
                ClashTests.Remove(removedTest);
                guidToClashTestDict.Remove(removedTest.GUID);
                removedTest.Release();
            }

            OnClashTestsRemoved?.Invoke(tests);
        }        

        /// <summary>
        /// Single-test form of the removal above, with the same order: remove, release, then raise
        /// the event with a one-item list.
        /// </summary>
        private void RemoveClashTest(TestPanel.ClashTestDataWrapper test)
        {
            ClashTests.Remove(test);
            guidToClashTestDict.Remove(test.GUID);
            test.Release();
            
            OnClashTestsRemoved?.Invoke(new List<TestPanel.ClashTestDataWrapper>(1) { test });
        }
        
        /// <summary>
        /// API tests without a wrapper are skipped, for example tests that were never visible. The
        /// removal event is still raised when none of them had a wrapper, with an empty list.
        /// </summary>
        private void ClashTestsRemovedHandler(List<ClashesAPI.IClashesTest> tests)
        {
            var wrapperTests = new List<TestPanel.ClashTestDataWrapper>();
            foreach (var removedTest in tests)
            {
                var wrapper = GetClashTest(removedTest.GUID);
                if(wrapper != null)
                {
                    wrapperTests.Add(wrapper);
                }
            }
    
            ClashTestsRemovedHandler(wrapperTests);
        }

        /// <summary>
        /// OnClashTestAdded is raised only for tests that actually received a wrapper. Invisible
        /// tests and GUIDs already in the list produce no event.
        /// </summary>
        private void AddedClashTestsHandler(List<ClashesAPI.IClashesTest> tests)
        {
            foreach (var added in tests)
            {
                var wrapper = CreateClashTestWrapperAndAddToList(added);

                if (wrapper != null)
                {
                    OnClashTestAdded?.Invoke(wrapper);
                }
            }
        }

        private void CurrentTestChangedHandler()
        {
            OnCurrentTestChanged?.Invoke();
        }

        /// <summary>
        /// loaded becomes true only after the project opened successfully. A failed earlier attempt
        /// is therefore retried on the next call.
        /// </summary>
        public void InitializeAPIAndLoadClashTests()
        {
            if (!loaded)
            {
                Load();
            }
        }

        /// <summary>
        /// Async form of the call above. When the project is already loaded, it returns an
        /// already-completed task instead of awaiting anything.
        /// </summary>
        public Task InitializeAPIAndLoadClashTestsAsync(CancellationToken token)
        {
            if(!loaded)
            {
                return LoadAsync(token);
            }
            else
            {
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// A null API is logged as an error, while an API that exists but is closed returns false
        /// without logging.
        /// </summary>
        private bool IsAPIExistAndOpened()
        {
            if (api == null)
            {
                Debug.LogError("ClashesAPI == null");
                return false;
            }

            if (!api.IsOpen())
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// The guard is true when api is null (null differs from false) and when the API is already
        /// open. So OpenProject runs only when the API exists and is closed. If it is already open,
        /// this returns without calling PostOpenProject, and loaded is not set here.
        /// </summary>
        private void Load()
        {
            ResultInfo result;
            if (api?.IsOpen() != false) return;
            result = api.OpenProject(global::LoadedProject.Instance);
            
            PostOpenProject(result);
        }
        
        /// <summary>
        /// Uses the same guard as Load. Cancellation via the token ends inside OpenProjectAsync, so
        /// PostOpenProject is not reached on that path.
        /// </summary>
        private async Task LoadAsync(CancellationToken token)
        {
            ResultInfo result;
            if (api?.IsOpen() != false) return;
            result = await api.OpenProjectAsync(global::LoadedProject.Instance, token);
            
            PostOpenProject(result);
        }

        /// <summary>
        /// loaded is set before the list is built, so TryToInitializeClashTestList, which only
        /// checks the API, runs with the flag already in place. On failure both flags stay as they
        /// were and only an error is logged.
        /// </summary>
        private void PostOpenProject(ResultInfo result)
        {
            if (result.IsOk)
            {
                loaded = true;
                TryToInitializeClashTestList();
            }
            else
            {
                Debug.LogError("Can't open clash detection project. Error: " + result);
            }
        }

        /// <summary>
        /// Clearing both flags makes the next load open the project again and rebuild the list.
        /// Each wrapper is released before the list is cleared, because clearing drops the only
        /// references held here.
        /// </summary>
        private void UnloadAll()
        {
            loaded = false;
            clashTestsLoaded = false;
            ClashTests.ForEach(c => c.Release());
            ClashTests.Clear();
            guidToClashTestDict.Clear();
            ClearClashResultData();
            labelsTracker.Clear();
        }

        /// <summary>
        /// Translates API change flags into the panel's change flags and sends one combined
        /// notification with source API. For example, a change with Name and Tags set arrives at
        /// listeners as Name plus Labels.
        /// </summary>
        private void OnClashTestsChanged(ClashesAPI.IClashesTest test, ClashesAPI.ChangedField   apiField)
        {
            eClashTestChangedField clashTestField = eClashTestChangedField.None;
            if(apiField.HasFlag(ClashesAPI.ChangedField.IsLocal))
            {
                clashTestField |= eClashTestChangedField.IsLocal;
            }
            if(apiField.HasFlag(ClashesAPI.ChangedField.Locked))
            {
                clashTestField |= eClashTestChangedField.IsLocked;
            }
            if(apiField.HasFlag(ClashesAPI.ChangedField.Result))
            {
                clashTestField |= eClashTestChangedField.ResultState;
            }
            if(apiField.HasFlag(ClashesAPI.ChangedField.IsVisible))
            {
                clashTestField |= eClashTestChangedField.IsVisible;
            }
            if(apiField.HasFlag(ClashesAPI.ChangedField.Name))
            {
                clashTestField |= eClashTestChangedField.Name;
            }
            if(apiField.HasFlag(ClashesAPI.ChangedField.Stats))
            {
                clashTestField |= eClashTestChangedField.ClashStats;
            }
            if(apiField.HasFlag(ClashesAPI.ChangedField.LastITSyncedResultState))
            {
                clashTestField |= eClashTestChangedField.LastITSyncResultState;
            }
            if(apiField.HasFlag(ClashesAPI.ChangedField.IsPublic))
            {
                clashTestField |= eClashTestChangedField.IsPublic;
            }
            if (apiField.HasFlag(ClashesAPI.ChangedField.Customization))
            {
                clashTestField |= eClashTestChangedField.Customization;
            }
            if(apiField.HasFlag(ClashesAPI.ChangedField.Editors))
            {
                clashTestField |= eClashTestChangedField.Editors;
            }

            if(apiField.HasFlag(ClashesAPI.ChangedField.Customization))
            {
                clashTestField |= eClashTestChangedField.Customization;
            }

            // Tag changes also update the labels tracker directly from the API test, so it is
            // current before listeners run.
            if(apiField.HasFlag(ClashesAPI.ChangedField.Tags))
            {
                clashTestField |= eClashTestChangedField.Labels;

                labelsTracker.UpdateFrom(test);
            }

            // The visibility change is handled before the notification below. A test that just
            // became visible already has a wrapper and is notified. A test that became hidden has
            // already been removed, so the GUID lookup fails and no change notification is sent
            // for it.
            if(apiField.HasFlag(ClashesAPI.ChangedField.IsVisible))
            {
                ClashTestIsVisibleOrIsPublicChangedHandler(test);
            }

            if(apiField.HasFlag(ClashesAPI.ChangedField.SyncITAt))
            {
                clashTestField |= eClashTestChangedField.SyncITAt;
            }
            // A customization change is also reported as an issue-automation change, since the
            // automation is stored inside the customization.
            if (apiField.HasFlag(ClashesAPI.ChangedField.Customization))
            {
                clashTestField |= eClashTestChangedField.IssueAutomation;
            }

            NotifyListenersOfClashTestChange(test.GUID, clashTestField, eChangeFieldSource.API);
        }

        /// <summary>
        /// Takes a wrapper from Spawn and binds it to the API group with the results panel context;
        /// the clash version below works the same way.
        /// </summary>
        private ResultsPanel.ClashDetectionGroupDataWrapper SpawnGroupData(ClashesAPI.IClashGroup apiGroup)
        {
            var result = ResultsPanel.ClashDetectionGroupDataWrapper.Spawn();
            result.SetClashGroup(apiGroup, ResultsPanel.ResultPanelController.Context);
            return result;
        }

        private ResultsPanel.ClashDetectionDataWrapper SpawnClashData(ClashesAPI.IClash apiClash)
        {
            var result = ResultsPanel.ClashDetectionDataWrapper.Spawn();
            result.SetClash(apiClash, ResultsPanel.ResultPanelController.Context);
            return result;
        }

        private void OnFlushRequested()
        {
            CurrentTest_FlushChanges();
        }

        /// <summary>
        /// Reconciles the wrapper list with the API's current visibility. Visible with no wrapper
        /// creates one and raises OnClashTestAdded. Hidden with a wrapper removes it through
        /// RemoveClashTest. The two remaining combinations need no change.
        /// </summary>
        private void ClashTestIsVisibleOrIsPublicChangedHandler(ClashesAPI.IClashesTest clashTest)
        {
            if (api == null)
            {
                return;
            }
            
            var isVisible = api.IsVisible(clashTest.GUID);

            guidToClashTestDict.TryGetValue(clashTest.GUID, out var testData);

            if (isVisible && testData == null)
            {
                testData = CreateClashTestWrapperAndAddToList(clashTest);
                
                if (testData != null)
                {
                    OnClashTestAdded?.Invoke(testData);
                }
            }
            else if (!isVisible && testData != null)
            {
                RemoveClashTest(testData);
            }
        }

        /// <summary>
        /// Each check runs only while the previous one allowed continuing, because &amp;&amp; skips
        /// the await once isContinue is false. A declined version warning therefore never shows the
        /// later dialogs. Regrouping skips the version and temporary-move checks and goes straight
        /// to ShowErrorAndWarning.
        /// </summary>
        private async Task<bool> TryToShowErrorsAndWarningsBeforeOperation(OperationCD operationCd, List<ClashesAPI.IClashesTest> clashTests, ClashesAPI.ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration = null)
        {
            var isContinue = true;

            if (operationCd != OperationCD.REGROUP)
            {
                isContinue = isContinue && await CheckLowVersionAndShowWarning(clashTests);
                isContinue = isContinue && await CheckForTemporalMove();
            }

            isContinue = isContinue && await ShowErrorAndWarning(operationCd, clashTests, overrideClashIssueGeneration);
            
            return isContinue;
        }

        private async Task<bool> CheckLowVersionAndShowWarning(ClashesAPI.IClashesTest clashTest)
            => await CheckLowVersionAndShowWarning(clashTest.ToSingleItemList());

        /// <summary>
        /// Returns true without showing anything when no test is outdated. Otherwise the strategy's
        /// answer decides whether the operation continues.
        /// </summary>
        private async Task<bool> CheckLowVersionAndShowWarning(List<ClashesAPI.IClashesTest> clashTests)
        {
            var (affectedTests, textViewText) = CheckClashTestVersion(clashTests);

            if ((affectedTests?.Count ?? 0) == 0)
                return true;
            
            return await lowVersionWarningViewStrategy.ShowWarningIfRequired(textViewText);
        }

        /// <summary>
        /// Returns the outdated tests and the text to show for them. That text is empty when there
        /// are none, and it has one of three shapes: a single test, several tests sharing one
        /// supported version, or one line per supported version.
        /// </summary>
        public static (List<ClashesAPI.IClashesTest> affectedTests, string textViewText) CheckClashTestVersion(IReadOnlyCollection<ClashesAPI.IClashesTest> clashTests)
        {
            // A version of -1 means it could not be read. Such a test is logged and not counted as
            // outdated, since the > -1 check excludes it.
            List<ClashesAPI.IClashesTest> getAffectedTests()
            {
                var tests = new List<ClashesAPI.IClashesTest>(clashTests.Count);
                foreach (var test in clashTests)
                {
                    var cVersion = GetClashTestVersion(test);
                    var cIsLowVersion = cVersion > -1 && cVersion < GetSupportedClashTestVersion(test);
                    
                    if(cVersion == -1)
                    {
                        Debug.LogError($"Can't get clash test's version {test.Name}[{test.GUID}]");
                    }
                    
                    if (cIsLowVersion)
                    {
                        tests.Add(test);
                    }
                }
                
                return tests;
            }

            // Groups test names by the supported version they fall short of. Each name list is
            // taken from CollectionPool and must be released back after use.
            void collectVersions(Dictionary<int, List<string>> dict)
            {
                foreach (var test in clashTests)
                {
                    var cVersion = GetClashTestVersion(test);
                    var supportedVersion = GetSupportedClashTestVersion(test);
                    
                    if (cVersion < supportedVersion)
                    {
                        if (!dict.ContainsKey(supportedVersion))
                        {
                            dict[supportedVersion] = CollectionPool<List<string>, string>.Get();
                        }
                        
                        dict[supportedVersion].Add(test.Name);
                    }
                }
            }

            // Picks the caption by count. For names [A, B, C], it formats A, 2 (the other tests)
            // and the version string; a single name uses the one-test caption.
            string toVersionString(List<string> tests, string earliestSupVersion)
            {
                if (tests.Count == 1)
                    return "ClashDetection.LowVersionWarning.OneTestCaption".LocalizeString().FormatString(tests[0], earliestSupVersion);
                
                return "ClashDetection.LowVersionWarning.MultipleTestCaption".LocalizeString().FormatString(tests[0], tests.Count - 1, earliestSupVersion);
            }
                
            var affectedTests = getAffectedTests();
            
            if (affectedTests.Count == 0)
                return (affectedTests, string.Empty);
            
            // With one outdated test, its own supported version gives both the latest unsupported
            // and earliest supported version strings for the message.
            if(affectedTests.Count == 1)
            {
                var supVersion = GetSupportedClashTestVersion(affectedTests.First());
                var latestUnsupVersionString = GetLatestUnsupportedVersion(supVersion);
                var earliestSupVersionString = GetEarliestSupportedVersion(supVersion);
                var result = "ClashDetection.LowVersionWarning.Single"
                   .LocalizeString().FormatString(latestUnsupVersionString, earliestSupVersionString);
                return (affectedTests, result);
            }

            // The pooled dictionary is returned to the pool when this using variable is disposed
            // at the end of the method, on every return path below.
            using var _ = CollectionPool<Dictionary<int, List<string>>, KeyValuePair<int, List<string>>>.Get(out var dict); 
            {
                collectVersions(dict);

                // When all outdated tests need the same supported version, a single combined
                // message replaces the per-version lines.
                if (dict.Count == 1)
                {
                    var supVersion = dict.Keys.First();
                    var latestUnsupVersionString = GetLatestUnsupportedVersion(supVersion);
                    var earliestSupVersionString = GetEarliestSupportedVersion(supVersion);
                    var result = "ClashDetection.LowVersionWarning.Multiple"
                        .LocalizeString().FormatString(latestUnsupVersionString, earliestSupVersionString);
                    return (affectedTests, result);
                }
                
                using var _sharedStringBuilder = new aux.SharedStringBuilder(out var sb);
                
                // Example: A and B need version 5 and C needs 7. The lines are then the
                // multiple-test caption with A, 1 and version 5's string, and the one-test caption
                // with C and version 7's string. Each name list goes back to the pool once its
                // line is written.
                foreach (var pair in dict)
                {
                    var earliestSupVersionString = GetEarliestSupportedVersion(pair.Key);
                    sb.AppendLine(toVersionString(pair.Value, earliestSupVersionString));
                    CollectionPool<List<string>, string>.Release(pair.Value);
                }

                // Trim drops the trailing newline left by the last AppendLine before the lines are
                // placed into the outer caption.
                var resultText = "ClashDetection.LowVersionWarning.MultipleVersions"
                        .LocalizeString().FormatString(sb.ToString().Trim());
                
                return (affectedTests, resultText);
            }
        }
    }
}
