/*
 * Drives the clash detection window: it forwards ticks, input and gestures to the sub-panels and
 * swaps between three modes (the test list, the results of one test, and a panel shown when
 * ClashTestsRightsHelper reports EvvirelPlus disabled). Every mode switch goes through
 * ChangeCurrentMode, which closes the old mode, builds the new one from a getter and syncs it to
 * the current window state. A request to show a clash of a test that is not loaded yet is parked
 * in waitingForClashTestData and resumed from the manager's test-added event. Any mode switch,
 * window state change or project change drops that request.
 */
using aux;
using input2;
using input2.tools;
using System;
using System.Linq;
using UnityEngine;
using ralveto;
using ClashDetection.TestPanel;
using ClashDetection.ResultsPanel;
using Newtonsoft.Json;

namespace ClashDetection
{
	public class ClashDetectionWindowController : IConsumer
	{
		/// <summary>
		/// Resolved on every access, so the controller keeps no reference of its own to the window.
		/// </summary>
		private ClashDetectionWindow view => Singleton<ClashDetectionWindow>.Instance;

		/// <summary>
		/// Last state passed to SetIsActive; it starts as Closed, so a first call with Closed
		/// changes nothing.
		/// </summary>
		private eWindowState currentState = eWindowState.Closed;
		private AdvancedMultiGestureHandler multiGestureHandler;
		private AdvancedMultiGestureHandler blockersGestureHandler;
		private ConsumersQueueAll consumersQ;
		private TestPanel.FiltersController testsFilters;
		private ResultsPanel.FiltersController resultsFilters;
		/// <summary>
		/// Set only while the old mode closes and the new one is built, so that a mode change
		/// started from inside another can be detected.
		/// </summary>
		private bool isChangingState;
		private IMode currentMode;
		/// <summary>
		/// Pending request from OpenClashTestAndShowClash; being a struct, it is reset to default
		/// rather than to null.
		/// </summary>
		private WaitForClashTestData waitingForClashTestData;
		private ClashTestPanelController clashTestPanelControler;
		/// <summary>
		/// Records a rights change seen while the window was not VisibleActivated, so the mode
		/// refresh runs on the next activation instead.
		/// </summary>
		private bool isEvvirelPlusStateChanged = false;
		/// <summary>
		/// Wiring order matters: the panel controller is initialised before its context goes to
		/// ClashTestsManager. CreateFilters must run before the queue registers testsFilters and
		/// resultsFilters and before their gesture blockers are gathered, or those would be null.
		/// </summary>
		public ClashDetectionWindowController()
		{
			view.OnTick			   += Update;

			clashTestPanelControler = LSingleton<ClashTestPanelController>.Instance;
			clashTestPanelControler.Init(view.ClashTestPanelView, view.PixelPerfectDisabler);
			ClashTestsManager.Instance.SetClashTestContext(clashTestPanelControler.GetClashTestContext());
			view.ResultPanel.LinkPixelPerfectDisabler(view.PixelPerfectDisabler);

			LoadedProject.OnProjectWasChanged			   += LoadedProject_ProjectWasChanged;

			CreateFilters();

			// Consume and Fill below only delegate to this queue, so the set registered here
			// decides which panels see input.
			consumersQ = new ConsumersQueueAll("ClashDetectionWindow", true);
			consumersQ.Register(testsFilters);
			consumersQ.Register(resultsFilters);
			consumersQ.Register(view.ClashTestSettingsPanel);
			consumersQ.Register(view.ResultPanel);
			consumersQ.Register(clashTestPanelControler);

			// Gestures are offered to the results panel and the test panel together; the second
			// handler collects the gesture blockers of every panel, both filters and the
			// dropdowns.
			multiGestureHandler = new AdvancedMultiGestureHandler
			(
				view.ResultPanel.GetGestureHandler(),
				clashTestPanelControler.GetGestureHandler()
			);
			blockersGestureHandler = new AdvancedMultiGestureHandler
			(
				view.ResultPanel.GetGestureBlockers(),
				clashTestPanelControler.GetGestureBlockers(),
				testsFilters.GetGesturesBlockers(),
				resultsFilters.GetGesturesBlockers(),
				view.ClashTestSettingsPanel.gestureBlockers,
				view.DropdownsGestureHandler
			);

			ClashTestsManager.Instance.OnClashTestAdded						   += ClashTestsManager_ClashTestAddedHandler;
			ClashTestsManager.Instance.OnChangedAccessEvvirelPlus			   += AccessEvvirelPlusChangedHandler;
		}

