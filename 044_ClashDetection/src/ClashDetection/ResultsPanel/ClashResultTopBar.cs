/*
 * Top bar of the clash results panel: it turns button clicks and dropdown choices into events for
 * its owner, shows the selected test's name and shows four counts. A count above its caption's
 * limit appears as an infinity sign, with the exact number in a tooltip. The test dropdown is
 * rebuilt just before each opening from the tests loaded at that moment, leaving out filtered
 * ones. A width observer, ticked every frame in Update, hides the previous and next arrows when
 * the bar is narrower than the threshold.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;
using ClashDetection.TestPanel;
using vim;

namespace ClashDetection.ResultsPanel
{
    public class ClashResultTopBar : MonoBehaviour
    {
        public event Action<ClashTestDataWrapper> OnClashTestSelected;
        public event Action OnButtonBackClicked;
        public event Action OnButtonPrevClicked;
        public event Action OnButtonNextClicked;

        public CheckoutPanel CheckoutPanel;
        
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private Button buttonBack;
        [SerializeField] private DropdownButton selectClashTestDropdownButton;
        [SerializeField] private Text selectedClashTestCaption;
        [SerializeField] private GameObject arrowsContent;
        [SerializeField] public Button buttonPrevClashTest;
        [SerializeField] public Button buttonNextClashTest;
        [SerializeField] private int hidePrevNextArrowsOnWidth = 700;
        [SerializeField] private CountCaption totalCountCaption;
        [SerializeField] private CountCaption clashedCountCaption;
        [SerializeField] private CountCaption resolvedCountCaption;
        [SerializeField] private CountCaption issuesCountCaption;
        
        private WidthChangeObserver widthChangeObs;
        
        /// <summary>
        /// Serializable so each caption's text, tooltip and limit are set in the inspector.
        /// </summary>
        [Serializable]
        private struct CountCaption
        {
            private const string infinitySymbol = "∞"; // U+221E
            [SerializeField] private Text textComponent;
            [SerializeField] private StaticTooltip tooltipComponent;
            [SerializeField] private int maxValue;
            
            /// <summary>
            /// Example with maxValue 999: 1000 shows the infinity sign with tooltip "1000"; 999
            /// shows "999" with the tooltip off.
            /// </summary>
            public void Refresh(int count)
            {
                if (count > maxValue)
                {
                    textComponent.text = infinitySymbol;
                    tooltipComponent.enabled = true;
                    tooltipComponent.Text = count.ToString();
                }
                else
                {
                    textComponent.text = count.ToString();
                    tooltipComponent.enabled = false;
                }
            }
        }

        private void Awake()
        {
            buttonBack.onClick.AddListener(() => OnButtonBackClicked?.Invoke());
            buttonPrevClashTest.onClick.AddListener(() => OnButtonPrevClicked?.Invoke());
            buttonNextClashTest.onClick.AddListener(() => OnButtonNextClicked?.Invoke());
            selectClashTestDropdownButton.BeforeOpening += BuildClashTestsDropdownMenu;
            
            widthChangeObs = new WidthChangeObserver(rectTransform);
            widthChangeObs.OnChanged += RectTransformWidthChangedHandler;
            // Run once at start so the arrows match the initial width before any change is
            // observed.
            RectTransformWidthChangedHandler();
        }

        private void Update()
        {
            widthChangeObs.Tick();    
        }

        public void RefreshStats(int total, int clashed, int resolved, int issues)
        {
            totalCountCaption.Refresh(total);
            clashedCountCaption.Refresh(clashed);
            resolvedCountCaption.Refresh(resolved);
            issuesCountCaption.Refresh(issues);
        }
        
        public void SetSelectedClashTest(string name)
        {
            selectedClashTestCaption.text = name;
        }
        
        /// <summary>
        /// Runs before each opening. The capacity is the total test count, which filtered tests
        /// leave partly unused.
        /// </summary>
        private void BuildClashTestsDropdownMenu()
        {
            var manager = ClashTestsManager.Instance;
            var options = new System.Collections.Generic.List<DropdownOptions>(manager.GetClashTestsCount());
            foreach(var item in manager.GetAllLoadedClashTest())
            {
                if (!item.isFiltered)
                {
                    // Copied into a local so each option's closure keeps its own test.
                    var curTest = item;
                    options.Add(new DropdownOptions(item.Name, null, null, () =>
                    {
                        // The statistic is recorded before listeners are notified.
                        Statistics.AddStat(StatActionType.SwitchToOtherTest);
                        OnClashTestSelected?.Invoke(curTest);
                    }));
                }
            }
            selectClashTestDropdownButton.LinkedDropdown.SetOptions(options);
        }
        
        private void RectTransformWidthChangedHandler()
        {
            // The arrows stay shown at exactly the threshold; with the default 700, a width of
            // 699.5 hides them.
            arrowsContent.SetActive(rectTransform.rect.width >= hidePrevNextArrowsOnWidth);
        }
    }
}
