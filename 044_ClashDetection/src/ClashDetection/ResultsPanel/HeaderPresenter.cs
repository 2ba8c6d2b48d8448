/*
 * Holds the state of one additional column (type key, width, minimum width and visibility) apart
 * from its view, so that state lives on while no Header is spawned. Create spawns a Header from
 * the prefab, pushes caption, width and tooltip into it, and subscribes to its sort clicks and to
 * language changes. Release removes those subscriptions and recycles the view. While no view
 * exists, the width setter still updates state, and the position setter and hit tests do nothing
 * or return None. Subclasses supply the caption and tooltip text.
 */
using System;
using aux;
using Localization;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class HeaderPresenter<T> : IHeaderPresenter, IHeader
    {
        public T Type;
        public float Width { get; private set; }
        public bool IsEnabled { get; set; }
        public event Action OnSortButtonClicked;
        public bool IsMain => false;
        public float PositionX => view.PositionX;
        public bool IsViewExist => view != null;
        public int MinWidth => minWidth;



        private int minWidth;
        private Header prefab;
        private Header view;

        /// <summary>
        /// The stored type comes from the separate argument, not from the data record.
        /// </summary>
        public HeaderPresenter(HeaderData<T> data, T type, Header prefab)
        {
            minWidth = data.MinWidth;
            Width = data.Width;
            Type = type;
            this.prefab = prefab;
            IsEnabled = data.IsEnabled;
        }
        public void Create(Transform parent)
        {
            // A second Create while a view exists does nothing, so handlers are never subscribed
            // twice.
            if (view == null)
            {
                view = prefab.Spawn(parent);
                RefreshVisual();
                SubscribeToEvents();
                LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
            }
        }

        public void Release()
        {
            if(view != null)
            {
                // Unsubscribing before recycling stops later language changes from reaching a
                // recycled view.
                LocalizationImpl.Instance.OnLanguageWasChanged -= LanguageChangedHandler;
                UnsubscribeFromEvents();
                view.Recycle(true);
                view = null;
            }
        }

        protected virtual string GetColumnName()
        {
            return "";
        }
        void LanguageChangedHandler()
        {
            RefreshVisual();
        }
        /// <summary>
        /// Also runs on each language change, so the caption and tooltip follow the new language.
        /// </summary>
        private void RefreshVisual()
        {
            if(view != null){
                view.SetName(GetColumnName());
                view.SetWidth(Width);
                view.SetTooltip(GetTooltipCaption());
            }
        }

        private void SubscribeToEvents()
        {
            if (view != null)
            {
                view.OnSortAreaClicked += View_SortClickHandler;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (view != null)
            {
                view.OnSortAreaClicked -= View_SortClickHandler;
            }
        }

        private void View_SortClickHandler()
        {
            OnSortButtonClicked?.Invoke();
        }

        public void SetPosition(float x)
        {
            if(view != null)
                view.SetPosition(new Vector2(x, 0));
        }

        public void SetWidth(float value)
        {
            // Clamped to the minimum even when no view exists. Example: with minWidth 36, a value
            // of 20 stores 36.
            Width = Mathf.Max(minWidth, value);
            if(view != null)
                view.SetWidth(Width);
        }
        public bool HoverHandled(Vector2 mousePos)
        {
            return GetHoverHandler(mousePos) != eHeaderGestureConsumer.None ;
        }


        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            if (view != null)
                return view.GetHoverHandler(mousePos);
            return eHeaderGestureConsumer.None;
        }

        public eHeaderDropSide GetDropSide(Vector2 pos)
        {
            if (view != null)
                return view.GetDropSide(pos);
            return eHeaderDropSide.None;
        }

        /// <summary>
        /// The base returns an empty string, which makes Header.SetTooltip disable the tooltip.
        /// </summary>
        protected virtual string GetTooltipCaption()
        {
            return string.Empty;
        }
    }
}