		/// <summary>
		/// Runs on each view tick; the test panel is updated only while it is active.
		/// </summary>
		private void Update()
		{
			if (clashTestPanelControler.IsActive)
			{
				clashTestPanelControler.Update();
			}
		}

		/// <summary>
		/// Only the results mode holds manual issue warning data; in any other mode the call just
		/// logs an error.
		/// </summary>
		public void ClearManualIssueCreationWarningData()
		{
			if (currentMode is ClashResultMode resM)
			{
				resM.ClearManualIssueCreateWarningData();
			}
			else
			{
				Debug.LogError("Open result mode first");
			}
		}

		/// <summary>
		/// If the test is loaded, the results open at once with the clash selected. Otherwise the
		/// window falls back to the test list, unless no mode exists yet or it is already there,
		/// and then waits. The wait is started after the mode switch because ChangeCurrentMode
		/// clears any pending wait.
		/// </summary>
		public void OpenClashTestAndShowClash(Guid clashTestGuid, long clashNumber)
		{
			ClashTestDataWrapper clashTest = ClashTestsManager.Instance.GetClashTest(clashTestGuid);
			if (clashTest is null)
			{
				if (currentMode is not null && currentMode is not ClashTestMode)
				{
					EnterClashTestMode();
				}
				StartWaitForClashTest(clashTestGuid, clashNumber);
				return;
			}
			EnterClashResultModeAndSelectClash(clashTest, clashNumber);
		}

		/// <summary>
		/// Closing the project (to is null) only removes result selection casts, while opening
		/// another one resets the window to the test list; either way a pending wait is dropped.
		/// </summary>
		private void LoadedProject_ProjectWasChanged(Project from, Project to)
		{
			if (to is null)
			{
				ResultsSelectionCastManager.RemoveAllCasts();
			}
			else
			{
				EnterClashTestMode();
			}
			EndWaitingForClashTest();
		}

		private void CreateFilters()
		{
			var filtersCore = new TestPanel.FiltersCore();
			testsFilters = new TestPanel.FiltersController(filtersCore, view.testsTabFiltersPanel, ClashTestsManager.Instance.ClashTests);
			var everyClashFiltersCore = new ClashDetection.ResultsPanel.FiltersCore();
			resultsFilters = new ResultsPanel.FiltersController(everyClashFiltersCore, view.resultsTabFiltersPanel, ClashTestsManager.Instance.Clashes);
		}
		/// <summary>
		/// Repeated calls with the same state do nothing. On activation the manager loads tests,
		/// and a deferred rights change is applied before the current mode hears of the move from
		/// the old state to the new one.
		/// </summary>
		public void SetIsActive(eWindowState state)
		{
			if (currentState != state)
			{
				if (state == eWindowState.VisibleActivated)
				{
					ClashTestsManager.Instance.InitializeAPIAndLoadClashTests();
					HelperV5.HackRefreshCanvasPixelPerfect(view.gameObject);
					if(isEvvirelPlusStateChanged)
					{
						isEvvirelPlusStateChanged = false;
						RefreshCurrentModeByEvvirelPlusState();
					}
				}

				currentMode?.WindowChangedStateHandler(currentState, state);
				view.PixelPerfectDisabler.IsActive = (state == eWindowState.VisibleActivated);
				currentState = state;
				EndWaitingForClashTest();
			}
		}

