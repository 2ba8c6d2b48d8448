/*
 * Abstract base for project-editing screens. It provides a close button, a project title and a
 * background-task indicator, and it blocks interaction with a CanvasGroup while the view appears
 * or disappears. The nested BaseController subscribes to FeaturesController state changes. It
 * restores the view when the app enters its screen state and minimizes the view when the app
 * leaves it. A derived screen can lend its modality placeholder to another panel through
 * ModalityPanel, and gets the title refreshed whenever the loaded project or its properties
 * change.
 */
using input2;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;
using application.logic;
using ui.screens;
using ralveto;

namespace ui5
{
    public abstract class EditProjectScreen : Screen5
    {
        [SerializeField]
        private Button close;

        [SerializeField]
        private Text projectTitleElement;

        [SerializeField]
        private RawImageAnimation indicator;

        /// <summary>
        /// Subscribes in its constructor and unsubscribes in its finalizer, but only if the
        /// FeaturesController singleton still exists then.
        /// </summary>
        public abstract class BaseController
        {
            private readonly ScreensEnum screenState;

            protected BaseController(ScreensEnum _screenState)
            {
                screenState = _screenState;

                Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
                Singleton<FeaturesController>.Instance.UpdateHistoryValidators += NeedUpdateStateHistory;
            }

            ~BaseController()
            {
                if (Singleton<FeaturesController>.Instance != null)
                {
                    Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
                    Singleton<FeaturesController>.Instance.UpdateHistoryValidators -= NeedUpdateStateHistory;
                }
            }

            protected abstract EditProjectScreen View { get; }

            protected abstract bool IsViewInstantiated { get; }


            public ScreensEnum ScreenState => screenState;

            /// <summary>
            /// Calls at the time of screen state changing
            /// </summary>
            protected virtual void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                // ignore specific screens
                if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;

                // Here we got a screen, that should be showed with a controller, but State of screen is changed
                if (to == ScreenState)
                {
                    // Arriving from a progress state, a modal screen or the new-project screen
                    // sets AnimationType to None. Any other source uses the view's initial
                    // animation type.
                    var needAnimation = TypeHelper.IsProgressState(from) || from == ScreensEnum.MODAL_SCREEN || from == ScreensEnum.NEW_PROJECT_SCREEN;
                    View.AnimationType = needAnimation ? AnimationEnum.None : View.InitialAnimationType;

                    if (RevisionControl.NeedAuthorization)
                    {
                        // Runs after the login screen's next frame. If the state is still this
                        // screen it restores the view; otherwise it sets the state back to this
                        // screen, which runs this handler again.
                        Action action = () =>
                        {
                            if (Singleton<FeaturesController>.Instance.CurrentState == ScreenState)
                            {
                                View.StopAllCoroutines();
                                View.IsMinimized = false;
                            }
                            else Singleton<FeaturesController>.Instance.CurrentState = ScreenState;
                        };

                        Singleton<LoginScreen>.Instance.ShowNextFrame(action);
                    }
                    else
                    {
                        // Pending coroutines, such as a delayed minimize, are stopped first so
                        // they cannot minimize the view after it is restored.
                        View.StopAllCoroutines();
                        View.IsMinimized = false;
                    }

                    return;
                }

                // If we already have an instance of view, that should be hidden
                if (IsViewInstantiated)
                {
                    // Leaving for a progress state, a modal screen or the new-project screen
                    // minimizes after 0.3 seconds. Any other target minimizes at once. In both
                    // cases earlier coroutines are stopped, so only one minimize is pending.
                    if (TypeHelper.IsProgressState(to) || to == ScreensEnum.MODAL_SCREEN || to == ScreensEnum.NEW_PROJECT_SCREEN)
                    {
                        View.StopAllCoroutines();
                        var routine = View.MinimizeWithDelay(0.3f);
                        View.StartCoroutine(routine);
                    }
                    else
                    {
                        View.StopAllCoroutines();
                        View.IsMinimized = true;
                    }
                }
            }

            /// <summary>
            /// Returns false only when leaving this controller's own state for a state whose enum
            /// value lies in BRANCH_VIEWER..PROJECT_DESCRIPTION_WINDOW inclusive. This relies on
            /// the declared order of ScreensEnum.
            /// </summary>
            protected virtual bool NeedUpdateStateHistory(ScreensEnum from, ScreensEnum to)
            {
                if (from != ScreenState)
                    return true;
                if (to >= ScreensEnum.BRANCH_VIEWER && to <= ScreensEnum.PROJECT_DESCRIPTION_WINDOW)
                    return false;

                return true;
            }
        }

