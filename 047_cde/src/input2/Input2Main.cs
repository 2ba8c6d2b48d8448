/*
 * Core of the input2 pipeline. ReusableData snapshots keyboard, Xbox D-pad, VR pad and browser
 * back/forward state on each Refresh. Consumers then read that state or consume it, and consumed
 * input is gone for every later reader in the same frame. Strategy matches TriggerData hotkeys
 * against the snapshot, consumes the activating key (or all data) and invokes the trigger
 * callbacks. Input2Mono relays Unity's Start, Update and LateUpdate as events, and Input2Log
 * builds an indented text dump. Refresh has to run before any query or Consume call in a frame,
 * since it clears and rebuilds the stored press states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;

namespace input2
{
    /// <summary>
    /// Collects log lines, each tagged with the indentation depth current when it was added. AddTab
    /// and RemoveTab are expected to be paired around nested output.
    /// </summary>
    public class Input2Log
    {
        private struct TabString
        {
            private int tabs;
            private string text;

            public TabString(int tabs, string text)
            {
                this.tabs = tabs;
                this.text = text;
            }

            /// <summary>
            /// Example: depth 2 with "X" gives "\t\tX", and depth 0 with "Root" gives "*Root*". A
            /// negative depth adds no tabs and no asterisks.
            /// </summary>
            public override string ToString()
            {
                string withoutStrip = "";

                for (int i = 0; i < tabs; i++)
                {
                    withoutStrip += "\t";
                }

                if (tabs == 0 && text != string.Empty)
                {
                    withoutStrip += $"*{text}*";
                }
                else
                {
                    withoutStrip += text;
                }

                return withoutStrip;
            }
        }

        private int tabs;

        /// <summary>
        /// Lines are kept in the order Add was called, and ToString emits them in that order.
        /// </summary>
        private readonly List<TabString> log = new List<TabString>();

        public void AddTab()
        {
            tabs++;
        }

        public void Add(string text)
        {
            log.Add(new TabString(tabs, text));
        }

        public void RemoveTab()
        {
            tabs--;
        }
        
        public override string ToString()
        {
            return log.FormStringGeneric("\n");
        }
    }

    /// <summary>
    /// Relays Unity lifecycle callbacks as events, so plain classes can run at the MonoBehaviour's
    /// Start, Update and LateUpdate.
    /// </summary>
    public class Input2Mono : MonoBehaviour
    {
        public event Action OnStart;

        private void Start()
        {
            OnStart?.Invoke();
        }

        public event Action OnUpdate;

        private void Update()
        {
            OnUpdate?.Invoke();
        }

        public event Action OnLateUpdate;

        private void LateUpdate()
        {
            OnLateUpdate?.Invoke();
        }

        public event Action OnLog;

        [Button, UsedImplicitly]
        private void PrintAll()
        {
            OnLog?.Invoke();
        }
    }

    /// <summary>
    /// Sorts by descending priority because y is compared to x. For example, priorities 1 and 5
    /// order as 5 then 1.
    /// </summary>
    public class InteractableConsumersCompaper : IComparer<ConsumerInteracted>
    {
        public int Compare(ConsumerInteracted x, ConsumerInteracted y)
        {
            return y.priority.CompareTo(x.priority);
        }
    }

    /// <summary>
    /// Per-frame state of one key: isDown is true only on the frame a press starts, isPressed while
    /// the key is held, and isUp only on the frame the press ends.
    /// </summary>
    public struct KeyPress
    {
        public bool isDown;
        public bool isPressed;
        public bool isUp;

        public KeyPress(bool isDown, bool isPressed, bool isUp)
        {
            this.isDown = isDown;
            this.isPressed = isPressed;
            this.isUp = isUp;
        }

        /// <summary>
        /// Derives the edges from the current and previous held state. For example, wasPressed
        /// false and isPressed true give isDown true and isUp false; wasPressed true and isPressed
        /// false give isUp true.
        /// </summary>
        public KeyPress(bool isPressed, bool wasPressed)
        {
            this.isDown = !wasPressed && isPressed;
            this.isUp = wasPressed && !isPressed;
            this.isPressed = isPressed;
        }

        public override string ToString()
        {
            return isDown + " " + isPressed + " " + isUp;
        }
    }

    public class ReusableData : IEditableReusableData
    {
        /// <summary>
        /// Read once when the instance is constructed. If it is null, the VR pad never reports
        /// presses.
        /// </summary>
        BaseVRControllersInput vrInput = VRManagerShared.Instance.Controllers;

        public float deltaTime { get; private set; }
        public bool anyKeyDown { get; private set; }
        public bool anyInputFocused { get; private set; }
        /// <summary>
        /// Counts every trackable keyboard key held this frame. Strategy compares it with
        /// HotKeyConfig.pressedKeysCount.
        /// </summary>
        public int pressedKeysCount { get; private set; }

        private readonly IReadOnlyList<KeyCode> trackableKeys = GetTrackableKeys();
        /// <summary>
        /// Holds only keys with some activity this frame, so a missing key reads as a default
        /// KeyPress with all flags false.
        /// </summary>
        private readonly Dictionary<KeyCode, KeyPress> keyboard = new Dictionary<KeyCode, KeyPress>();

        /// <summary>
        /// anyKeyDown starts from Unity's Input.anyKeyDown. The Xbox, VR and browser sources are
        /// ORed in from their own refresh results, while the keyboard adds nothing beyond Unity's
        /// value.
        /// </summary>
        void IEditableReusableData.Refresh()
        {
            anyKeyDown = Input.anyKeyDown;
            RefreshCommonData();
            RefreshKeyboardData();
            anyKeyDown |= RefreshXboxData();
            anyKeyDown |= RefreshVRData();
            anyKeyDown |= RefreshBrowserKeyData();
        }

        private void RefreshCommonData()
        {
            deltaTime = Time.deltaTime;
            anyInputFocused = UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames;
        }

        #region AllData

        /// <summary>
        /// Clears the current press data of every source. The previous-frame flags of the Xbox and
        /// VR sources are kept, so edge detection on the next Refresh is unaffected.
        /// </summary>
        public void ConsumeAllData()
        {
            ClearKeyboardData();
            ClearXboxData();
            ClearVRData();
            ClearBrowserKeyData();
        }

        #endregion

        #region XBox
        
        private KeyPress xboxUp { get; set; }
        
        private KeyPress xboxDown { get; set; }
        
        /// <summary>
        /// Previous-frame held state. It survives clearing and consuming, so the next Refresh still
        /// detects edges correctly.
        /// </summary>
        private bool xboxWasPressedUp;
        
        private bool xboxWasPressedDown;

        private bool RefreshXboxData()
        {
            ClearXboxData();
            // Positive axis values mean up; the value is negated for down. The threshold is 0.01,
            // so a value of -0.5 marks down as held and leaves up unheld.
            float value = Input.GetAxis("360DpadY");
            xboxUp = GetKeyPress(value, xboxWasPressedUp);
            xboxDown = GetKeyPress(-value, xboxWasPressedDown);
            xboxWasPressedUp = xboxUp.isPressed;
            xboxWasPressedDown = xboxDown.isPressed;
            return xboxUp.isDown || xboxDown.isDown;
        }

        private void ClearXboxData()
        {
            xboxUp = new KeyPress();
            xboxDown = new KeyPress();
        }

        private KeyPress GetKeyPress(float value, bool wasPressed)
        {
            return new KeyPress(value > 0.01f, wasPressed);
        }

        /// <summary>
        /// Returns the current value and resets it. Any later caller in the same frame gets a
        /// default KeyPress.
        /// </summary>
        public KeyPress ConsumeXBoxUp()
        {
            KeyPress result = xboxUp;
            xboxUp = new KeyPress();
            return result;
        }

        public KeyPress ConsumeXBoxDown()
        {
            KeyPress result = xboxDown;
            xboxDown = new KeyPress();
            return result;
        }

        #endregion

        #region VR

        private KeyPress vrUp { get; set; }
        
        private KeyPress vrDown { get; set; }
        
        private bool vrWasPressedUp;
        
        private bool vrWasPressedDown;

        private bool RefreshVRData()
        {
            ClearVRData();
            // When there is no VR input or the right pad is not used for GUI scrolling, both
            // states stay default and the previous-frame flags become false.
            if (vrInput != null && vrInput.UseRightPadForGuiScroll)
            {
                vrUp = new KeyPress(vrInput.IsRightPadTop_Pressed(), vrWasPressedUp);
                vrDown = new KeyPress(vrInput.IsRightPadBottom_Pressed(), vrWasPressedDown);
            }

            vrWasPressedUp = vrUp.isPressed;
            vrWasPressedDown = vrDown.isPressed;
            return vrUp.isDown || vrDown.isDown;
        }

        private void ClearVRData()
        {
            vrUp = new KeyPress();
            vrDown = new KeyPress();
        }

        private KeyPress UpdateXboxValue(float value, bool wasPressed)
        {
            bool isPressed = value > 0.01f;
            bool isDown = !wasPressed && isPressed;
            bool isUp = wasPressed && !isPressed;

            return new KeyPress(isDown, isPressed, isUp);
        }

        public KeyPress ConsumeVRUp()
        {
            KeyPress result = vrUp;
            vrUp = new KeyPress();
            return result;
        }

        public KeyPress ConsumeVRDown()
        {
            KeyPress result = vrDown;
            vrDown = new KeyPress();
            return result;
        }

        #endregion

        #region Keyboard

        private void RefreshKeyboardData()
        {
            // Clears the dictionary and the count, then rebuilds both from live Unity state.
            ClearKeyboardData();
            foreach (KeyCode key in trackableKeys)
            {
                bool isPressed = Input.GetKey(key);
                if (isPressed)
                {
                    pressedKeysCount++;
                }
            }

            AccumulateKeysInput(trackableKeys);
        }

        private void ClearKeyboardData()
        {
            keyboard.Clear();
            pressedKeysCount = 0;
        }

        private void AccumulateKeysInput(IReadOnlyList<KeyCode> keys)
        {
            foreach (KeyCode key in keys)
            {
                bool isDown = Input.GetKeyDown(key);
                bool isPressed = Input.GetKey(key);
                bool isUp = Input.GetKeyUp(key);

                //Пропускаем если все значения false, т.к. по умолчанию и так false
                if (!(isDown || isPressed || isUp))
                {
                    continue;
                }

                KeyPress keyPress = new KeyPress(
                    isDown,
                    isPressed,
                    isUp
                );
                keyboard[key] = keyPress;
            }
        }

        /// <summary>
        /// Removes the entry even when the key is only held or released. A key consumed here is
        /// gone for every other reader this frame, and the method returns true only for a down
        /// edge.
        /// </summary>
        public bool ConsumeKeyDown(KeyCode key)
        {
            if (ConsumeKey(key, out KeyPress value) && value.isDown)
            {
                return true;
            }

            return false;
        }

        public bool IsKeyDown(KeyCode key)
        {
            if (GetKeyData(key, out KeyPress value) && value.isDown)
            {
                return true;
            }
            return false;
        }

        public bool IsKeyPressed(KeyCode key)
        {
            if (GetKeyData(key, out KeyPress value) && value.isPressed)
            {
                return true;
            }
            return false;
        }

        public KeyPress ConsumeKey(KeyCode key)
        {
            ConsumeKey(key, out KeyPress result);
            return result;
        }

        /// <summary>
        /// Returns false and a default value when the key has no entry, and leaves the dictionary
        /// unchanged in that case.
        /// </summary>
        public bool ConsumeKey(KeyCode key, out KeyPress value)
        {
            if (GetKeyData(key, out value))
            {
                keyboard.Remove(key);
                return true;
            }

            return false;
        }

        public KeyPress GetKeyData(KeyCode key)
        {
            GetKeyData(key, out KeyPress value);
            return value;
        }

        public bool GetKeyData(KeyCode key, out KeyPress value)
        {
            if (keyboard.TryGetValue(key, out value))
            {
                return true;
            }

            value = new KeyPress();
            return false;
        }

        private static IReadOnlyList<KeyCode> GetTrackableKeys()
        {
            // All KeyCode values, minus names containing Joystick or Mouse. That is why Mouse3 and
            // Mouse4 are read directly in RefreshBrowserKeyData rather than through the
            // dictionary.
            List<KeyCode> result = EnumUtil.GetValues<KeyCode>().ToList();
            //Убираем мусорные ключи и дубликаты 
            result.RemoveAll(ContainsJoistickOrMouse);
            RemoveDuplicates(result);
            return result;
        }

        /// <summary>
        /// Enum members that share an integer value would otherwise be polled twice. Scanning
        /// backwards keeps the last occurrence: for [A, B, A2] with A2 equal to A, the result is
        /// [B, A2].
        /// </summary>
        private static void RemoveDuplicates(List<KeyCode> keys)
        {
            HashSet<int> unique = new HashSet<int>();
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                if (unique.Contains((int) keys[i]))
                {
                    keys.RemoveAt(i);
                }
                else
                {
                    unique.Add((int) keys[i]);
                }
            }
        }

        private static bool ContainsJoistickOrMouse(KeyCode key)
        {
            string keyStr = key.ToString();
            return keyStr.Contains("Joystick") || keyStr.Contains("Mouse");
        }

        /// <summary>
        /// AllModifiersPressed treats LeftControl, LeftShift and LeftAlt in a hotkey as any key of
        /// the matching group below.
        /// </summary>
        private static readonly List<KeyCode> CTRL_ALTERNATIVES = new List<KeyCode>()
            {KeyCode.LeftControl, KeyCode.RightControl};

        private static readonly List<KeyCode> SHIFT_ALTERNATIVES = new List<KeyCode>()
            {KeyCode.RightShift, KeyCode.LeftShift};

        private static readonly List<KeyCode> ALT_ALTERNATIVES = new List<KeyCode>()
            {KeyCode.AltGr, KeyCode.LeftAlt, KeyCode.RightAlt};

        public bool AnyShiftPressed()
        {
            return SHIFT_ALTERNATIVES.Exists((alternative) => IsKeyPressed(alternative));
        }

        public bool AnyCtrlPressed()
        {
            return CTRL_ALTERNATIVES.Exists((alternative) => IsKeyPressed(alternative));
        }

        public bool AnyAltPressed()
        {
            return ALT_ALTERNATIVES.Exists((alternative) => IsKeyPressed(alternative));
        }

        #endregion

        #region Windows

        public KeyPress ConsumeBrowserBack()
        {
            KeyPress result = browserBack;
            browserBack = new KeyPress();
            return result;
        }

        public KeyPress ConsumeBrowserForward()
        {
            KeyPress result = browserForward;
            browserForward = new KeyPress();
            return result;
        }
        private KeyPress browserBack;
        private KeyPress browserForward;

        /// <summary>
        /// Merges the Mouse3/Mouse4 buttons with the Windows browser virtual keys into one back
        /// press and one forward press. The Windows keys are polled only while the application has
        /// focus.
        /// </summary>
        private bool RefreshBrowserKeyData()
        {
            KeyPress browser_back_horizontal_mouse = new KeyPress(
                Input.GetKeyDown(KeyCode.Mouse3),
                Input.GetKey(KeyCode.Mouse3),
                Input.GetKeyUp(KeyCode.Mouse3));
            KeyPress browser_forward_horizontal_mouse = new KeyPress(
                Input.GetKeyDown(KeyCode.Mouse4),
                Input.GetKey(KeyCode.Mouse4),
                Input.GetKeyUp(KeyCode.Mouse4));
            KeyPress browser_back_windows = default;
            KeyPress browser_forward_windows = default;
            if (Application.isFocused)
            {
                browser_back_windows = VirtualKeyCodeChecker.GetVirtualKeyPress(VKCode.VK_BROWSER_BACK);
                browser_forward_windows = VirtualKeyCodeChecker.GetVirtualKeyPress(VKCode.VK_BROWSER_FORWARD);
            }

            //Клавиша назад
            bool back_pressed_now = browser_back_horizontal_mouse.isPressed || browser_back_windows.isPressed;
            // This flag is passed as wasPressed so that KeyPress derives the edges. If the key is
            // held and some source reported a down edge, the flag is false, which gives isDown. If
            // the key is not held and some source reported an up edge, the flag is true, which
            // gives isUp. If the key is held with no down edge, the flag is true, so only
            // isPressed is set.
            bool back_pressed_now_up_event =
                !back_pressed_now && (browser_back_horizontal_mouse.isUp || browser_back_windows.isUp)
                || back_pressed_now && !browser_back_horizontal_mouse.isDown && !browser_back_windows.isDown;
            browserBack = new KeyPress(back_pressed_now, back_pressed_now_up_event);
            
            //Клавиша вперед
            bool forward_pressed_now = browser_forward_horizontal_mouse.isPressed || browser_forward_windows.isPressed;
            bool forward_pressed_now_up_event =
                !forward_pressed_now && (browser_forward_horizontal_mouse.isUp || browser_forward_windows.isUp)
                || forward_pressed_now && !browser_forward_horizontal_mouse.isDown && !browser_forward_windows.isDown;
            browserForward = new KeyPress(forward_pressed_now, forward_pressed_now_up_event);
            
            // The return value counts only new presses, which feeds anyKeyDown in Refresh.
            return browserBack.isDown || browserForward.isDown;
        }

        private void ClearBrowserKeyData()
        {
            browserBack = new KeyPress();
            browserForward = new KeyPress();
        }

        #endregion
    }

    /// <summary>
    /// Runs triggers against the frame's input. Triggers are processed in enumeration order, so
    /// keys consumed by an earlier trigger are unavailable to later ones.
    /// </summary>
    public static class Strategy
    {
        public static void Consume(IReusableData inputData, IEnumerable<TriggerData> triggers)
        {
            if (triggers == null)
            {
                return;
            }

            foreach (TriggerData val in triggers)
            {
                bool conditionsCalculated = false;
                bool additionalConditionsPositive = false;

                // The first hotkey of the trigger that matches decides which key is consumed.
                int triggeredKeyIndex = val.hotkeys.FindIndex(item => IsTriggered(inputData, item));

                bool isTriggered = triggeredKeyIndex >= 0;

                if (!isTriggered)
                {
                    continue;
                }

                if (!conditionsCalculated)
                {
                    // Additional conditions are evaluated only after a hotkey matched. A null
                    // condition counts as satisfied.
                    additionalConditionsPositive =
                        val.additionalConditions == null || val.additionalConditions.Invoke();
                    conditionsCalculated = true;
                }

                if (additionalConditionsPositive)
                {
                    HotKeyConfig activatedKey = val.hotkeys[triggeredKeyIndex];
                    // A non-continuous Return hotkey also matches KeypadEnter. If Return itself is
                    // not down, the match came from KeypadEnter, so that key is consumed instead.
                    bool viaKeypadEnter = activatedKey.downKey == KeyCode.Return &&
                                          !activatedKey.config.continious &&
                                          !inputData.IsKeyDown(KeyCode.Return);
                    inputData.ConsumeKey(viaKeypadEnter ? KeyCode.KeypadEnter : activatedKey.downKey);
                    if (activatedKey.config.consumeAllIfTriggered)
                    {
                        // Runs after the single-key consume and before the callback. Every later
                        // trigger in this loop then sees no keyboard data.
                        inputData.ConsumeAllData();
                    }

                    val.callback?.Invoke();
                }
            }
        }

        private static bool IsTriggered(IReusableData inputData, HotKeyConfig keyData)
        {
            // The checks run in order: the main key, then the focused-field block, then the exact
            // count, then the modifiers. The first failure rejects the hotkey.
            if (!IsMainKey(inputData, keyData.downKey, keyData.config.continious))
            {
                return false;
            }

            //Выходим из метода если какое-то поле ввода имеет фокус
            if (!keyData.config.avaliableWhenFocusedField && inputData.anyInputFocused)
            {
                return false;
            }

            //Количество нажатых клавиш должно совпадать с количеством требуемых нажатий
            if (keyData.config.onlyWhenPressedCountEqualsTotal &&
                inputData.pressedKeysCount != keyData.pressedKeysCount)
            {
                return false;
            }

            return AllModifiersPressed(inputData, keyData.pressedModifiers);
        }

        private static bool IsMainKey(IReusableData inputData, KeyCode downKey, bool allowContinious)
        {
            if (allowContinious)
            {
                return inputData.IsKeyDown(downKey) || inputData.IsKeyPressed(downKey);
            }

            // A non-continuous hotkey needs a down edge. Return additionally accepts a KeypadEnter
            // down edge.
            return inputData.IsKeyDown(downKey) || downKey == KeyCode.Return && inputData.IsKeyDown(KeyCode.KeypadEnter);
        }

        private static bool AllModifiersPressed(IReusableData inputData, IReadOnlyList<KeyCode> pressedModifiers)
        {
            // Every listed modifier must be held, and an empty list passes. The left-hand Ctrl,
            // Shift and Alt codes also accept their right-hand or AltGr alternatives.
            foreach (KeyCode modifier in pressedModifiers)
            {
                bool modifierPressed = false;
                if (modifier == KeyCode.LeftControl)
                {
                    modifierPressed = inputData.AnyCtrlPressed();
                }
                else if (modifier == KeyCode.LeftShift)
                {
                    modifierPressed = inputData.AnyShiftPressed();
                }
                else if (modifier == KeyCode.LeftAlt)
                {
                    modifierPressed = inputData.AnyAltPressed();
                }
                else
                {
                    modifierPressed = inputData.IsKeyPressed(modifier);
                }

                //Если не нажат какой-либо модификатор, выходим из цикла
                if (!modifierPressed)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// A named action fired when any one of its hotkeys matches and the optional condition returns
    /// true.
    /// </summary>
    public class TriggerData
    {
        public readonly string name;
        public readonly Action callback;
        public readonly List<HotKeyConfig> hotkeys;

        public readonly Func<bool> additionalConditions;

        /// <summary>
        /// The (Func&lt;bool&gt;)null casts select the overloads that take additionalConditions,
        /// avoiding ambiguity with the params overload.
        /// </summary>
        public TriggerData(string name, Action callback, KeyCode downKey)
            : this(name, callback, (Func<bool>)null, new HotKeyConfig(downKey))
        {
        }

        public TriggerData(string name, Action callback, HotKeyConfig key)
            : this(name, callback, (Func<bool>)null, key)
        {
        }

        public TriggerData(string name, Action callback, params HotKeyConfig[] keyAndModifiersParams)
            : this(name, callback, (Func<bool>)null, keyAndModifiersParams)
        {
        }

        public TriggerData(string name, Action callback, Func<bool> additionalConditions, KeyCode downKey)
            : this(name, callback, additionalConditions, new HotKeyConfig(downKey))
        {
        }

        public TriggerData(string name, Action callback, Func<bool> additionalConditions, HotKeyConfig key)
            : this(name, callback, additionalConditions)
        {
            hotkeys.Add(key);
            ValidateFields();
        }

        public TriggerData(string name, Action callback, Func<bool> additionalConditions = null,
            params HotKeyConfig[] keyAndModifiersParams)
            : this(name, callback, additionalConditions)
        {
            hotkeys.AddRange(keyAndModifiersParams);
            ValidateFields();
        }

        /// <summary>
        /// Every public constructor chains here first, so hotkeys always exists before keys are
        /// added.
        /// </summary>
        private TriggerData(string name, Action callback, Func<bool> additionalConditions)
        {
            this.name = name;
            this.callback = callback;
            this.hotkeys = new List<HotKeyConfig>();
            this.additionalConditions = additionalConditions;
        }

        /// <summary>
        /// Problems are only logged. The trigger is still created, and with no hotkeys it can never
        /// fire.
        /// </summary>
        private void ValidateFields()
        {
            if (callback == null)
            {
                Debug.LogError($"KeyTriggerData callback == null, unexpected");
            }

            if (hotkeys.Count < 1)
            {
                Debug.LogError($"KeyTriggerData hotkeys is empty, unexpected");
            }
        }
    }
}
