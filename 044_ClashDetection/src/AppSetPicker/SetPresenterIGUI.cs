/*
 * iGUI counterpart of the set row presenter. It derives the name, broken state and shared state
 * from an AppearSet, keeps all row state in properties, and pushes changes to a SetElementIGUI
 * only while a view exists. Selection changes through Select, and there is a single click event. A
 * single icon change relays out the view at once, while RefreshView sets all three icons without
 * relayout and then calls RefreshLayout one time.
 */
using System;
using ui6;
using UnityEngine;
using ui;
using vim;

namespace AppSetPicker
{
    public class SetPresenterIGUI : Presenter<SetElementIGUI>, IDrawableCustomHeight, IFilterable, ISelectable, IHasSelectedState
    {
        public string Name { get; private set; }
        public bool IsSelected { get; private set; }
        public bool IsBroken { get; private set; }
        public bool IsShared { get; private set; }
        public bool IsHome { get; private set; }
        public bool IsInteractable { get; private set; }
        public AppearSet AppSet;

        public float height {
            get { return HelperV5.UIElementHeight; }
        }

        public event Action OnClick;

        public SetPresenterIGUI(AppearSet data, SetElementIGUI prefab) : base(prefab)
        {
            Name = data.Name;
            // Any link status other than Ok marks the set broken; shared means shared with
            // Everyone.
            IsBroken = data.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok;
            IsShared = data.share == AppearSet.ShareEnum.Everyone;
            AppSet = data;
        }

        public void SetIsFiltered(bool value)
        {
            // Records the flag only; the view is not updated here.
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

        public void SetIsHome(bool value)
		{
			IsHome = value;
			if (IsViewExist)
			{
				// true asks the view to recompute the name padding immediately, since only one
				// icon changes.
				View.SetIsHome(value,true);
			}
		}

		public void SetIsBroken(bool value)
        {
            IsBroken = value;
            if (IsViewExist)
            {
                View.SetIsBroken(value,true);
            }
        }

        public void SetIsShared(bool value)
        {
            IsShared = value;
            if (IsViewExist)
            {
                View.SetIsShared(value,true);
            }
        }

        public void Select(bool value)
        {
            IsSelected = value;
            if (IsViewExist)
            {
                View.SetIsSelected(value);
            }
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.SetName(Name);
                View.SetIsSelected(IsSelected);
                // false avoids three separate relayouts; the single RefreshLayout below uses the
                // final icon states.
                View.SetIsBroken(IsBroken, false);
                View.SetIsShared(IsShared, false);
                View.SetIsHome(IsHome, false);
                View.SetInteractable(IsInteractable);
                View.RefreshLayout();
            }
        }

        protected override void SubscribeForView()
        {
            // The handler is attached and detached in pairs on the same view.
            if (IsViewExist)
            {
                View.OnClick += OnClickHandler;
            }
        }

        protected override void UnsubscribeFromView()
        {
            if (IsViewExist)
            {
                View.OnClick -= OnClickHandler;
            }
        }

        void OnClickHandler()
        {
            OnClick?.Invoke();
        }
    }
}
