using System;
using System.Collections.Generic;
using input2;
using ui6;
using UnityEngine;

namespace ClashDetection
{
#if false // repeat of ClashDetectionPresenterInterfaces.cs (which also has IHasHeight)
    public interface IFilterRadioGroupPresenter
    {
        void CreateView(IFilterRadioGroupHolder dropdown);

        void ReleaseView();

        void RefreshLocale();
    }
#endif

#if false // repeat of ClashDetectionPresenterInterfaces.cs
    public interface IFilterCustomViewPresenter
    {
        void CreateView(CustomFilterDropdown dropdown);

        void ReleaseView();

        void RefreshLocale();
    }
#endif

    /// <summary>
    /// Base for filters with a header, a drop-down, radio groups and one custom view. Views exist
    /// only between Activate and Deactivate; presenter state outlives them.
    /// </summary>
    public abstract class CustomFilterPresenter<T> : IFilterPresenter, IInteractableConsumer, IToggleConsumer, IConsumer where T: IFilterCustomViewPresenter
    {
        public abstract string Title { get; }

        protected abstract bool AllowDeactivate { get; }

        protected abstract T CustomViewPresenter { get; }
        public event Action OnInteracted;
        public event Action OnDeactivateRequested;

        private FilterDropdownHeader headerPrefab;
        private CustomFilterDropdown dropdownPrefab;

        private List<IFilterRadioGroupPresenter> radioGroupPresenters = new List<IFilterRadioGroupPresenter>();

        private FilterDropdownHeader header;
        protected CustomFilterDropdown dropdown;
        private bool lastFilterActive;

        protected List<TriggerData> triggers = new List<TriggerData>();

        public CustomFilterPresenter(FilterDropdownHeader headerPrefab, CustomFilterDropdown dropdownPrefab)
        {
            this.headerPrefab = headerPrefab;
            this.dropdownPrefab = dropdownPrefab;

            // Hotkeys are registered from the constructor through a virtual call, so overrides run
            // before the derived constructor body.
            InitHotkeys();
        }

        public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            // Guards against double activation spawning a second header and drop-down.
            if (header == null && dropdown == null)
            {
                header = headerPrefab.Spawn(headerHolder);
                dropdown = dropdownPrefab.Spawn(dropdownHolder);

                RefreshTitleCaption();
                RefreshSelectionCaption();
                // Starts untoggled; owners pass the real active state later through
                // RefreshHeaderToggleState.
                RefreshHeaderToggleState(false);
                header.SetCloseFilterAvailable(AllowDeactivate);

                foreach (var radioPresenter in radioGroupPresenters)
                {
                    radioPresenter.CreateView(dropdown);
                }

                CustomViewPresenter.CreateView(dropdown);

                // Subscribed last so no handler runs while the views are half built.
                Subscribe();
            }
        }

        public void RefreshLocale()
        {
            foreach (var radioPresenter in radioGroupPresenters)
            {
                radioPresenter.RefreshLocale();
            }

            CustomViewPresenter.RefreshLocale();

            RefreshTitleCaption();
            RefreshSelectionCaption();
        }

        public void Deactivate()
        {
            if (header != null && dropdown != null)
            {
                // Unsubscribed first, so releasing views can't fire handlers on objects about to
                // be recycled.
                Unsubscribe();

                foreach (var radioPresenter in radioGroupPresenters)
                {
                    radioPresenter.ReleaseView();
                }

                CustomViewPresenter.ReleaseView();

                header.Recycle();
                header = null;

                dropdown.Recycle();
                dropdown = null;
            }
        }

        private void Subscribe()
        {
            header.OnToggleExpandedClick += Header_OnToggleExpandedClick;
            header.OnCloseFilterClick += Header_OnCloseFilterClick;
            dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        }

        private void Unsubscribe()
        {
            header.OnToggleExpandedClick -= Header_OnToggleExpandedClick;
            header.OnCloseFilterClick -= Header_OnCloseFilterClick;
            dropdown.OnExpandedChanged -= Dropdown_OnExpandedChanged;
        }

        protected void AddRadioGroup(IFilterRadioGroupPresenter radioGroup)
        {
            radioGroupPresenters.Add(radioGroup);

            // A group added while active gets its view at once; otherwise Activate creates it.
            if (dropdown != null)
            {
                radioGroup.CreateView(dropdown);
            }
        }

        protected void RefreshTitleCaption()
        {
            if (header != null)
            {
                string title = GetTitleCaption();
                header.SetTitle(title);
            }
        }

        protected void RefreshSelectionCaption()
        {
            if (header != null)
            {
                string selectionCaption = GetSelectionCaption();
                header.SetValueCaption(selectionCaption);
            }
        }

        protected void RefreshHeaderToggleState(bool isFilterActive)
        {
            // Stored even with no header, so Activate and expand changes can reapply it.
            lastFilterActive = isFilterActive;

            if (header != null)
            {
                // The header looks toggled while the drop-down is open or the filter is active.
                bool isToggled = dropdown != null && dropdown.Expanded;
                isToggled |= isFilterActive;

                header.SetToggled(isToggled);
            }
        }

        protected void RefreshWarningCaption()
        {
            if(header != null)
            {
                var warning = GetWarningCaption();

                header.SetWarning(warning);
            }
        }

        protected virtual string GetTitleCaption()
        {
            return Title;
        }

        protected abstract string GetSelectionCaption();

        protected virtual string GetWarningCaption()
        {
            return null;
        }

        protected virtual void Dropdown_OnExpandedChanged()
        {
            // Reuses the last active state, because the expand change alone doesn't know it.
            RefreshHeaderToggleState(lastFilterActive);

            if (dropdown.Expanded)
            {
                // Positions the drop-down only on opening, relative to the header button.
                DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdown.RectTransform, header.RectTransform);

                OnInteracted?.Invoke();
            }
        }

        private void Header_OnToggleExpandedClick()
        {
            // Only reachable while subscribed, so dropdown is not null here.
            dropdown.Expanded = !dropdown.Expanded;
        }

        private void Header_OnCloseFilterClick()
        {
            OnDeactivateRequested?.Invoke();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            dropdown?.GetActiveGesturesBlockers(list);
        }

        public bool IsActive
        {
            get 
            {
                if (dropdown == null)
                {
                    return false;
                }

                return dropdown.Expanded;
            }
        }

        protected virtual void InitHotkeys() 
        {
            triggers.Add(new TriggerData("Esc", HandleEscapeHotkey, new HotKeyConfig(KeyCode.Escape)));
        }

        private void HandleEscapeHotkey()
        {
            // Assumes the drop-down exists; this is reached only through Consume on an active
            // filter.
            dropdown.Expanded = false;
        }

        public virtual void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public virtual void Fill(Input2Log log) 
        {
            UIHelperShared.Fill(log, triggers);
        }
    }
}
