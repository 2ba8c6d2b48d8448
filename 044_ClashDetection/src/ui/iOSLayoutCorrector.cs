/*
 * Moves a target iGUI element when the on-screen keyboard changes, animating between an original
 * and a corrected relative position through the Animatable base. A new TouchScreenKeyboardHeight
 * calls CorrectLayout on the focused control when it is non-zero. A positive height marks the
 * state Corrected once Anchor holds a finite value, and a zero or negative height calls Restore.
 * Anchor computes the corrected offset. Corrected is the inverse of the base OriginalState, and
 * From and Target follow it. onUpdateName names animateTargetElement as the per-step callback. The
 * component is enabled only on iPhone players or with debug set, where an element stands in for
 * the keyboard.
 */
using System;
using UnityEngine;
using iGUI;
using aux;
using ui.common;
using ui.text;
using ui.screens;

namespace ui
{
    [RequireComponent (typeof(iGUIRoot))]
    public sealed class iOSLayoutCorrector: Animatable
    {
        [SerializeField]
        public bool debug = false;
        [SerializeField]
        private Element debugKeyboard;
        [SerializeField]
        private int debugKeyboardHeight = 428;

        [NonSerialized] private iGUIElement _targetElement = null;

        private Vector2 initialPositionOfTargetElement = Vector2.zero;
        private Vector2 initialPositionOfTargetElementRelative = Vector2.zero;

        private int _touchScreenKeyboardHeight;
        /// <summary>
        /// NegativeInfinity means no anchor is set. Restore and the TargetElement setter reset to
        /// it, and a positive keyboard height sets Corrected only while the anchor is finite.
        /// </summary>
        private float _anchor = float.NegativeInfinity;
        private Vector2 originalPositionRelative = Vector2.zero;

        private void RefreshDebugKeyboard() {
            if (!debug || debugKeyboard == null)
            {
                return;
            }
            // In debug mode the simulated keyboard takes debugKeyboardHeight while any control has
            // focus and zero otherwise, and that height drives the same path as a real one.
            int height = FocusManager.Instance.FocusedControl != null ? debugKeyboardHeight : 0;
            debugKeyboard.setHeight(height);
            TouchScreenKeyboardHeight = height;
        }

        protected override void Awake() {
            base.Awake();
            enabled = Application.platform == RuntimePlatform.IPhonePlayer || debug;
            onUpdateName = "animateTargetElement";
            _originalState = true;
            animationTime = 0;
        }

        private void Start() {
            // In debug mode each focus change re-runs the position refresh directly.
            FocusManager.Instance.OnFocusedControlChanged += (from, to) =>
            {
                if (debug)
                {
                    RefreshPositionOfFocusedControl();
                }
            };
        }

        private void OnDestroy() {
        }

        private void KeyboardHeightOnChangedHandler(int height)
        {
            TouchScreenKeyboardHeight = height;
        }

        public event Action<iGUIElement> OnTargetChanged;

        public iGUIElement TargetElement
        {
            get {
                // With no explicit target the getter falls back to Holder, so a null target still
                // moves Holder.
                if (_targetElement != null)
                {
                    return _targetElement;
                }
                else
                {
                    return Holder;
                }
            }
            set {
                if (_targetElement == value)
                {
                    return;
                }
                // The old target, or Holder, is first put back at its initial position and any
                // pending correction is reset. Then the new target's absolute and relative start
                // positions are captured and HeightCorrection is zeroed, so the new element starts
                // uncorrected.
                if (TargetElement != null
                    && TargetElement.positionAndSize.position != initialPositionOfTargetElement)
                {
                    TargetElement.setPosition(initialPositionOfTargetElement);
                }

                if (Corrected)
                {
                    _originalState = true;
                    _anchor = float.NegativeInfinity;
                }
                _targetElement = value;
                HeightCorrection = 0;
                initialPositionOfTargetElement = _targetElement != null ? _targetElement.positionAndSize.position : Vector2.zero;
                // Relative position is rect minus baseRect, the same measure used for
                // previousPosition in animateTargetElement and SetFrom.
                initialPositionOfTargetElementRelative = _targetElement != null ? _targetElement.rect.position - _targetElement.baseRect.position : Vector2.zero;
                originalPositionRelative = initialPositionOfTargetElementRelative;
                OnTargetChanged?.Invoke(_targetElement);
            }
        }

        public int TouchScreenKeyboardHeight
        {
            get => _touchScreenKeyboardHeight;
            private set {
                if (_touchScreenKeyboardHeight == value)
                {
                    return;
                }
                _touchScreenKeyboardHeight = value;
                RefreshPositionOfFocusedControl();
            }
        }

