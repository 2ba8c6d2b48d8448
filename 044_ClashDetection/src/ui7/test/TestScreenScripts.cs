/*
 * Wires up a demo screen of UI7 controls. Awake initializes each serialized test panel, then
 * collects the InteractableBehaviours under the screen so one checkbox can disable them all. Each
 * nested class links its controls through events. Toggles show their matching tabs, and dropdown
 * buttons open and close their lists. Two toggles rebuild a slider's range, and a style dropdown
 * applies alert styles to a toast and an alert.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.test
{
    public class TestScreenScripts : MonoBehaviour
    {
        [SerializeField] private ToastColorDropdown toastColorDropdown;
        [SerializeField] private TabsTest tabsTest;
        [SerializeField] private TabsTest tabsVerticalTest;
        [SerializeField] private TabsTest switcherTest;
        [SerializeField] private DropdownTest dropdownTest;
        [SerializeField] private SliderTest sliderTest;
        [SerializeField] private Checkbox7 checkboxDisableAll;

        private InteractableBehaviour[] interactableBehaviours;

        private void Awake()
        {
            toastColorDropdown.Init();
            tabsTest.Init();
            tabsVerticalTest.Init();
            switcherTest.Init();
            dropdownTest.Init();
            sliderTest.Init();

            // GetComponentsInChildren skips inactive objects by default. Hiding the checkbox
            // during the search leaves its own behaviours out, so it cannot disable itself.
            checkboxDisableAll.gameObject.SetActive(false);
            interactableBehaviours = GetComponentsInChildren<InteractableBehaviour>();
            checkboxDisableAll.gameObject.SetActive(true);
            
            checkboxDisableAll.CheckedChanged += value =>
            {
                foreach (var behaviour in interactableBehaviours)
                {
                    // Checked means disabled, hence the inversion.
                    behaviour.SetInteractable(!value);
                }
            };
        }

        [System.Serializable]
        private class TabsTest
        {
            [SerializeField] private ToggleButton7Group group;
            [SerializeField] private ToggleButton7[] toggleButtons;
            [SerializeField] private GameObject[] tabs;

            public void Init()
            {
                // tabs must have at least as many entries as toggleButtons, since the two are
                // paired by index.
                for (int i = 0; i < toggleButtons.Length; i++)
                {
                    RegisterToggle(toggleButtons[i], tabs[i]);
                }
                
                // Needs at least one toggle; the first one is toggled through the group as the
                // starting tab.
                group.Toggle(toggleButtons[0]);
            }

            private void RegisterToggle(ToggleButton7 toggleBtn, GameObject tab)
            {
                System.Action<bool> showTab = isToggled => tab.SetActive(isToggled);
                toggleBtn.OnIsToggledChanged += showTab;
                // Called once, so each tab matches its toggle's current state before any change
                // event fires.
                showTab(toggleBtn.IsToggled);
            }
        }

        [System.Serializable]
        private class DropdownTest
        {
            [SerializeField] private DropdownToggle7 dropdownButton;
            [SerializeField] private ContextMenuDropdownList7 dropdown;

            public void Init()
            {
                // Two entries whose actions do nothing, enough to open, fill and close the list.
                List<ContextMenuDropdownListElement7Options> options = new List<ContextMenuDropdownListElement7Options>()
                {
                    new ContextMenuDropdownListElement7Options()
                    {
                        Caption = "Test 1",
                        Action = () => { },
                        IsInteractible = true
                    },
                    new ContextMenuDropdownListElement7Options()
                    {
                        Caption = "Test 2",
                        Action = () => { },
                        IsInteractible = true
                    }
                };
                
                dropdown.SetOptions(options);

                // The button flips the list, and the list reports every change back to the button,
                // so the two stay in step whichever side changes the state.
                dropdownButton.Clicked += () => dropdown.SetExpanded(!dropdown.IsExpanded);
                dropdown.ExpandedChanged += (value) =>
                {
                    dropdownButton.SetExpanded(value, false);
                };
                dropdown.AddClickArea(dropdownButton.ToggleAreaRectTransform);
            }
        }

        [System.Serializable]
        private class SliderTest
        {
            [SerializeField] private Slider7 slider;
            [SerializeField] private Text sliderValue;
            [SerializeField] private ToggleButton7 sectionsToggle;
            [SerializeField] private ToggleButton7 x2Toggle;

            private const Slider7.eValueType _valueType = Slider7.eValueType.Float;
            private const float _minValue = 0;
            private const float _maxValue = 100;
            private const int _steps = 10;
            
            public void Init()
            {
                // The slider is rebuilt only when a toggle changes; until then it keeps its
                // inspector setup.
                sectionsToggle.OnIsToggledChanged += (value) => RefreshSlider();
                x2Toggle.OnIsToggledChanged += (value) => RefreshSlider();
                slider.OnValueChanged += (value) => sliderValue.text = value.ToString();
            }
            
            private void RefreshSlider()
            {
                // The x2 toggle raises the maximum from 100 to 200. With sections on, the slider
                // gets 10 steps, otherwise 0.
                float max = x2Toggle.IsToggled ? 200 : _maxValue;
                int steps = sectionsToggle.IsToggled ? _steps : 0;

                // The current value is passed in, so it carries over into the new range.
                slider.RefreshSliderValues(Slider7.eValueType.Float, slider.Value, _minValue, max, steps);
            }
        }

        [System.Serializable]
        private class ToastColorDropdown
        {
            [SerializeField] private DropdownToggle7 dropdownButton;
            [SerializeField] private ContextMenuDropdownList7 dropdown;
            [SerializeField] private Toast7 toast;
            [SerializeField] private Alert7 alert;

            public void Init()
            {
                InitContextMenu();
                
                dropdownButton.Clicked += () => dropdown.SetExpanded(!dropdown.IsExpanded);
                dropdown.ExpandedChanged += (value) =>
                {
                    dropdownButton.SetExpanded(value, false);
                };
                dropdown.AddClickArea(dropdownButton.ToggleAreaRectTransform);
                
                // Info is applied at start, so the button text, the toast and the alert begin in
                // step.
                SetStyle(AlertStyle.Info);
            }

            private void InitContextMenu()
            {
                var options = new List<ContextMenuDropdownListElement7Options>();

                // Captions come from the enum names, and each option's action applies its own
                // style.
                AddToOption(options, AlertStyle.Info);
                AddToOption(options, AlertStyle.Error);
                AddToOption(options, AlertStyle.Warning);
                AddToOption(options, AlertStyle.Success);
                
                dropdown.SetOptions(options);
            }

            private void AddToOption(List<ContextMenuDropdownListElement7Options> options, AlertStyle style)
            {
                options.Add(new ContextMenuDropdownListElement7Options()
                {
                    Caption = style.ToString(),
                    Action = () => SetStyle(style),
                    IsInteractible = true
                });
            }
            
            private void SetStyle(AlertStyle style)
            {
                // One choice updates three views: the button caption, the toast and the alert.
                dropdownButton.ShowSelectedText(style.ToString());
                toast.SetStyle(style);
                alert.SetStyle(style);
            }
        }
    }
}
