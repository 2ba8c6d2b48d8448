/*
 * Base class for radio-style groups: it holds the selected item, raises selection and click
 * events, and defers redraws to LateUpdate. Setters only call FireRefreshRequest, which sets
 * doesNeedRefresh. Each LateUpdate on a visible group calls LateUpdateImpl, which runs RefreshImpl
 * once and clears the flag, so several changes in one frame cost a single refresh. Item views
 * passed to Initialize forward their actions to OnActionHandler, which raises OnItemWasClicked.
 * Awake caches the required Area as Holder.
 */
namespace ui
{
    using System;
    using System.Collections.Generic;
    using common;
    using UnityEngine;
    
    [RequireComponent(typeof(Area))]
    public abstract class BaseRadioGroup<DataType> : MonoBehaviour
    {
        protected bool doesNeedRefresh;

        /// <summary>
        /// Used by SelectedItem to detect assignments that change nothing; subclasses can replace
        /// it for models without suitable value equality.
        /// </summary>
        protected IEqualityComparer<DataType> equalityComparer = EqualityComparer<DataType>.Default;
        private DataType _selectedItem;
        
        public Area Holder { get; protected set; }


        public bool IsVisible
        {
            get
            {
                return UIHelper.IsVisible(this.transform);
            }
        }

        public bool Passive
        {
            get => !Holder.Interactable;
            set => Holder.Passive = value;
        }

        public void FireRefreshRequest()
        {
            this.doesNeedRefresh = true;
        }

        protected abstract void RefreshImpl();

        public DataType SelectedItem
        {
            get
            {
                return this._selectedItem;
            }
            set
            {
                // An equal value raises nothing; otherwise the change event fires before the
                // refresh is queued, and handlers already see the new SelectedItem.
                bool isEquals = equalityComparer.Equals(_selectedItem, value);
                if (isEquals)
                {
                    return;
                }
                this._selectedItem = value;
                this.FireOnSelectedItemWasChanged();
                this.FireRefreshRequest();
            }
        }
        public event Action<DataType> OnSelectedItemWasChanged;
        protected void FireOnSelectedItemWasChanged()
        {
            this.OnSelectedItemWasChanged?.Invoke(this.SelectedItem);
        }

        public event Action<DataType> OnItemWasClicked;
        protected void FireOnOnItemWasClicked(DataType model)
        {
            this.OnItemWasClicked?.Invoke(model);
        }

        protected virtual void Awake() 
        {
            this.Holder = this.GetComponent<Area>();
        }

        protected virtual void Start() 
        {
            this.Holder.clickCallback += () =>
            {
            };
        }

        protected virtual void OnActionHandler(DataType model)
        {
            FireOnOnItemWasClicked(model);
        }

        protected virtual void Initialize(BaseRadioGroupItem<DataType> itemController)
        {
            if (itemController == null)
            {
                return;
            }
            itemController.Reset();
            itemController.OnAction += OnActionHandler;
        }

        private void LateUpdate()
        {
            // Hidden groups skip LateUpdateImpl entirely, so refresh requests made while hidden
            // wait until the group becomes visible.
            if (!IsVisible)
            {
                return;
            }
            this.LateUpdateImpl();
        }

        protected virtual void LateUpdateImpl() 
        {
            if (!this.doesNeedRefresh)
            {
                return;
            }
            this.RefreshImpl();
            this.doesNeedRefresh = false;
        }
    }
}
