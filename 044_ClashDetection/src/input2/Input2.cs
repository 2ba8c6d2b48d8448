/*
 * Central input dispatcher reached through LSingleton. Its constructor makes a GameObject carrying
 * Input2Mono and listens to its Start, Update and LateUpdate events. Start fills the top-level
 * consumer queue, Update refreshes the shared input data, and LateUpdate hands that data to the
 * queue. Other code adds consumers later through the blocker and main-logic queues, which sit
 * inside the top-level queue. Static helpers build TriggerData for Escape unselect, hide/unhide,
 * switchback and field-of-view hotkeys.
 */
using UnityEngine;
using input2.tools;
using aux;
using application.logic;
using System;
using System.Collections.Generic;
using ui.common;
using ui7.preferences;

namespace input2
{
	public class Input2
	{
		public readonly static HotKeyConfig createIssueConfig = new HotKeyConfig( KeyCode.I, KeyCode.LeftControl, KeyCode.LeftShift );
		public readonly static HotKeyConfig createStampConfig = new HotKeyConfig( KeyCode.S, KeyCode.LeftControl, KeyCode.LeftShift );

		/// <summary>
		/// rullerShortcut and mapShortcut both use M and differ only in the LeftControl argument.
		/// </summary>
		public readonly static HotKeyConfig rullerShortcut = new HotKeyConfig( KeyCode.M, KeyCode.LeftControl );
		public readonly static HotKeyConfig mapShortcut = new HotKeyConfig( KeyCode.M );
		public readonly static HotKeyConfig sectionCutShortcut = new HotKeyConfig( KeyCode.X, KeyCode.LeftControl );
		public readonly static HotKeyConfig hideUnhideHotkey = new HotKeyConfig( KeyCode.H, KeyCode.LeftControl );

		/// <summary>
		/// These are cached once as static delegates, so each TriggerData built by the factories
		/// below reuses the same instance instead of allocating a new one per call.
		/// </summary>
		static readonly Func<bool> sceneBuilderExistsCheck = () => SceneBuilder.Instance != null;
		static readonly Action unselectAllAction = UnselectAll;
		static readonly Action hideUnHideAction = HideUnhideSelected;
		static readonly Action switchbackAction = Switchback;

		Input2Mono monobehPart;

		IEditableReusableData inputData;

		ConsumersQueueAll queue;
		ConsumersQueueAll blockersQueue;
		ConsumerWrapper blockersQueueWrapper;
		ConsumersQueueFirstActive mainLogicsQueue;

		public static Input2 Instance => LSingleton<Input2>.Instance;

		public Input2()
		{
			inputData = new ReusableData();

			queue = new ConsumersQueueAll( "", false );
			blockersQueue = new ConsumersQueueAll( "blockers", true );
			// The blockers queue joins the top-level queue through this wrapper, which is built
			// with a condition that always returns true.
			blockersQueueWrapper = new ConsumerWrapper( blockersQueue, () => { return true; } );
			mainLogicsQueue = new ConsumersQueueFirstActive( "", false );

			GameObject go = new GameObject( "Input2Monobeh" );
			monobehPart = go.AddComponent<Input2Mono>();

			monobehPart.OnStart += HandleStart;
			monobehPart.OnUpdate += HandleUpdate;
			monobehPart.OnLateUpdate += HandleLateUpdate;
			monobehPart.OnLog += Log;
		}

		void HandleStart()
		{
			FillTheQueue();
		}

		/// <summary>
		/// Runs on Start rather than in the constructor, so every Instance here is read at that
		/// point. The blockers wrapper and the main-logic queue go in as single entries. Consumers
		/// added to them later through RegisterBlocker or RegisterMainLogic are therefore reached
		/// without touching this queue.
		/// </summary>
		void FillTheQueue()
		{
			queue.Register( MessageBoxPopup.Instance );
            queue.Register( SuggesionContextMenu.Controller.Instance );
			queue.Register( blockersQueueWrapper );
			queue.Register( mainLogicsQueue );
			queue.Register( HotkeysController.Instance );
			queue.Register( Singleton<SuperTopToolbar>.Instance );
			queue.Register(BottomToolbar_ui7.Instance);
			queue.Register(new PreferencesNavigationHotKeyConsumer());

			TriggersContainer fovHotkeys = GetFOVHotkeys();
			queue.Register(fovHotkeys);
		}

		private bool onlyIn3dOrSettings()
		{
			return Singleton<FeaturesController>.Instance.Is3dState()
				|| Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SETTINGS_SCREEN;
		}

		public void RegisterBlocker( IToggleConsumer consumer )
		{
			// Null consumers are dropped without error.
			if( consumer != null )
				blockersQueue.Register( consumer );
		}

		public void RegisterMainLogic( IToggleConsumer consumer )
		{
			if( consumer != null )
				mainLogicsQueue.Register( consumer );
		}

		void Log()
		{
			// Each call fills a fresh Input2Log from the whole queue.
			Input2Log log = new Input2Log();
			queue.Fill( log );
			Debug.LogError( log );
		}

		void HandleUpdate()
		{
			inputData.Refresh();
		}

		void HandleLateUpdate()
		{
			// Consuming in LateUpdate means consumers see data refreshed earlier in the same
			// frame, after every script's Update has run.
			queue.Consume( inputData );
		}

		public static void Consume( IReusableData inputData, IConsumer consumer )
		{
			consumer.Consume( inputData );
		}

		public static void Fill( Input2Log log, IConsumer consumer )
		{
			consumer.Fill( log );
		}

