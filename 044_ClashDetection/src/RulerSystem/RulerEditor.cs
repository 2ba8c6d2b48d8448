/*
 * Coordinates the ruler tool by turning the mode selector's choices into one active strategy
 * instance and binding it to input, the text label, the XYZ delta panel, the mode switch buttons
 * and the color selector. Every strategy change goes through the CurrentStrategy setter, which
 * deactivates the old instance before activating the new one. Instance, color and unit-setting
 * changes all end in CurrentInstanceOnChanged, which redraws the displays. The chosen color index
 * persists in PlayerPrefs.
 */
using System;
using aux;
using Localization;
using settings;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UserText = aux.UserText;

using Debug = UnityEngine.Debug;

namespace RulerSystem
{
    public sealed class RulerEditor : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the color index, read in Awake and written on each color change.
        /// </summary>
        const string ColorSaveString = "RulerColorSaveString";

        /// <summary>
        /// Strategy used at the next activation; it keeps the last chosen mode while the ruler is
        /// off and starts as the inspector value.
        /// </summary>
        [SerializeField]
        RulerStrategy lastStrategy;

        [SerializeField]
        RulerStrategyMotion strategyMotion;

        [SerializeField, Space]
        RulerProgressGUI progressGUI;

        [SerializeField]
        RulerText rulerText;

        [SerializeField]
        UIRulerXYZ rulerDelta;

        [SerializeField, Space]
        RulerModeSelector rulerModeSelector;

        [SerializeField]
        ColorSelectorBase colorSelector;

        /// <summary>
        /// Drives an optional mode switch button and an optional tip for instances whose modes are
        /// of enum type T; either part may be left unassigned and is then skipped.
        /// </summary>
        [Serializable]
        abstract class SubModeButton<T>
            where T : struct, Enum
        {
            protected abstract string GetTipLocalization();

            [SerializeField]
            Button tooltipButton = null;
            [SerializeField]
            NotificationTip5 modeTip = null;

            [SerializeField]
            public GameObject modeBtnContainer = null;
            [SerializeField]
            public Button modeBtn = null;
            [SerializeField]
            public Text modeBtnText = null;

            public abstract string TipPrefsKey { get; }

            bool hasTip;
            bool hasBtn;

            RulerStrategy.IInstanceWithModes<T> modeStrategy;

            /// <summary>
            /// Must run once before Activate. A button click advances the bound instance to its
            /// next mode and does nothing while no instance is bound.
            /// </summary>
            public void Init()
            {
                hasTip = modeTip != null;
                hasBtn = modeBtnContainer != null;

                if (hasBtn)
                {
                    modeBtn.onClick.AddListener(() => { modeStrategy?.SwitchToNextMode(); });
                }

                if (hasTip)
                {
                    modeTip.Init(TipPrefsKey, GetTipLocalization, true);
                }

                if (hasTip && tooltipButton != null)
                {
                    tooltipButton.onClick.AddListener(() => { modeTip.Show(); });
                }
            }

            /// <summary>
            /// Binding while another instance is still bound logs an error and unbinds the old one
            /// first, so the button never listens to two instances. The button text is filled at
            /// once and then follows each CurrentMode change.
            /// </summary>
            public void Activate(RulerStrategy.IInstanceWithModes<T> mode)
            {
                if (modeStrategy != null)
                {
                    Debug.LogError("This SubModeButton is still active, don't forget to use Deactivate");
                    Deactivate();
                }

                modeStrategy = mode;

                if (hasTip)
                {
                    modeTip.ShowIfNotRemembered();
                }

                if (hasBtn)
                {
                    modeStrategy.CurrentMode.OnChanged += RefreshModeBtnText;
                    RefreshModeBtnText(modeStrategy.CurrentMode.Value);
                    modeBtnContainer.SetActive(true);
                }
            }

            /// <summary>
            /// When a button is assigned this reads the bound instance, so it must follow an
            /// Activate.
            /// </summary>
            public void Deactivate()
            {
                if (hasBtn)
                {
                    modeBtnContainer.SetActive(false);
                    modeStrategy.CurrentMode.OnChanged -= RefreshModeBtnText;
                }

                modeStrategy = null;
            }

            void RefreshModeBtnText(T mode)
            {
                modeBtnText.text = modeStrategy.GetModeName(mode);
            }
        }

