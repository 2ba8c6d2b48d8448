/*
 * Unity toolbar for the documents gallery: back and forward buttons, a breadcrumb path, and a
 * search-tip panel shown while results are filtered. Awake re-raises the clicks of the buttons and
 * the breadcrumb's home button as the component's own events, and builds Alt+Left and Alt+Right
 * hotkeys that Consume feeds with input. Callers switch between the breadcrumb mode
 * (RefreshAsCommonView, ClearPath) and the filtered mode with a caption (RefreshAsFilteredView).
 * They enable the history buttons through RefreshButtonsInteractable, passing the folder names
 * used in the tooltips.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui6.pathView;
using ui7;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2
{
    public class ToolbarWithFilePath : MonoBehaviour, IToggleConsumer
    {
        [SerializeField] private Button7WithTooltip prevButton;
        [SerializeField] private Button7WithTooltip nextButton;
        [SerializeField] private PathView pathView;

        [SerializeField] private GameObject searchTipContainer;
        [SerializeField] private Text searchTipText;

        /// <summary>
        /// Localization keys for the button tooltips; the localized text is formatted with the
        /// target folder name.
        /// </summary>
        private const string textBackToKey = "DocumentsGallery.FilePath.BackTo";
        private const string textForwardToKey = "DocumentsGallery.FilePath.ForwardTo";

        private bool isFilterActive;

        private string filterNode;

        private enum ViewModeEnum { Common, Filtered }

        public event Action OnPrevButtonClicked;
        public event Action OnNextButtonClicked;
        public event Action OnHomeButtonClicked;

        private List<TriggerData> hotkeys;

        /// <summary>
        /// Always reports active, so hotkeys are processed whenever input reaches Consume.
        /// </summary>
        public bool IsActive => true;

        private void Awake()
        {
            // The events are read when a click happens, so listeners that subscribe after Awake
            // still receive clicks.
            pathView.OnHomeButtonClicked += () => OnHomeButtonClicked?.Invoke();
            prevButton.OnClicked += () => OnPrevButtonClicked?.Invoke();
            nextButton.OnClicked += () => OnNextButtonClicked?.Invoke();

            InitHotkeys();
        }

        public void RefreshAsCommonView(List<ElementPresenter> path)
        {
            pathView.Refresh(path);
            SetViewMode(ViewModeEnum.Common);
        }

        public void RefreshAsFilteredView(string searchTipCaption)
        {
            // The breadcrumb is emptied and the caption is shown instead.
            pathView.Clear();
            searchTipText.text = searchTipCaption;
            SetViewMode(ViewModeEnum.Filtered);
        }

        public void ClearPath()
        {
            pathView.Clear();
            SetViewMode(ViewModeEnum.Common);
        }

        public void RefreshButtonsInteractable(string prevFolder, string nextFolder)
        {
            // A null or empty folder name disables the button and removes its tooltip.
            if (prevFolder.IsNullOrEmpty())
            {
                prevButton.SetIsInteractable(false);
                prevButton.Tooltip = null;
            }
            else
            {
                prevButton.SetIsInteractable(true);
                prevButton.Tooltip = textBackToKey.LocalizeString().FormatString(prevFolder);
            }

            if (nextFolder.IsNullOrEmpty())
            {
                nextButton.SetIsInteractable(false);
                nextButton.Tooltip = null;
            }
            else
            {
                nextButton.SetIsInteractable(true);
                nextButton.Tooltip = textForwardToKey.LocalizeString().FormatString(nextFolder);
            }
        }

        public void SetIsActive(bool value)
        {
            // Only the path view is affected; the history buttons keep their state.
            pathView.SetIsActive(value);

        }

        private void InitHotkeys()
        {
            // Binds the given key plus Left Alt to the button's click and shows that shortcut in
            // the button's tooltip.
            TriggerData buildHistoryButtonTrigger(Button7WithTooltip btn, KeyCode mainKey)
            {
                var hotKeyConfig = new HotKeyConfig(mainKey, KeyCode.LeftAlt);
                var tooltip = UIHelperShared.GetHotKeyTooltip(hotKeyConfig);
                btn.SetHotkeyTooltip(tooltip);
                return UIHelperShared.Generate(btn.Button, hotKeyConfig);
            }

            this.hotkeys = new List<TriggerData>()
            {
                buildHistoryButtonTrigger(prevButton, KeyCode.LeftArrow),
                buildHistoryButtonTrigger(nextButton, KeyCode.RightArrow),
            };
        }

        public void Consume(IReusableData inputData)
        {
            // Before Awake has built the hotkeys, input is ignored.
            if (hotkeys == null) { return; }

            Strategy.Consume(inputData, hotkeys);
        }

        public void Fill(Input2Log log)
        {
            // Adds this consumer's label to the input log.
            log.Add("Filepath");
        }

        private void SetViewMode(ViewModeEnum viewMode)
        {
            // The search tip is visible only in Filtered mode; Common hides it.
            searchTipContainer.SetActive(viewMode == ViewModeEnum.Filtered);
        }
    }
}
