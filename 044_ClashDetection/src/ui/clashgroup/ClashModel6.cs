/*
 * Keeps one clash row's data and selection apart from its UI. A long list can then hold many
 * models while borrowing ClashView6 objects from ElementsPool only for rows that are created.
 * Create spawns a view, subscribes to its click events and refreshes it. Release unsubscribes and
 * returns the view to the pool. Clicks are re-raised through the model's own events, so listeners
 * stay attached while views are reused. Toggle stores the selection and redraws only when a view
 * exists.
 */
using System;
using aux;
using static UIHelperShared;
using ui6;
using ui;
using UnityEngine;
using vim;

namespace ui.clashgroup
{
    /// <summary>
    /// Виртуальный аналог ClashView, для поддержки расширенного отображения (model6) и экономии ресурсов
    /// </summary>
    public class ClashModel6 : IDrawableCustomHeight, ITogglable, IExist
    {
        public Marker data;
        public ClashPair id;
        public Marker.ClashItem clashItemOld;
        public Marker.RClashItem clashItemNew;
        public bool selected = false;
        public string caption { get; private set; }

        public event Action onAreaClicked;
        public event Action onAreaDoubleClicked;

        /// <summary>
        /// Every row reports the same fixed height of 52 to its list.
        /// </summary>
        public float height => 52;

        private ClashView6 _view;
        public ClashView6 view => _view;
        public bool isFiltered { get; set; }
        public bool IsViewExist => view != null;

        public bool isExist { get; set; }

        ClashView6 prefab;

        /// <summary>
        /// id.isEvvirelClash selects data.rclash, otherwise data.clash, and id.index indexes that
        /// list. Only one of clashItemOld and clashItemNew is read; the other stays null, and
        /// ClashView6 relies on this to pick its layout. The caption is built from whichever one is
        /// set.
        /// </summary>
        public ClashModel6(Marker data, ClashPair id, ClashView6 prefab)
        {
            this.prefab = prefab;
            Marker.ClashItem clashItem = null;
            Marker.RClashItem rclashItem = null;
            if (id.isEvvirelClash)
            {
                rclashItem = data.rclash.Items[id.index];
            }
            else
            {
                clashItem = data.clash.Items[id.index];
            }
            clashItemOld = clashItem;
            clashItemNew = rclashItem;
            this.data = data;
            this.id = id;

            if (clashItemNew != null)
            {
                caption = MarkersHelperShared.GetClashCaption(clashItemNew, id);
            }
            else
            {
                caption = MarkersHelperShared.GetClashCaption(clashItemOld, id);
            }
        }

        /// <summary>
        /// Drops the view reference and its handlers without returning the view to the pool, unlike
        /// Release.
        /// </summary>
        public void ForgetView()
        {
            if (_view == null)
            {
                return;
            }

            _view.onAreaClicked -= AreaClicked;
            _view.onAreaDoubleClicked -= AreaDoubleClicked;
            _view = null;
        }

        public void Toggle(bool on)
        {
            selected = on;
            RefreshView();
        }

        public bool IsToggled => selected;

        private void RefreshView()
        {
            if (view != null)
            {
                view.Refresh(this);
            }
        }

        private void AreaClicked()
        {
            onAreaClicked?.Invoke();
        }

        private void AreaDoubleClicked()
        {
            onAreaDoubleClicked?.Invoke();
        }

        public void Create(Transform parent)
        {
            if (!IsViewExist)
            {
                _view = ElementsPool.Spawn(prefab, parent);
                SubscribeForEvents();
                RefreshView();
            }
        }

        /// <summary>
        /// Only y is used and x is ignored; ClashView6.SetY places the row at negative y.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                _view.SetY(y);
            }
        }

        public void Release()
        {
            if (IsViewExist)
            {
                UnsubscribeFromEvents();
                ElementsPool.Release(_view, false);
                _view = null;
            }
        }

        private void SubscribeForEvents()
        {
            _view.onAreaClicked += AreaClicked;
            _view.onAreaDoubleClicked += AreaDoubleClicked;
        }

        private void UnsubscribeFromEvents()
        {
            _view.onAreaClicked -= AreaClicked;
            _view.onAreaDoubleClicked -= AreaDoubleClicked;
        }
    }
}