        [Serializable]
        class SlopeSubModeButton : SubModeButton<SlopeRulerStrategy.SlopeMode>
        {
            public override string TipPrefsKey => "slope_tipSaveKey"; 

            protected override string GetTipLocalization()
            {
                // {0} and {1} wrap the highlighted words in yellow rich-text color tags.
                return string.Format(
                    UserText.GetLocalizedString("Use this switch to turn {0}pipe slope{1} or regular slope modes."),
                    "<color=yellow>",
                    "</color>");
            }
        }

        [Serializable]
        class StandardSubModeButton : SubModeButton<StandardRulerStrategy.SubMode>
        {
            public override string TipPrefsKey => "snapPerpendicular_tipSaveKey";

            protected override string GetTipLocalization()
            {
                // {2} and {3} repeat the yellow tags for the second highlight, and {4} is the line
                // break between the two sentences.
                string result = string.Format(
                    UserText.GetLocalizedString("To measure {2}perpendicular{3} to the surface, drag {0}middle handle{1} on it.{4}Use this switch to turn {2}parallel{3} or regular modes."),
                    "<color=yellow>",
                    "</color>",
                    "<color=yellow>",
                    "</color>",
                    "\n");
                // Standalone builds append a localized hint naming the left Control modifier.
                if (RuntimePropertiesShared.IsStandalone.Value)
                {
                    string controlButtonL = string.Format(UserText.GetLocalizedString("RulerEditor.ModeHintMessage"), UIHelperShared.LocalizeModifier(KeyCode.LeftControl));
                    result = $"{result}\n\n{controlButtonL}";
                }

                return result;
            }
        }

        [SerializeField, Space]
        SlopeSubModeButton slopeSubMode;

        [SerializeField, FormerlySerializedAs("nearestSubMode")]
        StandardSubModeButton standardSubMode;


        /// <summary>
        /// The bound instance, or null while the ruler is inactive.
        /// </summary>
        RulerStrategy.IInstance currentInstance;
        public bool IsDragging => strategyMotion.IsDragging;

        RulerStrategy CurrentStrategy
        {
            // Deactivating first yields the old instance's last position. Switching to a different
            // strategy hands that position to the new instance, while choosing the same strategy
            // again, as the new-ruler button does, drops it so the ruler starts over.
            set
            {
                var prevPositions = DeactivateCurrentInstance();
                if (lastStrategy == value)
                {
                    prevPositions = null;
                }

                lastStrategy = value;
                currentInstance = lastStrategy.GetInstance();
                ActivateCurrentInstance(prevPositions);
                DisableScreenshot.Call();
            }
        }

        /// <summary>
        /// SetMode runs before ModeChangedEvent is subscribed, so selecting the initial button does
        /// not activate a strategy yet; that waits for SetActive(true). The color index defaults to
        /// 0 when none was saved.
        /// </summary>
        private void Awake()
        {
            standardSubMode.Init();
            slopeSubMode.Init();
            rulerModeSelector.SetMode(lastStrategy);
            rulerModeSelector.ModeChangedEvent += mode => { CurrentStrategy = mode; };
            rulerModeSelector.NewRulerEvent += () => { CurrentStrategy = lastStrategy; };
            colorSelector.ColorNum = PlayerPrefs.GetInt(ColorSaveString, 0);
            colorSelector.ColorChangeEvent += newColor =>
            {
                PlayerPrefs.SetInt(ColorSaveString, colorSelector.ColorNum);
                currentInstance?.SetViewColor(ref newColor);
                DisableScreenshot.Call();
            };

            // Unit changes alter the displayed text without changing the instance, so they force a
            // redraw.
            var settings = SettingsServiceBase.Instance.CurrentSettings;
            settings.LinearUnits.OnChanged += _ => { ForceRefresh(); };
            settings.SlopeUnitsChanged += _ => { ForceRefresh(); };
        }

