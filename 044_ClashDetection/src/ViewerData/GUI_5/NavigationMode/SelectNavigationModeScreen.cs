/*
 * A screen where the user picks a navigation mode with five radio buttons, the arrow keys or
 * Enter. BindModel attaches a view model: its visibility switches the canvas and its selected mode
 * checks the matching button. Checking a button or cycling with the arrows writes the mode back
 * into the model, and the next button applies it. Awake must run before binding, because it builds
 * the button map that HandleModeChanged walks. Start registers the screen with Input2 so its
 * hotkeys are consumed.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using ui7;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using application.logic;
using settings;

namespace ViewerData.GUI_5.NavigationMode
{
    public sealed class SelectNavigationModeScreen : MonoBehaviour, IToggleConsumer
    {
        [SerializeField]
        private Canvas canvas = null!;
        [SerializeField]
        private Button nextButton = null!;
        [Space]
        [SerializeField]
        private RadioButton7 hybridButton = null!;
        [SerializeField]
        private RadioButton7 gameButton = null!;
        [SerializeField]
        private RadioButton7 revitButton = null!;
        [SerializeField]
        private RadioButton7 sketchUpButton = null!;
        [SerializeField]
        private RadioButton7 navisworkButton = null!;

        private SelectNavigationModeScreenViewModel? viewModel;
        /// <summary>
        /// Built in Awake; null until then.
        /// </summary>
        private Dictionary<NavigationModeEnum, RadioButton7> radioButtonsMap = null!;
        /// <summary>
        /// Modes ordered by the buttons' sibling index, so arrow keys follow the order the buttons
        /// appear in the hierarchy.
        /// </summary>
        private NavigationModeEnum[] order = null!;

        /// <summary>
        /// False while no model is bound.
        /// </summary>
        public bool IsActive => viewModel?.IsVisible.Value ?? false;

        private readonly List<TriggerData> hotkeys = new();

        private void Awake()
        {
            nextButton.onClick.AddListener(HandleNextClick);
            radioButtonsMap = new Dictionary<NavigationModeEnum, RadioButton7>
            {
                { NavigationModeEnum.HYBRID, hybridButton },
                { NavigationModeEnum.GAME, gameButton },
                { NavigationModeEnum.REVIT, revitButton },
                { NavigationModeEnum.SketchUp, sketchUpButton },
                { NavigationModeEnum.Navisworks, navisworkButton },
            };
            order = radioButtonsMap
                .OrderBy(pair => pair.Value.transform.GetSiblingIndex())
                .Select(pair => pair.Key)
                .ToArray();

            foreach (var (navigationMode, radioButton) in radioButtonsMap)
            {
                // Only the checked transition is handled, so buttons being unchecked by
                // HandleModeChanged do not change the selection.
                radioButton.CheckedChanged += isChecked =>
                {
                    if (isChecked)
                    {
                        HandleNavigationModeSelected(navigationMode);
                    }
                };
            }
        }

        private void Start()
        {
            hotkeys.Add(new TriggerData("Select next mode", SelectNext, KeyCode.DownArrow));
            hotkeys.Add(new TriggerData("Select previous mode", SelectPrevious, KeyCode.UpArrow));
            // Enter is bound to the next button and applies the selected mode like a click.
            hotkeys.Add(UIHelperShared.Generate(nextButton, new HotKeyConfig(KeyCode.Return)));
            Input2.Instance.RegisterMainLogic(this);
        }

        public void BindModel(SelectNavigationModeScreenViewModel model)
        {
            viewModel = model;
            // Registering both handlers with SetHandlerAndCall keeps the canvas and the buttons in
            // step with the model from the moment of binding.
            viewModel.IsVisible.SetHandlerAndCall(HandleVisibilityChanged);
            viewModel.SelectedMode.SetHandlerAndCall(HandleModeChanged);
        }

        public void Unbind()
        {
            // Requires an earlier BindModel; the handlers are removed before the reference is
            // dropped.
            viewModel!.IsVisible.OnChanged -= HandleVisibilityChanged;
            viewModel.SelectedMode.OnChanged -= HandleModeChanged;
            viewModel = null;
        }

        private void HandleModeChanged(NavigationModeEnum mode)
        {
            foreach (var (navigationMode, radioButton) in radioButtonsMap)
            {
                var isChecked = mode == navigationMode;
                // Every button is set, so exactly the button for the new mode stays checked.
                radioButton.SetIsChecked(isChecked);
            }
        }

        private void HandleVisibilityChanged(bool visible)
        {
            canvas.enabled = visible;
        }

        private void HandleNavigationModeSelected(NavigationModeEnum navigationMode)
        {
            if (viewModel != null)
            {
                viewModel.SelectedMode.Value = navigationMode;
            }
        }

        private void HandleNextClick()
        {
            viewModel?.ApplySelectedMode();
        }

        private void SelectNext()
        {
            if (viewModel == null)
            {
                return;
            }

            // Wraps around, so with five modes and the current one at index 4, the next index is
            // (4 + 1) % 5 = 0.
            var nextIndex = (order.IndexOf(viewModel.SelectedMode.Value) + 1) % order.Length;
            HandleNavigationModeSelected(order[nextIndex]);
        }

        private void SelectPrevious()
        {
            if (viewModel == null)
            {
                return;
            }

            // Adding the length before the modulo keeps it non-negative, so index 0 gives (0 - 1 +
            // 5) % 5 = 4.
            var nextIndex = (order.IndexOf(viewModel.SelectedMode.Value) - 1 + order.Length) % order.Length;
            HandleNavigationModeSelected(order[nextIndex]);
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
            // After the hotkeys are matched, all remaining input data is consumed.
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(this.FullName());
            UIHelperShared.Fill(log, hotkeys);
        }
    }
}