		private void ClashTestsManager_ClashTestAddedHandler(ClashTestDataWrapper clashTest)
		{
			// A default struct has an empty Guid, which stands for "not waiting". The wait ends
			// only once the awaited GUID can be found among the loaded tests.
			if (waitingForClashTestData.TestGUID.Equals(Guid.Empty) == false)
			{
				ClashTestDataWrapper awaitedTest = ClashTestsManager.Instance.GetClashTest(waitingForClashTestData.TestGUID);
				if (awaitedTest is not null)
				{
					// The selection runs first; its mode switch already clears the wait, whether
					// it opens results or the no-access mode.
					EnterClashResultModeAndSelectClash(awaitedTest, waitingForClashTestData.ClashNumber);
					EndWaitingForClashTest();
				}
			}
		}
		/// <summary>
		/// Each Enter method checks rights first and falls back to the no-access mode, so the test
		/// and result modes are never built while EvvirelPlus is disabled.
		/// </summary>
		public void EnterClashTestMode()
		{
			if (ClashTestsRightsHelper.IsEvvirelPlusEnabled() == false)
			{
				EnterNoEvvirelPlusMode();
				return;
			}
			ChangeCurrentMode(() => ClashTestModeGetter(Guid.Empty));
		}
		private void EnterClashTestModeAndSelectClashTest(Guid selectClashTest)
		{
			if (ClashTestsRightsHelper.IsEvvirelPlusEnabled() == false)
			{
				EnterNoEvvirelPlusMode();
				return;
			}
			ChangeCurrentMode(() => ClashTestModeGetter(selectClashTest));
		}
		/// <summary>
		/// A fresh mode object is built on every switch, and its events are routed back here so its
		/// requests go through the controller's own transitions.
		/// </summary>
		private IMode ClashTestModeGetter(Guid selecteClashTest)
		{
			var clashTestContext = new ClashTestMode.Context
			{
				PanelController = clashTestPanelControler,
				Filters = testsFilters,
				ClashTestTab = view.ClashTestsTab,
				Toolbar = view.ClashTestToolbar,
				SettingsPanel = view.ClashTestSettingsPanel,
				ContextMenu = view.ContextMenu,
			};
			var clashTestMode				   = new ClashTestMode(clashTestContext, selecteClashTest);
			clashTestMode.OnOpenClashTestResultsRequested						+= Mode_OnOpenClashTestResultsRequested;
			clashTestMode.OnEndWaitingForClashTestRequested						+= EndWaitingForClashTest;
			return clashTestMode;
		}

		private void Mode_OnOpenClashTestResultsRequested(ClashTestDataWrapper clashTest)
		{
			LoadClashTestResults(clashTest);
		}

		private void LoadClashTestResults(ClashTestDataWrapper clashTest)
		{
			EnterClashResultMode(clashTest);
		}

		private void EnterClashResultMode(ClashTestDataWrapper clashTest)
		{
			if (ClashTestsRightsHelper.IsEvvirelPlusEnabled() == false)
			{
				EnterNoEvvirelPlusMode();
				return;
			}
			ChangeCurrentMode(() => ClashResultModeGetter(clashTest));
		}
		private void EnterClashResultModeAndSelectClash(ClashTestDataWrapper clashTest, long clashNumber)
		{
			if (ClashTestsRightsHelper.IsEvvirelPlusEnabled() == false)
			{
				EnterNoEvvirelPlusMode();
				return;
			}
			ChangeCurrentMode(() => ClashResultModeGetter(clashTest, clashNumber));
		}
		private IMode ClashResultModeGetter(ClashTestDataWrapper clashTest)
		{
			return ClashResultModeGetter(clashTest, null);
		}
		/// <summary>
		/// The single-argument overload passes null, so only OpenClashTestAndShowClash and the
		/// awaited-test path supply a clash number.
		/// </summary>
		private IMode ClashResultModeGetter(ClashTestDataWrapper clashTest, long? clashNumber)
		{
			var clashResultContext = new ClashResultMode.Context
			{
				ResultPanel = view.ResultPanel,
				ResultsTab = view.ResultsTab,
				Filters = resultsFilters,
				Toolbar = view.ResultsPanelToolbar,
				TopToolbar = view.TopToolbar,
				ContextMenu = view.ContextMenu,
				LoadingScreen = view.ClashResultPanelLoadingScreen,
				UngroupArrowSprite = view.UngroupButtonArrowIcon,
				UngroupCrossSprite = view.UngroupButtonCrossIcon,
			};
			var clashResultMode = new ClashResultMode(clashResultContext, clashTest, clashNumber);
			clashResultMode.OnExitFromModeAndSelectClashTestRequested						+= Mode_ExitFromModeAndSelectClashTestRequestHandler;
			return clashResultMode;
		}

