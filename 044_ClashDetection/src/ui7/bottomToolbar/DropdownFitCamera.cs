/*
 * Dropdown of camera presets: home, go to center, zoom to fit, and a configurable list of buttons
 * that each carry a Vector3. Init wires each element's click to a handler that raises the matching
 * public event and then closes the dropdown. It also gathers TriggerData hotkey entries into
 * buttonTriggers, which GetHotkeys hands back to the owner. Until Init runs, GetHotkeys returns an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppProfiler;
using aux;
using input2;
using ui6;
using UnityEngine;

namespace ui7.bottomToolbar
{
    public class DropdownFitCamera : DropdownWithCanvas
    {
        [SerializeField]
        private DropdownElement buttonHomeElement;

        [SerializeField]
        private DropdownElement buttonGoToCenterElement;

        [SerializeField]
        private DropdownElement buttonZoomToFitElement;

        [SerializeField]
        private List<ButtonConfig> buttons;

        /// <summary>
        /// Filled by Init in order: the home trigger, the zoom-to-fit trigger, then one or two
        /// entries per ButtonConfig.
        /// </summary>
        private readonly List<TriggerData> buttonTriggers = new List<TriggerData>();

        public event Action OnHomeClicked;
        public event Action OnGoToCenterClicked;
        public event Action OnZoomToFitClicked;
        public event Action<Vector3> OnFitCameraClicked;

        public void Init(TriggerData homeTriggerData)
        {
            // Only the first of the home trigger's hotkeys is shown in the tooltip.
            string hotkeyTooltip = UIHelperShared.GetHotKeyTooltip(homeTriggerData.hotkeys.FirstOrDefault());
            buttonHomeElement.SetKeyTip(hotkeyTooltip);
            buttonHomeElement.OnClick += HomeClickHanler;
            buttonTriggers.Add(homeTriggerData);

            // Zoom to fit gets a hotkey built from F with LeftControl; the same config feeds both
            // the tooltip and the trigger.
            HotKeyConfig zoomToFitHotkey = new HotKeyConfig(KeyCode.F, new[] { KeyCode.LeftControl });
            hotkeyTooltip = UIHelperShared.GetHotKeyTooltip(zoomToFitHotkey);

            buttonZoomToFitElement.SetKeyTip(hotkeyTooltip);
            buttonZoomToFitElement.OnClick += ZoomToFitClickHandler;
            // The trigger is available only while a SceneBuilder instance exists.
            buttonTriggers.Add(new TriggerData(
                "Zoom to fit",
                ZoomToFitClickHandler,
                () => SceneBuilder.Instance != null,
                zoomToFitHotkey)
                );

            // Go to center gets no key tip and no trigger entry, so it has no hotkey.
            buttonGoToCenterElement.OnClick += GoToCenterClickHandler;

            // Each configured button appends its own triggers to buttonTriggers and reports clicks
            // with its Vector3 through ItemClickHandler.
            foreach (ButtonConfig buttonConfig in buttons)
            {
                buttonConfig.Init(ItemClickHandler, buttonTriggers);
            }
        }

        public void Open()
        {
            Expanded = true;
        }

        public void Close()
        {
            Expanded = false;
        }

        public IEnumerable<TriggerData> GetHotkeys()
        {
            return buttonTriggers;
        }

        private void ItemClickHandler(Vector3 value)
        {
            OnFitCameraClicked?.Invoke(value);
            Close();
        }

        private void HomeClickHanler()
        {
            OnHomeClicked?.Invoke();
            Close();
        }

        private void GoToCenterClickHandler()
        {
            OnGoToCenterClicked?.Invoke();
            Close();
        }

        private void ZoomToFitClickHandler()
        {
            OnZoomToFitClicked?.Invoke();
            Close();
        }

        /// <summary>
        /// Serialized settings for one preset button. Key1 and Key2 are optional hotkeys, and
        /// KeyCode.None leaves a slot empty.
        /// </summary>
        [Serializable]
        private class ButtonConfig
        {
            public KeyCode Key1;
            public KeyCode Key2;
            public DropdownElement Button;
            public Vector3 Value;
            public string KeyNumber;

            private Action handler;
            private HotKeyConfig hotKeyConfig1;
            private HotKeyConfig hotKeyConfig2;

            private static HotKeyConfig CreateHotkeyConfig(KeyCode key)
            {
                // Each key is paired with LeftControl; KeyCode.None yields null, which later skips
                // that slot.
                return key == KeyCode.None ? null : new HotKeyConfig(key, new[] { KeyCode.LeftControl });
            }

            public void Init(Action<Vector3> clickHandler, IList<TriggerData> buttonTriggers)
            {
                // The lambda reads Value when invoked, not when Init runs, so changes to Value
                // after Init are still reported.
                handler = () => clickHandler?.Invoke(Value);
                hotKeyConfig1 = CreateHotkeyConfig(Key1);
                hotKeyConfig2 = CreateHotkeyConfig(Key2);

                // Only Key1 shows in the tooltip; Key2 still works as a hotkey.
                if (hotKeyConfig1 != null)
                {
                    string hotkeyTooltip = UIHelperShared.GetHotKeyTooltip(hotKeyConfig1);
                    Button.SetKeyTip(hotkeyTooltip);
                }

                Button.OnClick += handler;

                // For example, Key1 = Alpha1 and Key2 = None adds exactly one trigger; both None
                // adds nothing.
                foreach (TriggerData data in GetHotkeys())
                {
                    buttonTriggers.Add(data);
                }
            }

            private IEnumerable<TriggerData> GetHotkeys()
            {
                // handler is null only before Init, so no triggers are produced without a click
                // handler.
                if (handler == null)
                {
                    yield break;
                }

                if (hotKeyConfig1 != null)
                {
                    yield return CreateTriggerDataWithHotkeyConfig(hotKeyConfig1);
                }

                if (hotKeyConfig2 != null)
                {
                    yield return CreateTriggerDataWithHotkeyConfig(hotKeyConfig2);
                }
            }

            private TriggerData CreateTriggerDataWithHotkeyConfig(HotKeyConfig hotKeyConfig)
            {
                // The trigger is named after the button's GameObject, and like zoom to fit it
                // needs a SceneBuilder instance.
                return new TriggerData(Button.name, handler, () => SceneBuilder.Instance != null, hotKeyConfig);
            }
        }
    }
}
