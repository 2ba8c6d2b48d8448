/*
 * Keeps a scene row's column data, selection and hover state whether or not its
 * SceneAddContainerElement view currently exists. A row released by the list and created again
 * later is rebuilt from this state. Each setter stores its value first and updates the view only
 * if one is present. SubscribeForView applies the stored data and selection to a new view and
 * hooks its click events, which are raised again as this presenter's own events.
 */
using System;

namespace ui.screens.SceneAndScheduler
{

    public class SceneAddContainerPresenter : ui6.Presenter<SceneAddContainerElement>
    {
        public event Action OnClick;
        public event Action OnRightClick;

        private bool isSelected;
        private bool isHover;

        /// <summary>
        /// Cell data in column order; each entry also carries its cell's width.
        /// </summary>
        public ColumnData[] datas;

        public SceneAddContainerPresenter(SceneAddContainerElement prefab) : base(prefab)
        {

        }

        public void ResetBeforeRelease()
        {
            if (IsViewExist)
            {
                View.ResetBeforeRelease();
            }
        }

        /// <summary>
        /// Updates every entry of the given type, then rebuilds the view's cells, since only
        /// SetElements redraws the text.
        /// </summary>
        public void SetData(ColumnType type, string value)
        {
            for (int i = 0; i < datas.Length; i++)
            {
                if (datas[i].Type == type)
                {
                    datas[i].Value = value;
                }
            }
            if (IsViewExist)
            {
                View.SetElements(datas);
            }
        }

        public void RefreshData(ColumnData[] datas)
        {
            this.datas = datas;
            if (IsViewExist)
            {
                View.SetElements(datas);
            }
        }

        /// <summary>
        /// Widths are also written into datas, so a view created later gets them through
        /// SetElements.
        /// </summary>
        public void RefreshSize(float[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                datas[i].Width = arr[i];
            }
            if (IsViewExist)
            {
                View.SetElementsWidth(arr);
            }
        }

        public void SetIsHover(bool hover)
        {
            isHover = hover;
            if (IsViewExist)
            {
                View.SetIsHover(hover);
            }
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
            if (IsViewExist)
            {
                View.SetIsSelected(value);
            }
        }

        /// <summary>
        /// Returns null while the row has no view.
        /// </summary>
        public SelInspector.ButtonStateController GetButtonController()
        {
            if (IsViewExist)
            {
                return View.GetButtonController();
            }
            return null;
        }

        protected override void RefreshView()
        {
            
        }

        /// <summary>
        /// Runs when a view is attached: fills its cells from datas, restores selection, then hooks
        /// click events.
        /// </summary>
        protected override void SubscribeForView()
        {
            View.SetElements(datas);
            View.SetIsSelected(isSelected);
            SubscribeToEvents();
        }

        protected override void UnsubscribeFromView()
        {
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            View.OnClick += View_OnClick;
            View.OnRightClick += View_OnRightClick;
        }

        private void UnsubscribeFromEvents()
        {
            View.OnClick -= View_OnClick;
            View.OnRightClick -= View_OnRightClick;
        }

        private void View_OnRightClick()
        {
            OnRightClick?.Invoke();
        }

        private void View_OnClick()
        {
            OnClick?.Invoke();
        }
    }

}