		private void Mode_ExitFromModeAndSelectClashTestRequestHandler(Guid guid)
		{
			EnterClashTestModeAndSelectClashTest(guid);
		}
		private void EnterNoEvvirelPlusMode()
		{
			ChangeCurrentMode(NoEvvirelPlusModeGetter);
		}
		private IMode NoEvvirelPlusModeGetter()
		{
			var noEvvirelPlusContext = new NoEvvirelPlusMode.Context
			{
				PanelController = view.NoEvvirelPlusPanel,
			};
			return new NoEvvirelPlusMode(noEvvirelPlusContext);
		}

		/// <summary>
		/// Ends any wait, closes the old mode, then builds and activates the new one; the recursion
		/// guard only logs and carries on. Passing the same state twice to
		/// WindowChangedStateHandler, e.g. VisibleActivated to VisibleActivated, hands the new mode
		/// the window's present state, since it missed the last real transition.
		/// </summary>
		private void ChangeCurrentMode(Func<IMode> modeGetter)
		{
			EndWaitingForClashTest();
			if (isChangingState)
			{
				Debug.LogError("Change ISectionMode recursive");
			}
			isChangingState = true;
			currentMode?.Close();
			currentMode = modeGetter();
			isChangingState = false;
			currentMode.Activate();
			currentMode.WindowChangedStateHandler(currentState, currentState);
		}


		public IAdvancedGestureHandler GetGestureHandler()
		{
			return multiGestureHandler;
		}
		public IAdvancedGestureHandler GetGestureBlockersHandler()
		{
			return blockersGestureHandler;
		}

		public void Consume(IReusableData inputData)
		{
			consumersQ.Consume(inputData);
		}
		public void Fill(Input2Log log)
		{
			consumersQ.Fill(log);
		}

		private void StartWaitForClashTest(Guid testGUID, long clashNumber)
		{
			waitingForClashTestData = new WaitForClashTestData(testGUID, clashNumber);
		}
		private void EndWaitingForClashTest()
		{
			waitingForClashTestData = default;
		}

		/// <summary>
		/// Applied at once only while the window is visible and active.
		/// </summary>
		private void AccessEvvirelPlusChangedHandler()
		{
			if(currentState == eWindowState.VisibleActivated)
			{
				RefreshCurrentModeByEvvirelPlusState();
			}
			else
			{
				isEvvirelPlusStateChanged = true;
			}
		}

		private void RefreshCurrentModeByEvvirelPlusState()
		{
			if(ClashTestsRightsHelper.IsEvvirelPlusEnabled())
			{
				EnterClashTestMode();
			}
			else
			{
				EnterNoEvvirelPlusMode();

			}
		}

		/// <summary>
		/// VisibleActivated is the only state that loads tests, enables the pixel perfect disabler
		/// and applies deferred rights changes.
		/// </summary>
		public enum eWindowState
		{
			VisibleActivated,
			VisibleDeactivated,
			Closed
		}

		/// <summary>
		/// Pairs the awaited test GUID with the clash to select once that test arrives.
		/// </summary>
		private struct WaitForClashTestData
		{
			public Guid TestGUID;
			public long ClashNumber;

			public WaitForClashTestData(Guid testGUID, long clashNumber)
			{
				TestGUID = testGUID;
				ClashNumber = clashNumber;
			}
		}
	}
}
