/*
 * Panel for choosing primary and secondary issue sorting plus an unread-first toggle. Init must
 * run before Refresh or SetActive: it wires the toggle, creates view pools, builds both pickers
 * from one factory and subscribes to language changes. The panel never applies sorting itself. It
 * relays each picker and toggle click through its own events, and Refresh pushes a preset's state
 * back into the controls. The scrolling list is rebuilt whenever the language changes.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using Localization;
using Object = UnityEngine.Object;

namespace issue.sorting
{
    public class IssueSortingPanel : MonoBehaviour
    {
        [SerializeField] private GameObject container;
        [SerializeField] private SortingOptionsPickerHeader6 headerPrefab;
        [SerializeField] private TumblerPrefab6 tumblerPrefab;
        [SerializeField] private SortingTypeView itemPrefab;
        [SerializeField] private float itemsPadding;
        [SerializeField] private CustomHeightListBuilder5 listBuilder;
        [SerializeField] private ToggleButton6 unreadFirst;
        
        private SortingOptionsPicker primaryOptionsPicker;
        private SortingOptionsPicker secondaryOptionsPicker;
        private PseudoPresenter unreadFirstPresenter;

        /// <summary>
        /// Reads the toggle's live state, not the last preset.
        /// </summary>
        public bool UnreadFirst => unreadFirst.IsOn.Value;
        
        public event Action<SortingType> OnPrimarySortingTypeClick;
        public event Action<SortingType> OnSecondarySortingTypeClick;
        public event Action<bool> OnPrimaryAscendingClick;
        public event Action<bool> OnSecondaryAscendingClick;
        public event Action OnUnreadFirstToggleClick;
        
        public void Init()
        {
            unreadFirst.OnClick.AddListener(HandleUnreadFirstClick);
            // Wraps the toggle's rect so it can be the first row of the custom-height list.
            unreadFirstPresenter = new PseudoPresenter(unreadFirst.GetComponent<RectTransform>(), false);
            
            headerPrefab.CreatePool();
            itemPrefab.CreatePool();
            
            // One factory builds both pickers and is disposed once they exist.
            using (var factory = new SortingOptionsPickerFactory6(headerPrefab, tumblerPrefab, itemPrefab, itemsPadding))
            {
                primaryOptionsPicker = factory.Create();
                secondaryOptionsPicker = factory.Create();
            }

            primaryOptionsPicker.OnAscendingClick += HandlePrimaryAscendingClick;
            primaryOptionsPicker.OnSortingTypeClick += HandlePrimarySortingTypeClick;

            secondaryOptionsPicker.OnAscendingClick += HandleSecondaryAscendingClick;
            secondaryOptionsPicker.OnSortingTypeClick += HandleSecondarySortingTypeClick;
            
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            // Called immediately so captions and the list exist before any language change.
            RefreshLocale();
        }
        
        public void Refresh(SortingPreset preset)
        {
            RefreshPrimary(preset.primary);
            RefreshSecondary(preset.secondary);
            RefreshUnread(preset.unreadFirst);
        }

        public void RefreshPrimary(SortingOption option)
        {
            primaryOptionsPicker.SetSortingType(option.type);
            primaryOptionsPicker.SetAscending(option.isAscending);
        }

        public void RefreshSecondary(SortingOption option)
        {
            secondaryOptionsPicker.SetSortingType(option.type);
            secondaryOptionsPicker.SetAscending(option.isAscending);
        }
        
        private void RefreshUnread(bool isUnreadFirst)
        {
            unreadFirst.SetState(isUnreadFirst);
        }
        
        public void SetActive(bool active)
        {
            // Scrolls to the top on both showing and hiding, so reopening starts at the first row.
            container.SetActive(active);
            listBuilder.IsActive = active;
            listBuilder.ScrollToTop();
        }
        
        private void RefreshLocale()
        {
            primaryOptionsPicker.RefreshLocale(UserText.Primary);
            secondaryOptionsPicker.RefreshLocale(UserText.Secondary);
            RebuildList();
        }

        private void RebuildList()
        {
            // Rows are ordered as the unread-first toggle, then the primary picker's elements,
            // then the secondary picker's.
            var drawableElements = new List<IDrawableCustomHeight>() { unreadFirstPresenter };
            
            foreach (var e in primaryOptionsPicker.GetDrawableElements())
            {
                drawableElements.Add(e);
            }
            
            foreach (var e in secondaryOptionsPicker.GetDrawableElements())
            {
                drawableElements.Add(e);
            }
            
            listBuilder.LinkList(new ElementsHolderCustom<IDrawableCustomHeight>(drawableElements));
        }
        
        /// <summary>
        /// Picker and toggle clicks are relayed unchanged; subscribers decide how sorting changes.
        /// </summary>
        private void HandlePrimaryAscendingClick(bool value)
        {
            OnPrimaryAscendingClick?.Invoke(value);
        }
        
        private void HandleSecondaryAscendingClick(bool value)
        {
            OnSecondaryAscendingClick?.Invoke(value);
        }

        private void HandlePrimarySortingTypeClick(SortingType value)
        {
            OnPrimarySortingTypeClick?.Invoke(value);
        }
        
        private void HandleSecondarySortingTypeClick(SortingType value)
        {
            OnSecondarySortingTypeClick?.Invoke(value);
        }
        
        private void HandleUnreadFirstClick()
        {
            OnUnreadFirstToggleClick?.Invoke();
        }
    }
}
