/*
 * Unity dropdown offering a fixed, inspector-configured set of priority values, each with its own
 * toggle, button and view. Clicking a button raises OnUserSelectedPriority with that value, and
 * the reset button raises OnUserSelectedReset. The dropdown never changes its own toggles; callers
 * set them through RefreshSelection. Expanding enables the canvas and resizes the panel from the
 * button heights and the optional bottom area. Input goes through Consume, first to the hover
 * action list and then to an Escape trigger that collapses.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using static input2.Input2;
using Localization;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using vim;

namespace info
{
    public class PriorityPickerDropdown : ui6.Dropdown, IInteractableConsumer, IToggleConsumer
    {
        public event Action<Marker.PriorityEnum> OnUserSelectedPriority;
        public event Action OnUserSelectedReset;

        [SerializeField] private RectTransform rt;
        public RectTransform RectTransform => rt;

        [SerializeField] private Canvas canvas;

        [SerializeField] private VerticalLayoutGroup itemsLayout;
        /// <summary>
        /// Each entry binds one priority value to its toggle, button and view.
        /// </summary>
        [SerializeField] private List<Item> items;
        [Serializable]
        class Item {
            public Marker.PriorityEnum data;
            public ToggleButton6 toggle;
            public SmartHoverTextButton button;
            public IssuePriorityView view;
        }

        [SerializeField] private int bottomAreaHeight;
        [SerializeField] private GameObject bottomAreaHolder;
        [SerializeField] private Button resetBtn;
        
        private List<TriggerData> triggers;

        private void Awake()
        {
            // Removed again in OnDestroy; the direct call sets the captions once at start.
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            RefreshLocale();

            foreach (Item item in items)
            {
                item.view.Refresh(item.data);
                
                // The foreach variable is fresh on every iteration, so each delegate raises its
                // own item's priority.
                actionList.Add(item.button, delegate
                {
                    OnUserSelectedPriority?.Invoke(item.data);
                });
            }
            
            resetBtn.onClick.AddListener(delegate { OnUserSelectedReset?.Invoke(); });

            InitHotkeys();
        }

        private void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
        }
        
        /// <summary>
        /// A null priority turns every toggle off; otherwise only the item with the equal value is
        /// on.
        /// </summary>
        public void RefreshSelection(RefNullable<Marker.PriorityEnum> priority)
        {
            foreach (Item item in items)
            {
                bool isSelected = priority != null && priority.Value == item.data;
                item.toggle.SetState(isSelected);
            }
        }

        /// <summary>
        /// Height is recomputed only when the bottom area's visibility actually changes.
        /// </summary>
        public void RefreshResetAvailable(bool isAvailable)
        {
            bool wasResetButtonActive = bottomAreaHolder.activeSelf;
            bottomAreaHolder.SetActive(isAvailable);

            if (isAvailable != wasResetButtonActive)
            {
                RefreshHeight();
            }
        }

        private void RefreshLocale()
        {
            foreach (Item item in items)
            {
                string label = MarkersHelperShared.GetLocalizedPriorityName(item.data);
                item.button.SetCaption(label);
            }
        }

        /// <summary>
        /// Vertical padding plus every button height, plus bottomAreaHeight if the bottom area is
        /// shown; for example, padding 8 and three 32-high buttons give 104, or 144 with a 40-high
        /// bottom area.
        /// </summary>
        private void RefreshHeight()
        {
            float totalHeight = itemsLayout.padding.vertical;
            
            foreach (Item item in items)
            {
                totalHeight += item.button.Height;
            }

            if (bottomAreaHolder.activeSelf)
            {
                totalHeight += bottomAreaHeight;
            }
            
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalHeight);
        }

        /// <summary>
        /// Field initializers run before Awake, so the list exists when Awake registers the
        /// buttons.
        /// </summary>
        private SmartHoverActionList actionList = new SmartHoverActionList();

        /// <summary>
        /// The canvas follows the state. Every set to true, even when already expanded, refreshes
        /// pixel snapping and height and raises OnInteracted.
        /// </summary>
        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                
                canvas.enabled = value;

                if (value)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);

                    RefreshHeight();
                    
                    OnInteracted?.Invoke();
                }
            }
        }

        public event Action OnInteracted;
        public bool IsActive => Expanded;

        
        // hotkeys
        private void InitHotkeys()
        {
            // Escape simply collapses; there is no search or input state here to clear first.
            triggers = new List<TriggerData>()
            {
                new TriggerData(
                    "Esc",
                    delegate { Expanded = false; },
                    KeyCode.Escape
                )
            };
        }
        
        public void Consume(IReusableData inputData)
        {
            actionList.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            actionList.Fill(log);
            UIHelperShared.Fill(log, triggers);
        }
    }
}
