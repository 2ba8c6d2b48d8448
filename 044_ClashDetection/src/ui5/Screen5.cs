/*
 * A full-screen panel that slides between an expanded position (its first child's position at
 * Awake) and a minimized position off screen in the AnimationType direction. Setting IsMinimized
 * readies the base animation and raises MinimizedWasChanged. The animation's start and finish
 * events call ViewWillAppear, ViewDidAppear, ViewWillDisappear or ViewDidDisappear according to
 * IsMinimized, and minimizing calls ResetView. Reset adds handlers that show the canvas and hold
 * an input blocker while an animation runs. While enabled, the screen receives FeaturesController
 * state changes through ProcessStateChanging.
 */
using System;
using System.Collections;
using aux;
using application.logic;
using UnityEngine;

namespace ui5
{
    [RequireComponent(typeof(Canvas))]
    public abstract class Screen5 : PanelAnimation
    {
        #region PROPERTIES

        IDisposable inputBlocker;

        /// <summary>
        /// Visibility is the Canvas enabled flag, and every set mirrors it into IsVisibleProperty.
        /// </summary>
        public bool IsVisible
        {
            get => Canvas.enabled;
            private set
            {
                Canvas.enabled = value;
                IsVisibleProperty.Value = value;
            }
        }

        /// <summary>
        /// Starts true, so a screen counts as minimized until it is shown.
        /// </summary>
        private bool _isMinimized = true;

        public virtual bool IsMinimized
        {
            get => _isMinimized;
            set
            {
                if (_isMinimized == value)
                    return;

                _isMinimized = value;

                // Moves nothing itself; it only marks the base animation as ready to start.
                AnimationState = AnimationStateEnum.ReadyToStart;

                MinimizedWasChanged?.Invoke(_isMinimized);
            }
        }

        public event Action<bool> MinimizedWasChanged;

        #endregion


        #region AbsStartStopAnim

        protected abstract void ProcessStateChanging(ScreensEnum from, ScreensEnum to);

        Vector2 expandedPosition;
        Vector2 minimizedPosition;

        /// <summary>
        /// Places the element a full screen width or height off screen along the direction, keeping
        /// the other axis: Up on a 1080-pixel-high screen gives (x, 1080). None returns the current
        /// position.
        /// </summary>
        protected Vector2 MinimizedPosition
        {
            get
            {
                switch (AnimationType)
                {
                    case AnimationEnum.Up:
                        return new Vector2(Element.anchoredPosition.x, Screen.height);
                    case AnimationEnum.Down:
                        return new Vector2(Element.anchoredPosition.x, -Screen.height);
                    case AnimationEnum.Left:
                        return new Vector2(-Screen.width, Element.anchoredPosition.y);
                    case AnimationEnum.Right:
                        return new Vector2(Screen.width, Element.anchoredPosition.y);
                    default:
                        return Element.anchoredPosition;
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // Needs at least one child; the first child is the animated element, and its current
            // position becomes expandedPosition.
            Element = transform.GetChild(0) as RectTransform;
            InitialAnimationType = _animationType;
            expandedPosition = Element.anchoredPosition;
            minimizedPosition = MinimizedPosition;

            // Recomputed on every direction change, because the off-screen point depends on the
            // direction.
            AnimationTypeChanged += delegate(AnimationEnum from, AnimationEnum to)
            {
                minimizedPosition = MinimizedPosition;
            };

            AnimationStarted += delegate
            {
                if (!IsMinimized)
                {
                    ViewWillAppear();
                }
                else
                {
                    ViewWillDisappear();
                }
            };

            AnimationFinished += delegate
            {
                if (!IsMinimized)
                {
                    ViewDidAppear();
                }
                else
                {
                    ViewDidDisappear();
                }
            };

            MinimizedWasChanged += delegate (bool minimized)
            {
                if (minimized)
                {
                    ResetView();
                }
            };
        }

        protected virtual void Start()
        {
            // Hides without animation by writing _isMinimized directly, so MinimizedWasChanged is
            // not raised and ResetView does not run.
            if (forceHideOnStart)
            {
                IsVisible = false;
                _isMinimized = !IsVisible;
                PixelPerfect = IsVisible;
            }

            IsVisibleProperty.Value = IsVisible;
        }

        protected virtual void OnEnable()
        {
            FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        protected virtual void OnDisable()
        {
            if (FeaturesController.Instance != null)
            {
                FeaturesController.Instance.CurrentStateChanged -= ProcessStateChanging;
            }
        }

        protected virtual void ViewWillAppear()
        {
            HelperV5.HackRefreshCanvasPixelPerfect(this.Canvas);
        }

        protected virtual void ViewDidAppear()
        {
        }

        protected virtual void ViewWillDisappear()
        {
        }

        protected virtual void ViewDidDisappear()
        {
        }

        protected virtual void ResetView()
        {
        }

        public override void Reset()
        {
            base.Reset();

            AnimationStarted += delegate
            {
                // ??= keeps a single blocker if another start arrives before the finish.
                inputBlocker ??= UIHelperShared.RequestInputBlocker();
                IsVisible = true;
            };
            AnimationFinished += delegate
            {
                inputBlocker?.Dispose();
                inputBlocker = null;

                // Only a screen that ended minimized hides its canvas.
                if (IsMinimized)
                {
                    IsVisible = false;
                }
            };
        }

        /// <summary>
        /// Expanding starts from the minimized point and minimizing starts from the expanded one.
        /// </summary>
        protected override Vector2 FromPosition => !IsMinimized ? minimizedPosition : expandedPosition;
        protected override Vector2 TargetPosition => IsMinimized ? minimizedPosition : expandedPosition;

        [SerializeField] private AnimationEnum _animationType;

        protected AnimationEnum InitialAnimationType { get; private set; }

        protected AnimationEnum AnimationType
        {
            get => _animationType;
            set
            {
                if (_animationType == value)
                    return;
                var from = _animationType;
                _animationType = value;
                AnimationTypeChanged?.Invoke(from, _animationType);
            }
        }


        protected event Action<AnimationEnum, AnimationEnum> AnimationTypeChanged;

        protected override void Animate()
        {
            // With None there is no motion: the start and end steps run back to back instead of
            // base.Animate.
            if (AnimationType == AnimationEnum.None)
            {
                AnimationStart();
                AnimationEnd_Internal();
            }
            else
            {
                base.Animate();
            }
        }

        protected virtual IEnumerator MinimizeWithDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            // AnimationType is None only while IsMinimized is set, then restored; each of the two
            // changes also recomputes minimizedPosition.
            var from = AnimationType;
            AnimationType = AnimationEnum.None;
            IsMinimized = true;
            AnimationType = from;
        }

        #endregion

        public enum AnimationEnum
        {
            None,
            Up,
            Down,
            Left,
            Right
        }

        public readonly IEventedProperty<bool> IsVisibleProperty = new EventedProperty<bool>();
        /// <summary>
        /// Makes every screen start hidden unless a subclass clears it before Start.
        /// </summary>
        protected bool forceHideOnStart = true;
    }
}
