/*
 * Holds the app's current screen state, checks each change with subscriber validators, and keeps a
 * stack of earlier screens for going back. Assigning CurrentState asks ChangeValidators and pushes
 * the state being left when NeedUpdateHistory agrees. It then stores the new state, logs a compact
 * stack trace and raises CurrentStateChanged. RevertState pops the stack until it finds a valid
 * target and applies it without pushing. Each project load resets the stack.
 */
using aux;
using common;
using System;
using System.Collections.Generic;
using System.Text;
using ui;
using ui.screens;
using UnityEngine;
using ralveto;
using vim;
using AppOp = vim.AppOp;

namespace application.logic
{
	/// <summary>
	/// States Manager: handles app states and transitions between them
	/// </summary>
	public sealed class FeaturesController : MonoBehaviour, IFiniteStateMachine<ScreensEnum>
	{
		public static FeaturesController Instance { get { return Singleton<FeaturesController>.Instance; } }

		/// <summary>
		/// Any subscriber returning false keeps a change out of history; only NeedUpdateHistory
		/// asks them.
		/// </summary>
		public event Func<ScreensEnum, ScreensEnum, bool> UpdateHistoryValidators;

		/// <summary>
		/// Each handler is called separately and one false rejects the change. With no subscribers,
		/// any change to a different state is allowed.
		/// </summary>
		public event Func<ScreensEnum, ScreensEnum, bool> ChangeValidators;

		public event Action<ScreensEnum, ScreensEnum> CurrentStateChanged;

		public ScreensEnum CurrentState
		{
			get => _state;
			set
			{
				// Rejected changes are dropped silently. The old state is pushed before the new
				// value is stored, so the stack holds the state being left.
				if (_state == value) return;
				if (!IsChangeValid(_state, value))
				{
					return;
				}

				if (NeedUpdateHistory(_state, value))
				{
					history.Push(_state);
				}

				CurrentStateWithoutBackup = value;
			}
		}

		/// <summary>
		/// Logs a warning and returns false for an invalid change, then still assigns through the
		/// setter, which ignores it.
		/// </summary>
		public bool ChangeCurrentState(ScreensEnum to)
		{
			bool ret = IsChangeValid(CurrentState, to);
			if (!ret)
			{
				Debug.LogWarning("changing is not valid: " + CurrentState.ToString() + " => " + to.ToString());
			}

			CurrentState = to;
			return ret;
		}

		public bool IsChangeValid(ScreensEnum to)
		{
			return IsChangeValid(CurrentState, to);
		}

