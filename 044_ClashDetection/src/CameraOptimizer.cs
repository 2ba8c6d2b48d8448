/*
 * Switches the shared 3D camera on and off as the app moves between screens. Each screen change
 * from FeaturesController either enables the camera at once or disables it after a half-second
 * coroutine; modal and message boxes are ignored. The start and end of a movie export force the
 * camera on and then off, and the visual settings tab and the settings preference feed into the
 * same paths. A counter, raised and lowered through the disposable KeepCameraOnProgressScreen,
 * holds the camera on during progress screens. Every change goes through IsCameraEnabled, which
 * also forwards the state to ViewerIglooControllerBridge.
 */
using System.Collections;
using UnityEngine;
using application.logic;
using aux;

using Object = UnityEngine.Object;

    public class CameraOptimizer : MonoBehaviour
    {
		/// <summary>
		/// Number of open KeepCameraOnProgressScreen scopes. While it is above zero, entering a
		/// progress screen does not schedule the disable coroutine.
		/// </summary>
		int _keepCameraOnProgressScreen = 0;
		/// <summary>
		/// Besides counting, this enables the camera right away if a progress state is already
		/// current, so a scope opened mid-progress still keeps the scene on.
		/// </summary>
		public void IncreaseCounter_KeepCameraOnProgressScreen () {
			_keepCameraOnProgressScreen++;

			if (TypeHelper.IsProgressState (FeaturesController.Instance.CurrentState)) {
				EnableCamera();
			}
		}

		/// <summary>
		/// Lowering the count does not disable the camera by itself; the next screen change
		/// decides.
		/// </summary>
		public void DecreaseCounter_KeepCameraOnProgressScreen () {
			_keepCameraOnProgressScreen--;
		}

		//it is a safeguard
		public class KeepCameraOnProgressScreen : System.IDisposable {

			CameraOptimizer THIS;

			bool onlyBlockUpdateAndEvents;
			/// <summary>
			/// Meant for a using block: the constructor raises the counter and Dispose lowers it,
			/// so the count drops again even if the wrapped work throws. With no CameraOptimizer
			/// instance, both ends do nothing.
			/// </summary>
			public KeepCameraOnProgressScreen () {
				THIS = Singleton<CameraOptimizer>.Instance;
				if (THIS == null) {
					return;
				}

				lock (THIS) {
					THIS.IncreaseCounter_KeepCameraOnProgressScreen ();
				}

			}

            public void Dispose() {
                if (THIS == null) {
                    return;
                }

				THIS.DecreaseCounter_KeepCameraOnProgressScreen();
            }

        }

        #region private
        AdvancedCameraShared targetCamera;
        bool _isCameraEnabled;
        /// <summary>
        /// Handle to the pending DisableCamera coroutine, kept so that a later request can cancel
        /// it. It is null when no disable is pending.
        /// </summary>
        System.Collections.IEnumerator disableEnumerator;
        /// <summary>
        /// True between the exporter's start and end events. A pending disable that fires in this
        /// window leaves the camera on.
        /// </summary>
        bool _isExportingMovie;
        #endregion private

        #region Unity events
        // the camera is taken on Awake: made on demand (Singleton), the optimizer keeps it on for a progress screen before its Start
        void Awake()
        {
            targetCamera = Singleton<AdvancedCameraShared>.Instance;
        }

        void Start()
        {
            Singleton<VideoTrackExporter>.Instance.OnStartExportMovie += OnStartMovieExport;
            Singleton<VideoTrackExporter>.Instance.OnEndExportMovie += OnEndMoviewExport;
            // The tab handler is hooked only once the visual settings screen is instantiated. From
            // then on the camera follows the tab directly, with no delay: it is on when the tab is
            // visible and in the Transparent state, and off otherwise.
            Singleton<ui5.VisualSettingsScreen>.OnInstantiated += () =>
            {
                Singleton<ProjectVisualsTab>.Instance.OnVisualStateWasChanged += () =>
                {
                    var projectVisualTab = Singleton<ProjectVisualsTab>.Instance;
                    IsCameraEnabled = projectVisualTab.IsVisible && projectVisualTab.VisualState == ProjectVisualsTab.VisualStateEnum.Transparent;
                };
            };

            aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += delegate (ScreensEnum from, ScreensEnum to) 
            {
				// Opening or closing a modal or message box must not toggle the camera, so both
				// directions are ignored.
				if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX || from == ScreensEnum.MODAL_BOX || from == ScreensEnum.MEASSAGE_BOX) {
					return;
				}

                switch (to)
                {
                case ScreensEnum.SETTINGS_SCREEN:
                    // On the settings screen, OnToggleCameraInSettings is tied to the NeedCamera
                    // preference. It is unsubscribed again when the settings screen is left,
                    // below.
                    aux.TypeHelperShared.SetHandlerAndCall(Singleton<ui7.preferences.PreferencesController7>.Instance.NeedCamera, OnToggleCameraInSettings);
                    break;
                case ScreensEnum.INITIALIZATiON:
                case ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN:
                case ScreensEnum.MODAL_SCREEN:
                case ScreensEnum.PROJECTS_GALLERY_SCREEN:
                case ScreensEnum.PROJECT_REVISINS_SCREEN:
                case ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN:
                case ScreensEnum.SCREENSHOTS_GALLERY_SCREEN:
                case ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN:
                case ScreensEnum.TRACKS_GALLERY_SCREEN:
                case ScreensEnum.EMBEDDED_VIEWER:
                case ScreensEnum.NEW_PROJECT_SCREEN:
                case ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN_V5:
                case ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN:
                case ScreensEnum.TUTORIAL_SCREEN:
                case ScreensEnum.SHEETS_GALLERY_SCREEN:
                case ScreensEnum.SHEET_FULLVIEW_SCREEN:
                case ScreensEnum.ABOUT_SCREEN:
                case ScreensEnum.INTEGRATION_LIST_SCREEN:
                case ScreensEnum.CDE_GALLERY:
                case ScreensEnum.CONNECT_BOX_FOLDER_SCREEN:
                case ScreensEnum.PROCORE_INTEGRATION_SCREEN:
                case ScreensEnum.FORGE_INTEGRATION_SCREEN:
                case ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D:
                case ScreensEnum.SELECT_LINKS_FOR_RELOAD_3D:
                    // These screens disable the camera through the delayed coroutine, so a later
                    // screen change within half a second can cancel it.
                    StartCoroutineToDisableCamera();
                    break;
				case ScreensEnum.TASK_PROGRESS_SCREEN:
				case ScreensEnum.PROGRESS_SCREEN:
					// Progress screens keep the camera on only while some
					// KeepCameraOnProgressScreen scope is open.
					if (_keepCameraOnProgressScreen == 0) {
						StartCoroutineToDisableCamera ();
					}
					break;
                default:
                    // Any screen not listed above turns the camera on immediately and cancels a
                    // pending disable.
                    EnableCamera();
                    break;
                }

                if(from == ScreensEnum.SETTINGS_SCREEN) 
                    Singleton<ui7.preferences.PreferencesController7>.Instance.NeedCamera.OnChanged -= OnToggleCameraInSettings;

            };

            // Takes the camera's actual state as the starting value, so the equality check in the
            // setter compares against reality.
            _isCameraEnabled = targetCamera.enabled;
        }
        #endregion Unity events
        #region public
        public bool IsCameraEnabled
        {
            get
            {
                return _isCameraEnabled;
            }
            // The single gate for all camera toggling. It is ignored while VR is active or when
            // the value is unchanged. Otherwise it toggles the camera, informs the bridge, and, on
            // disabling, unloads assets that are no longer referenced.
            private set
            {
                if (VRManagerShared.Active)
                    return;

                if (_isCameraEnabled == value)
                    return;

                _isCameraEnabled = value;
                targetCamera.ToggleCamera(_isCameraEnabled);

                Singleton<ViewerIglooControllerBridge>.Instance.SetEnableCameras(_isCameraEnabled);

                if (!_isCameraEnabled)
                    Resources.UnloadUnusedAssets();
            }
        }
        #endregion public
        #region private
        void StopCoroutine()
        {
            if(disableEnumerator != null)
            {
                StopCoroutine(disableEnumerator);
                disableEnumerator = null;
            }
        }

        /// <summary>
        /// Restarts rather than stacks: any pending disable is stopped first, so only the latest
        /// request's half-second delay counts.
        /// </summary>
        void StartCoroutineToDisableCamera()
        {
            StopCoroutine();
            disableEnumerator = DisableCamera();
            StartCoroutine(disableEnumerator);
        }

        void EnableCamera()
        {
            StopCoroutine();
            IsCameraEnabled = true;
        }

        /// <summary>
        /// Waits 0.5 s, then disables the camera unless an export has begun meanwhile. It clears
        /// its own handle afterwards so that StopCoroutine will not target a finished routine.
        /// </summary>
        IEnumerator DisableCamera()
        {
            yield return new WaitForSeconds(0.5f);
            if (!_isExportingMovie)
                IsCameraEnabled = false;
            disableEnumerator = null;
        }

        /// <summary>
        /// Forces the camera on for the export and cancels any pending disable.
        /// </summary>
        void OnStartMovieExport()
        {
            _isExportingMovie = true;
            StopCoroutine();
            if (!IsCameraEnabled)
                IsCameraEnabled = true;
        }

        /// <summary>
        /// Turns the camera off after an export whatever the current screen is; a later screen
        /// change re-enables it where its case calls for that.
        /// </summary>
        void OnEndMoviewExport(bool result, int exportCount, int errorCount)
        {
            _isExportingMovie = false;
            if (IsCameraEnabled)
                IsCameraEnabled = false;
        }

        /// <summary>
        /// Switching the preference on acts at once; switching it off goes through the delayed
        /// disable.
        /// </summary>
        void OnToggleCameraInSettings(bool isEnabled)
        {
            if (isEnabled)
            {
				EnableCamera();
            }
            else
            {
                StartCoroutineToDisableCamera();
            }
        }

        void OnCameraDisablingNeedWasChangedHandler(bool doesCameraNeed)
        {
            IsCameraEnabled = doesCameraNeed;
        }
        #endregion private
    }
