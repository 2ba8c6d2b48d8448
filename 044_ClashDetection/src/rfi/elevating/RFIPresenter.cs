/*
 * Presenter for one RFI row. It holds the raw RFI, selected and passive flags that trigger
 * RefreshView when changed, and a row height estimated once in the constructor. It forwards view
 * clicks as its own OnClicked while a view is subscribed.
 */
using amazon.lib;
using System;
using ui6;
using vim;
using static amazon.lib.MarkerWebAPI;

namespace rfi.elevating
{
    public sealed class RFIPresenter : Presenter<RFIView>, IDrawableCustomHeight
    {
        public float height { get; private set; }
        private float descriptionHight;

        public event Action OnClicked;
        private void FireOnClicked()
        {
            OnClicked?.Invoke();
        }

        public Rfi RawData { get; private set; }

        public EventedProperty<bool> IsSelected = new(false);
        public EventedProperty<bool> IsPassive = new(false);

        public RFIPresenter(Rfi data, RFIView prefab) : base(prefab)
        {
            RawData = data;
            IsSelected.OnChanged += value => RefreshView();
            IsPassive.OnChanged += value => RefreshView();
            RefreshHeight();
        }

        private void RefreshHeight()
        {
            // The prefab measures the subject text. Null data gives a description height of 0, so
            // the total is 33 + 0 + 8 + 1 = 42.
            descriptionHight = RawData != null ? prefab.EstimateDescriptionHeight(RawData.subject) : 0;
            height = prefab.EstimateTotalHeight(descriptionHight);
        }

        protected override void SubscribeForView()
        {
            View.OnClicked += FireOnClicked;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnClicked -= FireOnClicked;
        }
    }
}