        public void SetActive(bool state)
        {
            if (state)
            {
                Activate();
            }
            else
            {
                Deactivate();
            }
        }

        /// <summary>
        /// The setter passes no previous position here, because either no instance is bound or the
        /// strategy is unchanged.
        /// </summary>
        void Activate()
        {
            gameObject.SetActive(true);
            CurrentStrategy = lastStrategy;
            RulerAnalytics.StartRulerUsage();
        }

        /// <summary>
        /// Clearing currentInstance turns a later ForceRefresh into a no-op and stops color changes
        /// from reaching the old instance.
        /// </summary>
        void Deactivate()
        {
            DeactivateCurrentInstance();
            currentInstance = null;
            gameObject.SetActive(false);
            RulerAnalytics.FinishRulerUsage();
        }

        /// <summary>
        /// The mode button or progress display is bound before the instance activates. The instance
        /// then gets its saved position and the current color, and OnChanged is hooked twice: once
        /// for the display and once for usage analytics. The direct CurrentInstanceOnChanged call
        /// syncs the display before any change event arrives, and input is enabled last.
        /// </summary>
        void ActivateCurrentInstance(RulerStrategy.SavedPosition? prevPositions)
        {
            if (currentInstance == null)
            {
                return;
            }

            switch (currentInstance)
            {
                case StandardRulerStrategy.Instance standardInstance:
                    standardSubMode.Activate(standardInstance);
                    break;
                case SlopeRulerStrategy.Instance slopeInstance:
                    slopeSubMode.Activate(slopeInstance);
                    break;
                case MinDistanceRulerStrategy.Instance minDistanceInstance:
                    minDistanceInstance.AttachProgressGui(progressGUI);
                    break;
            }

            currentInstance.Activate(prevPositions);
            var color = colorSelector.CurrentColor;
            currentInstance.SetViewColor(ref color);
            currentInstance.OnChanged += CurrentInstanceOnChanged;
            currentInstance.OnChanged += SendRulerUsage;

            CurrentInstanceOnChanged();

            strategyMotion.ActivateMotion(currentInstance);
            rulerText.Activate();
            DisableScreenshot.Call();
        }

        /// <summary>
        /// Returns null when nothing is bound. Otherwise it releases the mode button, the instance,
        /// the input and both displays, then returns the instance's LastPosition, read after its
        /// Deactivate.
        /// </summary>
        RulerStrategy.SavedPosition? DeactivateCurrentInstance()
        {
            if (currentInstance == null)
            {
                return null;
            }

            switch (currentInstance)
            {
                case StandardRulerStrategy.Instance standardInstance:
                    standardSubMode.Deactivate();
                    break;
                case SlopeRulerStrategy.Instance slopeInstance:
                    slopeSubMode.Deactivate();
                    break;
            }

            currentInstance.Deactivate();
            strategyMotion.DeactivateMotion();
            rulerText.Deactivate();
            rulerDelta.Deactivate();
            return currentInstance.LastPosition;
        }

        /// <summary>
        /// Settings events can fire while the ruler is inactive, hence the null check.
        /// </summary>
        void ForceRefresh()
        {
            if (currentInstance != null)
                CurrentInstanceOnChanged();
        }

        /// <summary>
        /// Each display is shown only when the instance yields a value for it. For example, an
        /// instance that returns no delta hides the XYZ panel while its text label can still show.
        /// </summary>
        void CurrentInstanceOnChanged()
        {
            if (currentInstance.TryGetDelta(out var dX, out var dY, out var dZ))
            {
                rulerDelta.SetXYZ(dX, dY, dZ);
                rulerDelta.IsVisible = true;
            }
            else
            {
                rulerDelta.IsVisible = false;
            }

            if (currentInstance.TryGetTextResult(out Vector3 position, out string text))
            {
                rulerText.SetData(text, position);
                rulerText.IsVisible = true;
            }
            else
            {
                rulerText.IsVisible = false;
            }

            DisableScreenshot.Call();
        }

        void SendRulerUsage()
        {
            RulerAnalytics.StrategyUsed(currentInstance.Strategy);
        }
    }
}