        private void RefreshPositionOfFocusedControl()
        {
            // A negative height still calls CorrectLayout, but then falls to Restore because only
            // a height above zero can set Corrected.
            if (TouchScreenKeyboardHeight != 0)
            {
                FocusManager.Instance.FocusedControl?.CorrectLayout();
            }
            if (TouchScreenKeyboardHeight > 0) {
                if (!float.IsNegativeInfinity(Anchor))
                {
                    Corrected = true;
                }
            }
            else
            {
                Restore();
            }
        }

        /// <summary>
        /// Lower bound for the offset in Anchor. A visible bottom panel 80 high with a 300 keyboard
        /// gives -220; with the panel hidden it is -300.
        /// </summary>
        private float MaxCorrection => (Singleton<BottomPanel>.Instance.Visible ? Singleton<BottomPanel>.Instance.Holder.rect.height : 0) - TouchScreenKeyboardHeight;

        public float HeightCorrection { get; set; }

        public float Anchor
        {
            get => _anchor;
            set
            {
                if (Mathf.Approximately(_anchor, value))
                {
                    return;
                }
                // When already corrected, the current shift is taken off the incoming value so it
                // is measured against the unshifted layout.
                float correctedPosition_bottom_diff = Corrected ? TargetPosition.y - initialPositionOfTargetElementRelative.y : 0;
                float torrentBottom = value - correctedPosition_bottom_diff; // динамичный бтот точка элемента с учётом текущего смещения
                // The anchor moves to half the height left above the keyboard. Example: screen
                // 1024, keyboard 400, anchor 600, panel hidden gives 312 - 600 = -288, above the
                // -400 floor, so the offset is -288. Anchor 200 gives 112, which the Min clamps to
                // 0, so the element is never pushed down.
                float correctedPosition_bottom_abs = (UnityHelpersShared.ui3ScreenHeight - TouchScreenKeyboardHeight) * 0.5f - torrentBottom;
                correctedPosition_bottom_abs = Mathf.Max(correctedPosition_bottom_abs, MaxCorrection) - HeightCorrection;
                correctedPosition_bottom_abs = Mathf.Min(correctedPosition_bottom_abs, 0);
                _anchor = value;
                // When already corrected, the current corrected offset becomes the new start.
                // Setting the base field back to the original state lets a later Corrected = true
                // change state again from there.
                if (Corrected)
                {
                    originalPositionRelative = correctedPositionRelative;
                }
                correctedPositionRelative.Set(originalPositionRelative.x, correctedPosition_bottom_abs);
                if (Corrected)
                {
                    _originalState = true;
                }
            }
        }

        private void Restore()
        {
            // The first Restore with a finite anchor clears it and sets Corrected false. A later
            // Restore, with the anchor already cleared and no animation running, drops the target,
            // and the setter puts the element back at its initial position.
            if (!float.IsNegativeInfinity(Anchor))
            {
                _anchor = float.NegativeInfinity;
                originalPositionRelative = initialPositionOfTargetElementRelative;
                Corrected = false;
            }
            else
            {
                if (!IsInTheProcessOfAnimation)
                {
                    TargetElement = null;
                }
            }
        }

        private Vector2 correctedPositionRelative = Vector2.zero;
        private Vector2 previousPosition;
        public void animateTargetElement(Vector2 position)
        {
            // Applies only the change since the previous step rather than an absolute position;
            // SetFrom seeds previousPosition before a run.
            TargetElement.updatePositionDiff(position - previousPosition, false);
            previousPosition = TargetElement.rect.position - TargetElement.baseRect.position;
        }

        protected override bool HideInOriginalState => false;

        public bool Corrected {
            get => !OriginalState;
            set {
                if (Corrected != value)
                {
                    Debug.Log($"Corrected will be changed: {Corrected} => {value}");
                }
                OriginalState = !value;
            }
        }

        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
        }

        /// <summary>
        /// From and Target swap with Corrected: going to corrected runs from the original to the
        /// corrected offset, and going back runs the other way.
        /// </summary>
        private Vector2 FromPosition => !Corrected ? correctedPositionRelative : originalPositionRelative;
        private Vector2 TargetPosition => Corrected ? correctedPositionRelative : originalPositionRelative;
        protected override object From => FromPosition;
        protected override object Target => TargetPosition;

        protected override void SetFrom()
        {
            TargetElement.setPosition(FromPosition);
            previousPosition = TargetElement.rect.position - TargetElement.baseRect.position;
        }

        protected override void SetTarget()
        {
            TargetElement.setPosition(TargetPosition);
        }
    }
}
