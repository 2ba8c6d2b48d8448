/*
 * Base class for iTween tweens of a value between From and Target, tracked by an Idle,
 * ReadyToStart, InProgress state machine. Setting IsActive to true, or the state to ReadyToStart,
 * first aborts any running tween and then calls Animate. Animate either runs start and end at once
 * for a zero duration, or hands the named callbacks to iTween.ValueTo. iTween then calls
 * AnimationStart, which sets InProgress, and AnimationEnd_Internal, which applies the target and
 * returns to Idle. Subclasses supply the values and how to apply them.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ui5
{
    public abstract class Animatable5 : MonoBehaviour
    {
        public enum AnimationStateEnum
        {
            Idle, ReadyToStart, InProgress
        }
        /// <summary>
        /// These are method names that iTween calls by message, so renaming those methods means
        /// changing these strings too.
        /// </summary>
        protected string onAnimationStartName = "AnimationStart";
        protected string onAnimationEndName = "AnimationEnd_Internal";
        protected string onUpdateName = null;

        protected float defaultAnimationTime = 0.25f;
        protected float animationTime;
        protected iTween.LoopType loopType;
        protected iTween.EaseType easeType = iTween.EaseType.easeInOutQuad;

        public event Action AnimationStarted;
        public event Action AnimationFinished;
        
        /// <summary>
        /// This changes the state without the abort, event and Animate side effects of
        /// AnimationState; Reset relies on that.
        /// </summary>
        protected AnimationStateEnum AnimationStateSilent { get; set; }
        public AnimationStateEnum AnimationState
        {
            get { return AnimationStateSilent; }
            set
            {
                if (AnimationStateSilent == value)
                    return;

                // A running tween is stopped and finished first. Its AnimationEnd moves the state
                // to Idle, so the change to ReadyToStart is then raised with Idle as the old
                // state.
                if (value == AnimationStateEnum.ReadyToStart)
                    AbortAnimation();

                var oldState = AnimationStateSilent;
                AnimationStateSilent = value;
                AnimationStateWasChanged?.Invoke(oldState, AnimationStateSilent);

                if (AnimationStateSilent == AnimationStateEnum.ReadyToStart)
                {
                    // Animate runs while the state is ReadyToStart. The state becomes InProgress
                    // only when AnimationStart is called.
                    Animate();
                }
            }
        }

        public event Action<AnimationStateEnum, AnimationStateEnum> AnimationStateWasChanged;

        public bool IsInTheProcessOfAnimation => AnimationStateSilent == AnimationStateEnum.InProgress;

        private bool _isActive;

        protected abstract object From { get; }
        protected abstract object Target { get; }

        protected virtual void Awake()
        {
            animationTime = defaultAnimationTime;
            // Reset also removes every subscriber of the three events, so listeners must subscribe
            // after Awake.
            Reset();
        }

        public virtual void Reset()
        {
            AnimationStateSilent = AnimationStateEnum.Idle;
            AnimationStarted = null;
            AnimationFinished = null;
            AnimationStateWasChanged = null;
        }

        public virtual bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive == value)
                    return;

                _isActive = value;
                if (_isActive)
                    AnimationState = AnimationStateEnum.ReadyToStart;
                else
                    AbortAnimation();
            }
        }

        protected abstract void SetFrom();
        protected abstract void SetTarget();

        protected virtual void Animate()
        {
            // Unity's overloaded equality makes this true for a destroyed component, so no tween
            // is started on it.
            if (this == null)
                return;

            // A zero duration skips iTween and calls start and end directly within this call.
            if (Mathf.Approximately(animationTime, 0))
            {
                AnimationStart();
                AnimationEnd_Internal();
                return;
            }
            
            iTween.ValueTo(gameObject, AnimationArguments);
        }

        protected virtual void AnimationStart()
        {
            SetFrom();
            AnimationState = AnimationStateEnum.InProgress;
            AnimationStarted?.Invoke();
        }
        
        protected void AnimationEnd_Internal() => AnimationEnd(isRunning: true);

        protected virtual void AnimationEnd(bool isRunning)
        {
            // при запуске "анимации" длительностью 0 секунд
            // ITween запускает 2 раза AnimationEnd (по одному на каждую из петель анимации (loopCount = 2)
            // и события IsOnComplete будут вызваны 2 раза
            // нужно игнорировать вызов функции
            // т.е. запуск идет нормально с вызовом SetTarget();
            // затем остановка на втором loopCount с OnComplete
            // вызовом состояния анимации и событий об окончании анимации
            if (loopType != iTween.LoopType.none && isRunning)
                return;

            SetTarget();
            AnimationState = AnimationStateEnum.Idle;
            AnimationFinished?.Invoke();
        }

        protected virtual bool AbortAnimation()
        {
            // Returns false when nothing is in progress, so callers can tell whether a tween was
            // actually stopped.
            if (IsInTheProcessOfAnimation == false)
                return false;

            iTween.Stop(gameObject);
            AnimationEnd(isRunning: false);
            return true;
        }

        /// <summary>
        /// ignoretimescale set to true keeps the tween running while Time.timeScale is zero.
        /// </summary>
        protected virtual Hashtable AnimationArguments => iTween.Hash(
            "from", From,
            "to", Target,
            "time", animationTime,
            "ignoretimescale", true,
            "onstart", onAnimationStartName,
            "onUpdate", onUpdateName,
            "oncomplete", onAnimationEndName,
            "easetype", easeType,
            "loopType", loopType);
    }
}