        private bool _isBackgroundTaskInProgress = false;
        /// <summary>
        /// Redraws the indicator only when the flag actually changes.
        /// </summary>
        public bool IsBackgroundTaskInProgress
        {
            get => _isBackgroundTaskInProgress;
            set
            {
                if (_isBackgroundTaskInProgress == value)
                    return;
                else
                    _isBackgroundTaskInProgress = value;

                RefreshIndicator();
            }
        }

        [SerializeField]
        private CanvasGroup screenCanvasGroup;
        /// <summary>
        /// Written by the view lifecycle: off from ViewWillAppear until ViewDidAppear, off again at
        /// ViewWillDisappear, and back on in ResetView.
        /// </summary>
        public bool IsInteractable
        {
            get => screenCanvasGroup.interactable;

            set
            {
                if (IsInteractable == value)
                    return;

                screenCanvasGroup.interactable = value;
            }
        }

        /// <summary>
        /// Greyed unsaved screen state - is displayed into state history
        /// </summary>
        protected ScreensEnum ScreenState;

        #region Unity messages
        protected override void Awake()
        {
            base.Awake();
            close.onClick.AddListener(CloseHandler);
            // The base class field is set after base.Awake has run.
            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();
            // Both a project switch and a property change lead to UpdateData, which refreshes the
            // indicator and the title.
            LoadedProject.OnProjectWasChanged += (Project from, Project to) => UpdateData(to);
            LoadedProject.OnProjectPropertiesWereChanged += UpdateData;
        }

        protected override void ViewWillAppear()
        {
            base.ViewWillAppear();
            IsInteractable = false;
            RefreshIndicator();
        }

        protected override void ViewDidAppear()
        {
            IsInteractable = true;
            Refresh();
        }

        protected override void ViewWillDisappear()
        {
            IsInteractable = false;
        }

        protected override void ViewDidDisappear()
        {
            RefreshIndicator();
        }

        protected override void ResetView()
        {
            IsInteractable = true;
        }

        /// <summary>
        /// Calls at the time of screen state changing
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
         
        }
        #endregion

        #region Contracts
        /// <summary>
        /// states when root screen is still showing, but we should block interactions with it window
        /// </summary>
        public virtual bool IsWhitelistState
        {
            // True unless a background task is running.
            get => !IsBackgroundTaskInProgress;
        }

        [SerializeField]
        private RectTransform _modalityPlaceHolder;


        private Transform _modalityPanelOriginalParent;
        private RectTransform _modalityPanel;
        /// <summary>
        /// Moves the given panel into the placeholder and remembers its parent. The panel it
        /// replaces goes back to its own remembered parent, and null only restores. SetParent with
        /// worldPositionStays false keeps the panel's local layout values.
        /// </summary>
        public RectTransform ModalityPanel
        {
            get => _modalityPanel;
            set
            {
                if (_modalityPanel == value) return;

                if (_modalityPanel != null)
                {
                    // rollback 
                    _modalityPanel.SetParent(_modalityPanelOriginalParent, false);
                }

                _modalityPanel = value;

                if (_modalityPanel != null)
                {
                    _modalityPanelOriginalParent = _modalityPanel.parent;
                    _modalityPanel.SetParent(_modalityPlaceHolder, false);
                }
            }
        }
        #endregion

        #region Helpers
        protected virtual void UpdateData(Project project)
        {
            Refresh();
        }

        protected virtual void Refresh()
        {
            RefreshIndicator();
            RefreshTitle(LoadedProject.Instance);
        }

        protected virtual void RefreshIndicator()
        {
            if (IsBackgroundTaskInProgress)
            {
                indicator.Play();
            }
            else
            {
                indicator.Stop();
            }
        }

        protected void RefreshTitle(string title)
        {
            projectTitleElement.text = title;
        }

        protected virtual void RefreshTitle(Project project)
        {
            // A null project or a null title shows an empty title.
            RefreshTitle(project?.Title ?? string.Empty);
        }

        protected virtual void CloseHandler()
        {
            Singleton<FeaturesController>.Instance.RevertState(true);
        }

        /// <summary>
        /// Escape acts as the close button, which reverts the FeaturesController state.
        /// </summary>
        public virtual IEnumerable<TriggerData> GetTriggers()
        {
            List<TriggerData> triggers = new List<TriggerData>()
            {
                close.Generate(new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
            };

            return triggers;
        }
        #endregion
    }
}