		public bool IsChangeValid(ScreensEnum from, ScreensEnum to)
		{
			if (from == to)
			{
				return false;
			}

			if (ChangeValidators == null)
			{
				return true;
			}

			// Invoking a multicast Func directly would return only the last result, so each
			// validator is called individually.
			Delegate[] invocationList = ChangeValidators.GetInvocationList();
			foreach (Delegate validator in invocationList)
			{
				if (!((Func<ScreensEnum, ScreensEnum, bool>)validator).Invoke(from, to))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Stores the state and raises CurrentStateChanged with no validation or history push. Both
		/// the public setter and RevertState end here.
		/// </summary>
		private ScreensEnum CurrentStateWithoutBackup
		{
			set
			{
				if (_state == value)
				{
					return;
				}

				ScreensEnum oldState = _state;
				_state = value;

				string stackTrace = StackTraceUtility.ExtractStackTrace();
				stackTrace = PrepareStackInformation(stackTrace);
				string log =
					$"Logic changes state: <color=#FF7921>{oldState} => {_state}</color>";
				log += $"\n-- compact stack trace --\n{stackTrace}-- end stack trace --\n";
				LogAfterAppStarts.Log(log);

				CurrentStateChanged?.Invoke(oldState, _state);
			}
		}

		/// <summary>
		/// Reduces a Unity stack trace to at most three lines. State 0 skips to the first frame of
		/// the setter or RevertState. State 1 skips to the first caller frame from
		/// ChangeCurrentState, progress controllers, async machinery or AppOp execution. If that
		/// frame is in ProjectOpener or SceneScreenLogic, state 2 also keeps the next frame outside
		/// those two.
		/// </summary>
		private static string PrepareStackInformation(string original)
		{
			// Replaces every "Exception" substring in kept lines.
			string AdoptForLogTracer(string str) => str?.Contains("Exception") == true
				? str.Replace("Exception", "Ex..tion")
				: str;

			if (string.IsNullOrEmpty(original))
			{
				return original;
			}

			var result = new StringBuilder(256);
			string[] lines = original.Split('\n', StringSplitOptions.RemoveEmptyEntries);
			int state = 0;
			foreach (string line in lines)
			{
				switch (state)
				{
					case 0: //search for origin bounday (state change)
						if (!line.Contains(nameof(RevertState) + " (") && !line.Contains("set_CurrentState ("))
							continue;
						result.AppendLine(AdoptForLogTracer(line));
						state = 1;
						break;
					case 1: //search for middle boundary
						if (!(line.Contains(":" + nameof(ChangeCurrentState) + " (") || line.Contains("ProgressScreenController") ||
						      line.Contains(nameof(ui3TaskProgressController)) ||
						      line.Contains("System.Runtime.CompilerServices") || line.Contains("System.Threading.Tasks") ||
						      line.Contains("vim.AppOp.Exec") ||
						      line.Contains("OpenProgressStateAsync") || line.Contains(":MoveNext (") //OPS ! will not work in IL2CPP
							))
						{
							continue;
						}

						result.AppendLine(AdoptForLogTracer(line));

						state = (line.Contains("ProjectOpener:") || line.Contains("SceneScreenLogic:")) ? 2 : 3;
						break;
					case 2: //skip lines with ProjectOpener or SceneScreenLogic, then proceed with state == 3
						if (!line.Contains("SceneScreenLogic:") && !line.Contains("ProjectOpener:"))
						{
							result.AppendLine(AdoptForLogTracer(line));
							state = 3;
						}

						break;
					default: //ignore other lines
						break;
				}
			}

			return result.ToString();
		}

		private void PrintHistory()
		{
			string log = "logic history:";
			foreach (ScreensEnum state in history)
			{
				log += "\n    state: " + state.ToString();
			}

			Debug.Log(log);
		}

		private void ClearHistory()
		{
			history.Clear();
		}

		/// <summary>
		/// Without a loaded project, goes to the projects gallery. With tryLoad3D, a scene, and no
		/// foreground AppOp executing, it starts loading the scene. Otherwise it reverts without
		/// returning to initialization, and if that fails it opens the scene screen with the issue
		/// tracker.
		/// </summary>
		public static void OpenPreviousStateOrDefault(bool tryLoad3D = false, SViewPoint5 savedView = null)
		{
			bool willProcess3DSceneOrAuthorization = false;

			if (LoadedProject.Instance == null)
			{
				Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
				willProcess3DSceneOrAuthorization = true;
			}
			else if (tryLoad3D && LoadedProject.HasScene() && AppOp.AppOpQueue.Foreground.Executing == 0)
			{
				Scene3DHelper.LoadTheSceneIfNotLoaded(null, true, savedView);
				willProcess3DSceneOrAuthorization = true;
			}

			if (!willProcess3DSceneOrAuthorization && !Instance.RevertState(false))
			{
				LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
			}
		}

		/// <summary>
		/// Example: the stack holds INITIALIZATiON, PROJECTS_GALLERY_SCREEN, SCENE_SCREEN (top),
		/// and the current state is CDE_GALLERY. SCENE_SCREEN is popped, passes validation and is
		/// applied, two entries remain, so the method returns true. Entries equal to the current
		/// state fail IsChangeValid and are discarded. It returns false once the stack empties,
		/// even if the last popped entry was applied.
		/// </summary>
		public bool RevertState(bool initializationAllowed = true)
		{
            if (history.Count == 0)
            {
                Debug.LogWarning("History is empty! Try to revert to non existent state!");
                return false;
            }
            // revert to valid state
            bool isRevert = false;
            while (!isRevert)
			{
				var nextPossibleState = history.Peek();
				// Peeking first leaves INITIALIZATiON on the stack when it may not be reverted to.
				if (!initializationAllowed && nextPossibleState == ScreensEnum.INITIALIZATiON)
				{
					return false;
				}

				nextPossibleState = history.Pop();
				if (IsChangeValid(CurrentState, nextPossibleState))
				{
					CurrentStateWithoutBackup = nextPossibleState;
					isRevert = true;
				}

				if (history.Count <= 0) return false;
			}
			return true;
		}

		private void Awake()
		{
			// init state backup
			Singleton<ProjectOpener>.Instance.AfterLoad += (Project project, bool willLoad3d) =>
			{
				ClearHistory();
				history.Push(ScreensEnum.INITIALIZATiON);
				history.Push(ScreensEnum.PROJECTS_GALLERY_SCREEN);
				history.Push(ScreensEnum.SCENE_SCREEN);
			};

			ChangeValidators += IsLogicStateValidWhenSceneBuilderIsNull;
		}

		/// <summary>
		/// Any target is allowed while a SceneBuilder exists; otherwise the states
		/// StateCanBeOpenedOnlyWithSceneBuilder lists are rejected.
		/// </summary>
		private bool IsLogicStateValidWhenSceneBuilderIsNull(ScreensEnum fromState, ScreensEnum state)
		{
			if (SceneBuilder.Instance != null)
			{
				return true;
			}

			return !StateCanBeOpenedOnlyWithSceneBuilder(state);
		}

		/// <summary>
		/// Starts at INITIALIZATiON and is changed only through CurrentStateWithoutBackup.
		/// </summary>
		private ScreensEnum _state = ScreensEnum.INITIALIZATiON;
		private Stack<ScreensEnum> history = new Stack<ScreensEnum>();

		public bool Is3dState()
		{
			return Is3dState(_state);
		}

		public static bool Is3dState(ScreensEnum state)
		{
			return state == ScreensEnum.SCENE_SCREEN || state == ScreensEnum.RULER_SCREEN ||
			       state == ScreensEnum.TEST_FIT_SCREEN || state == ScreensEnum.SECTION_CUT ||
			       state == ScreensEnum.STAMPS_3D_SCREEN || state == ScreensEnum.POSITION_3D_POINT;
		}

		public static bool IsCameraShareObserver()
		{
			return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN;
		}

		public static bool StateCanBeOpenedOnlyWithSceneBuilder(ScreensEnum state)
		{
			return state == ScreensEnum.RULER_SCREEN ||
			       state == ScreensEnum.TEST_FIT_SCREEN ||
			       state == ScreensEnum.SECTION_CUT ||
			       state == ScreensEnum.STAMPS_3D_SCREEN ||
			       state == ScreensEnum.POSITION_3D_POINT ||
			       state == ScreensEnum.MAP_SCREEN ||
			       state == ScreensEnum.OBSERVER_SCREEN ||
			       state == ScreensEnum.TRACK_FULLVIEW_SCREEN ||
			       state == ScreensEnum.TRACK_RECORDER_SCREEN ||
			       state == ScreensEnum.TRACK_VIEWER_SCREEN;
		}

		public static bool Has3DInUI(ScreensEnum state)
		{
			return Is3dState(state) || state == ScreensEnum.OBSERVER_SCREEN || state == ScreensEnum.MAP_SCREEN;
		}

		/// <summary>
		/// Checks run in order. Same state never pushes. Entering MEASSAGE_BOX always pushes, even
		/// from states ShouldIgnoreHistory lists. Leaving such a state never pushes. With no
		/// ChangeValidators it always pushes without asking UpdateHistoryValidators. Any
		/// UpdateHistoryValidators false blocks the push.
		/// </summary>
		public bool NeedUpdateHistory(ScreensEnum from, ScreensEnum to)
		{
			if (from == to)
			{
				return false;
			}

			if (to == ScreensEnum.MEASSAGE_BOX)
			{
				return true; // for the stub case when MEASSAGE_BOX is closed, we should return to from to really guess where we should return in revert case
			}
			
			if (ShouldIgnoreHistory(from))
			{
				return false;
			}

			if (ChangeValidators == null)
			{
				return true;
			}

			if (UpdateHistoryValidators != null)
			{
				Delegate[] invocationList = UpdateHistoryValidators.GetInvocationList();
				foreach (Delegate validator in invocationList)
				{
					if (!((Func<ScreensEnum, ScreensEnum, bool>)validator).Invoke(from, to))
					{
						return false;
					}
				}
			}

			// An empty stack counts as INITIALIZATiON on top. The push is skipped when the top
			// already equals from, so it is not stacked twice.
			if ((history.Count > 0 ? history.Peek() : ScreensEnum.INITIALIZATiON) == from)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Progress states and these dialog, modal and selection screens are never recorded when
		/// left.
		/// </summary>
		private static bool ShouldIgnoreHistory(ScreensEnum screensEnum)
		{
			if (screensEnum.IsProgressState())
			{
				return true;
			}

			switch (screensEnum)
			{
				case ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN:
				case ScreensEnum.MODAL_SCREEN:
				case ScreensEnum.MODAL_BOX:
				case ScreensEnum.MEASSAGE_BOX:
				case ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN:
				case ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN:
				case ScreensEnum.SHEETS_IMPORT_SCREEN:
				case ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D:
				case ScreensEnum.POSITION_3D_POINT:
					return true;

				default:
					return false;
			}
		}
	}
}
