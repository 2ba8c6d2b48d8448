/*
 * Base for UI components on an iGUIElement that tween between two states whenever OriginalState
 * flips. Setting OriginalState first aborts any running tween. It then starts a new one with
 * iTweeniGUI.ValueTo from From to Target, and raises OriginalStateChanged. iTweeniGUI calls back
 * by method name for start, update and completion, and those callbacks apply SetFrom/SetTarget,
 * toggle visibility and raise AnimationStarted/AnimationFinished. While enabled, the component
 * subscribes ProcessStateChanging to FeaturesController, so subclasses can react to screen
 * changes.
 */
using System;
using iGUI;
using UnityEngine;
using UnityEngine.Rendering;

namespace ui.common
{
    [RequireComponent(typeof(iGUIElement))]
    public abstract class Animatable : MonoBehaviour
    {
        /// <summary>
        /// Left null unless a subclass assigns it; it is passed to the tween as the name of the
        /// per-step callback.
        /// </summary>
        protected string onUpdateName;
        /// <summary>
        /// These names travel as strings and iTweeniGUI invokes them by name on this gameObject, so
        /// nameof keeps them in step if the methods are renamed.
        /// </summary>
        protected string onAnimationStartName = nameof(AnimationStart);
        protected string onAnimationEndName = nameof(AnimationEnd);
        protected const float defaultAnimationTime = 0.25f;
        /// <summary>
        /// A value approximately zero makes Animate run AnimationStart and AnimationEnd at once,
        /// with no tween.
        /// </summary>
        protected float animationTime = defaultAnimationTime;
        protected iTweeniGUI.EaseType easeType = iTweeniGUI.EaseType.easeInOutQuad;

        protected abstract void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to);

        public event Action<bool> OriginalStateChanged;
        public event Action<bool> AnimationStarted;
        public event Action<bool> AnimationFinished;

        protected abstract object From { get; }
        protected abstract object Target { get; }
        protected abstract void SetFrom();
        protected abstract void SetTarget();

        /// <summary>
        /// When true, the original state means hidden: Awake derives the initial state from
        /// visibility, AnimationStart shows the holder and AnimationEnd hides it again on return to
        /// the original state.
        /// </summary>
        protected virtual bool HideInOriginalState => true;

        public virtual bool Visible
        {
            get
            {
                return Holder.enabled;
            }
            set
            {
                if (Holder.enabled != value)
                {
                    Holder.setEnabled(value);
                }
            }
        }

        public iGUIElement Holder { get; protected set; }

        protected virtual void Awake()
        {
            Holder = GetComponent<iGUIElement>();

            // For example, a holder that starts disabled gives Visible false, so _originalState
            // becomes true, matching a hidden original state.
            if (HideInOriginalState)
            {
                _originalState = !Visible;
            }
        }

        protected virtual void OnEnable()
        {
            // Added on every enable and removed in OnDisable, so the handler does not pile up
            // across enable cycles.
            application.logic.FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        protected virtual void OnDisable()
        {
            // Unsubscribing is skipped when no controller instance exists.
            if (application.logic.FeaturesController.Instance != null)
            {
                application.logic.FeaturesController.Instance.CurrentStateChanged -= ProcessStateChanging;
            }
        }

        public bool IsInTheProcessOfAnimation { get; private set; }

        [System.ComponentModel.DefaultValue(false)]
        protected virtual bool _originalState { get; set; }
        public bool OriginalState
        {
            get => _originalState;
            set
            {
                if (_originalState != value)
                {
                    // Aborting runs AnimationEnd for the old tween, which applies its target and
                    // clears the flag before the new tween begins from From.
                    if (IsInTheProcessOfAnimation)
                    {
                        AbortAnimation();
                    }
                    _originalState = value;
                    // Animate runs before the event, so listeners see the tween already started,
                    // or already finished when animationTime is zero.
                    Animate();
                    OriginalStateChanged?.Invoke(_originalState);
                }
            }
        }

        public virtual void Reset()
        {
            // The state is set directly, with no animation and no OriginalStateChanged, and every
            // event subscriber is dropped.
            _originalState = true;
            IsInTheProcessOfAnimation = false;
            AnimationStarted = null;
            AnimationFinished = null;
            OriginalStateChanged = null;
        }

        protected virtual void Animate()
        {
            // Unity's overloaded equality makes this true once the object has been destroyed, so
            // no tween is started on it.
            if (this == null)
            {
                return;
            }
            IsInTheProcessOfAnimation = true;
            // Calling both callbacks directly keeps visibility, events and
            // IsInTheProcessOfAnimation consistent with the tweened path.
            if (Mathf.Approximately(animationTime, 0))
            {
                AnimationStart();
                AnimationEnd();
                return;
            }
            iTweeniGUI.ValueTo(gameObject, AnimationArguments);
        }

        protected virtual void AnimationStart()
        {
            SetFrom();
            if (HideInOriginalState)
            {
                Visible = true;
            }
            AnimationStarted?.Invoke(OriginalState);
        }

        protected virtual void AnimationEnd()
        {
            SetTarget();
            IsInTheProcessOfAnimation = false;
            // The holder is hidden only when the animation ended in the original state.
            if (HideInOriginalState && OriginalState)
            {
                Visible = false;
            }
            AnimationFinished?.Invoke(OriginalState);
        }

        protected virtual void AbortAnimation()
        {
            // No-op when idle; otherwise the tween is stopped and AnimationEnd applies the target
            // and raises AnimationFinished.
            if (!IsInTheProcessOfAnimation)
            {
                return;
            }
            iTweeniGUI.Stop(gameObject);
            AnimationEnd();
        }

        protected virtual System.Collections.Hashtable AnimationArguments => iTweeniGUI.Hash("from", From, "to", Target, "time", animationTime, "ignoretimescale", true, "onstart", onAnimationStartName, "onUpdate", onUpdateName, "oncomplete", onAnimationEndName, "easetype", easeType);
    }
}
