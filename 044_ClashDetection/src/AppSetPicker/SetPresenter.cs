/*
 * Presenter that holds the display state of one AppearSet row and pushes it to a SetElement when a
 * view exists. The constructor derives the name, the broken state (link status not Ok) and the
 * shared state (shared with Everyone) from the set. Each setter stores its value and updates the
 * view right away only if one is attached, and RefreshView applies the whole state again. Clicks
 * on the view are re-raised as OnClick and OnToggleClicked.
 */
using System;
using ui6;
using UnityEngine;
using vim;

namespace AppSetPicker
{
    public class SetPresenter : Presenter<SetElement>, IDrawableCustomHeight, IFilterable
    {
        public string Name { get; private set; }
        public bool IsSelected { get; private set; }
        public bool IsBroken { get; private set; }
        public bool IsShared { get; private set; }
        /// <summary>
        /// IsInteractable and IsHome start false and change only through their setters.
        /// </summary>
        public bool IsInteractable { get; private set; }
        public bool IsHome { get; private set; }

        /// <summary>
        /// A public field; the selection modes read it to report the chosen sets and to find the
        /// last used set.
        /// </summary>
        public AppearSet AppSet;
        /// <summary>
        /// Fixed at construction. It reaches the view only in RefreshView, and no setter changes
        /// it.
        /// </summary>
        bool isToggleEnabled;

        /// <summary>
        /// Every row uses the same standard height, whatever its content.
        /// </summary>
        public float height {
            get { return HelperV5.UIElementHeight; }
        }

        public event Action OnClick;
        public event Action OnToggleClicked;

        public SetPresenter(AppearSet data, SetElement prefab, bool isToggleEnabled) : base(prefab)
        {
            this.isToggleEnabled = isToggleEnabled;
            Name = data.Name;
            // Any status other than Ok counts as broken.
            IsBroken = data.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok;
            IsShared = data.share == AppearSet.ShareEnum.Everyone;
            AppSet = data;
        }

        public void SetIsHome(bool value)
        {
            IsHome = value;

			if (IsViewExist)
			{
                View.SetIsHomeSet(value);
			}
		}

        /// <summary>
        /// Only records the flag and does not touch the view. MultipleSelectMode skips filtered
        /// rows in SelectAll and in arrow navigation.
        /// </summary>
        public void SetIsFiltered(bool value)
        {
            isFiltered = value;
        }

        public void SetIsInteractable(bool value)
        {
            IsInteractable = value;
            if (IsViewExist)
            {
                View.SetInteractable(value);
            }
        }

        public void SetName(string name)
        {
            Name = name;
            if (IsViewExist)
            {
                View.SetName(name);
            }
        }

        public void SetIsBroken(bool value)
        {
            IsBroken = value;
            if (IsViewExist)
            {
                View.SetIsBroken(value);
            }
        }

        public void SetIsShared(bool value)
        {
            IsShared = value;
            if (IsViewExist)
            {
                View.SetIsShared(value);
            }
        }

        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            if (IsViewExist)
            {
                View.SetIsSelected(value);
            }
        }

        protected override void RefreshView()
        {
            // Applies every field again, including the toggle flag, so the view shows the full
            // stored state.
            if (IsViewExist)
            {
                View.SetName(Name);
                View.SetIsSelected(IsSelected);
                View.SetIsBroken(IsBroken);
                View.SetIsShared(IsShared);
                View.SetInteractable(IsInteractable);
                View.SetIsHomeSet(IsHome);
                View.SetIsToggleEnabled(isToggleEnabled);
            }
        }

        protected override void SubscribeForView()
        {
            // Subscribe and unsubscribe attach and detach the same two handlers.
            if (IsViewExist)
            {
                View.OnClicked += OnClickHandler;
                View.OnToggleClicked += ToggleClickedHandler;
            }
        }

        protected override void UnsubscribeFromView()
        {
            if (IsViewExist)
            {
                View.OnClicked -= OnClickHandler;
                View.OnToggleClicked -= ToggleClickedHandler;
            }
        }

        void OnClickHandler()
        {
            OnClick?.Invoke();
        }

        void ToggleClickedHandler()
        {
            OnToggleClicked?.Invoke();
        }
    }
}
