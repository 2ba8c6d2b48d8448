/*
 * Holds the selection state and the deferred repaint cycle shared by radio groups. Changing
 * SelectedItem, Start and subclasses set a repaint flag, and Update calls Repaint through
 * UpdateImpl only while Holder is visible, so requests made while hidden wait until it is shown.
 * Items passed to Initialize route their actions to OnActionHandler, which raises
 * OnItemWasClicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class RadioGroupBase5<DataType> : UIBehaviour
    {
        protected IEqualityComparer<DataType> equalityComparer;
        protected IReadOnlyList<DataType> models;

        #region SELECTED

        public event Action OnSelectedItemWasChanged;

        private DataType _selectedItem;

        public DataType SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                // A value equal to the current one, under the default comparer set in the
                // constructor, neither raises the event nor requests a repaint.
                if (equalityComparer.Equals(_selectedItem, value))
                    return;

                _selectedItem = value;

                FireOnSelectedItemWasChanged();

                FireRepaintRequest();
            }
        }

        protected void FireOnSelectedItemWasChanged()
        {
            OnSelectedItemWasChanged?.Invoke();
        }

        #endregion

        #region ON_CLICK

        public event Action<DataType> OnItemWasClicked;

        protected void FireOnOnItemWasClicked(DataType model)
        {
            OnItemWasClicked?.Invoke(model);
        }

        #endregion

        #region ROOT

        public RectTransform Holder { get; private set; }

        #endregion

        #region REPAINT

        protected bool doesNeedRepaint;
        protected abstract void Repaint();

        private bool doesNeedRepaintNextFrame;

        #endregion

        protected RadioGroupBase5()
        {
            equalityComparer = EqualityComparer<DataType>.Default;
        }

        #region CALLBACKS

        protected override void Awake()
        {
            Holder = GetComponent<RectTransform>();
        }

        protected override void Start()
        {
            FireRepaintRequest();
        }

        private void Update()
        {
            if (!UIHelper.IsVisible(Holder))
            {
                return;
            }

            UpdateImpl();
        }

        #endregion


        protected virtual void UpdateImpl()
        {
            if (doesNeedRepaint || doesNeedRepaintNextFrame)
            {
                // The next-frame flag is cleared before Repaint and doesNeedRepaint after it. A
                // request made inside Repaint therefore survives only when it goes through
                // FireRepaintRequestNextFrame.
                doesNeedRepaintNextFrame = false;
                
                Repaint();

                doesNeedRepaint = false;
            }
        }

        protected virtual void OnActionHandler(DataType model)
        {
            FireOnOnItemWasClicked(model);
        }

        /// <summary>
        /// Null is ignored. Each call adds another OnAction subscription, so initializing the same
        /// item twice runs OnActionHandler twice per action.
        /// </summary>
        protected virtual void Initialize(BaseRadioGroupItem5<DataType> itemController)
        {
            if (itemController == null)
                return;

            itemController.Release();
            itemController.OnAction += OnActionHandler;
        }

        public void FireRepaintRequest() => doesNeedRepaint = true;
        public void FireRepaintRequestNextFrame() => doesNeedRepaintNextFrame = true;
    }
}