		public static TriggerData GetTrigger_ESC_UnselectAll(Action beforeAction = null)
		{
			// With no beforeAction the cached delegate is reused; otherwise a new closure runs
			// beforeAction first, then the unselect.
			Action action = beforeAction == null
				? unselectAllAction
				: () =>
				{
					beforeAction.Invoke();
					unselectAllAction.Invoke();
				};

			TriggerData trigger = new TriggerData(
				"Unselect all",
				action,
				HasSelected,
				new HotKeyConfig( KeyCode.Escape )
			);
			return trigger;
		}
		
		public static TriggerData GetTrigger_HideUnhideSelected()
		{
			TriggerData trigger = new TriggerData(
				"Hide Unhide",
				hideUnHideAction,
				sceneBuilderExistsCheck,
				hideUnhideHotkey
			);
			return trigger;
		}

		public static string GetHideUnhideHotKeyString()
		{
			HotKeyConfig config = hideUnhideHotkey;
			return UIHelperShared.GetHotKeysTooltip( new List<HotKeyConfig>() { config } );
		}

        private static void HideUnhideSelected()
        {
            if (SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel.CountSelected > 0)
            {
                SceneBuilder.VisualOperationEnum operationType;

                // Mixed selections are hidden: with 3 selected and 1 hidden,
                // IsAllSelectedAreHidden is false and HIDE is chosen; the selection is unhidden
                // only when all selected items are hidden.
                if (SceneBuilder.Instance.TreeModel.IsAllSelectedAreHidden())
                    operationType = SceneBuilder.VisualOperationEnum.UNHIDE;
                else
                    operationType = SceneBuilder.VisualOperationEnum.HIDE;

                AppearanceProfilerController.DoVisualOperationS(SceneBuilder.VisualOpData.CreateParametless(operationType));
            }
        }
		static void UnselectAll()
		{
			if (SceneBuilder.Instance != null && HasSelected())
			{
				// The statistic is recorded only when something is actually selected.
				Statistics.AddStat(vim.StatActionType.UNSELECT_ALL);
				SceneBuilder.Instance.TreeModel.UnSelectedAll();
			}
		}

		static bool HasSelected()
		{
			SceneBuilder s = SceneBuilder.Instance;

			// With no scene builder this reports true, so the Escape trigger stays available;
			// UnselectAll then runs on that path and does nothing.
			if ( s == null )
				return true;

			return s.TreeModel.CountSelected != 0;
		}

		public static bool IsSwitchbackPlatform => RuntimePropertiesShared.IsPcStandalone.Value;		
		public static TriggerData GetTrigger_Switchback()
		{
			// Availability checks only that a SceneBuilder exists; the platform check happens
			// inside Switchback, so off PC standalone the action does nothing.
			TriggerData trigger = new TriggerData(
				"Switchback",
				switchbackAction,
				sceneBuilderExistsCheck,
				GetSwitchbackHotKey()
			);
			return trigger;
		}

		static HotKeyConfig GetSwitchbackHotKey()
		{
			// Unlike the static configs above, a new HotKeyConfig is built on each call.
			return new HotKeyConfig( KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift );
		}
		public static string GetSwitchbackHotKeyString()
		{
			HotKeyConfig config = GetSwitchbackHotKey();
			return UIHelperShared.GetHotKeysTooltip( new List<HotKeyConfig>() { config } );
		}
		static void Switchback()
		{
			if ( IsSwitchbackPlatform )
			{
				Statistics.AddStat( vim.StatActionType.HOTKEY_SWITCHBACK );
				SwitchbackHelper.SwitchbackCurrentViewOrMessage( vim.StatActionType.ON_HOT_KEY_PRESSED_SWITCHBACK, true );
			}
		}

		TriggersContainer GetFOVHotkeys()
		{
			HotkeyOptions continiousPlus = HotkeyOptions.Default;
			// continious is set on this copy of the defaults, and the handlers scale each step by
			// Time.deltaTime.
			continiousPlus.continious = true;

			List<TriggerData> triggers = new List<TriggerData>();

			//plus
			triggers.Add (new TriggerData(
				"FOV +",
				FOVDecreaseHandler,
				onlyIn3dOrSettings,
				new HotKeyConfig(KeyCode.Equals, continiousPlus, KeyCode.LeftControl)
				));
			triggers.Add (new TriggerData(
				"FOV + keypad",
				FOVDecreaseHandler,
				onlyIn3dOrSettings,
				new HotKeyConfig(KeyCode.KeypadPlus, continiousPlus, KeyCode.LeftControl)
				));

			//minus
			triggers.Add(new TriggerData(
				"FOV -",
				FOVIncreaseHandler,
				onlyIn3dOrSettings,
				new HotKeyConfig(KeyCode.Minus, continiousPlus, KeyCode.LeftControl)
				));
			triggers.Add(new TriggerData(
				"FOV - keypad",
				FOVIncreaseHandler,
				onlyIn3dOrSettings,
				new HotKeyConfig(KeyCode.KeypadMinus, continiousPlus, KeyCode.LeftControl)
				));

			TriggersContainer container = new TriggersContainer(
				"FOV",
				triggers
				);
			return container;
		}

		/// <summary>
		/// The step grows with frame time, at 21 units per second: at a deltaTime of 0.02 it is 0.3
		/// × 0.02 × 70 = 0.42.
		/// </summary>
		float deltaFOVFrame => 0.3f * Time.deltaTime * 70;

		void FOVIncreaseHandler()
		{
			Singleton<SettingsService>.Instance.CurrentSettings.FOV += deltaFOVFrame;
		}

		void FOVDecreaseHandler()
		{
			Singleton<SettingsService>.Instance.CurrentSettings.FOV -= deltaFOVFrame;
		}
	}
}
