/*
 * Popup where the user picks a category and property, returning the chosen attribute through the
 * callback given to Show. Awake feeds the picker the Panels3D singleton's data source and keeps OK
 * enabled only while a property is selected. Show clears the picker each time; OK passes the
 * attribute, cancel drops the callback uncalled.
 */
using ClashDetection.TestPanel;
using ClashDetection.GroupingPopupComponents;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ralveto.db;
using static global::CategoryAndPropertyPickers;

namespace ClashDetection
{
    public class SelectPropertyPopup : PopupBase
    {
        public static SelectPropertyPopup Instance => aux.Singleton<SelectPropertyPopup>.Instance;

        [SerializeField] private SelectPropertyPopupView view;

        /// <summary>
        /// Cleared on either close, so one Show leads to at most one callback call.
        /// </summary>
        private Action<AttribBase> callback;

        protected override PopupBaseView baseView => view;

        protected override void Awake()
        {
            base.Awake();
            PropertyConditionDataSource dataSource = aux.LSingleton<global::Panels3D>.Instance.dataSource;
            view.CategoryAndPropPicker.Init(dataSource);
            view.CategoryAndPropPicker.OnUserChangedSelection += RefreshOkButtonIsInteractable;
        }
        
        public void Show(Action<AttribBase> callback)
        {
            this.callback = callback;
            // Clears any earlier choice, so each Show starts empty with OK disabled.
            view.CategoryAndPropPicker.SetData(null, null);
            RefreshOkButtonIsInteractable();
            SetIsActive(true);
        }

        protected override void OnCloseWithCancelHandler()
        {
            callback = null;
            SetIsActive(false);
        }

        protected override void OnCloseWithOkHandler()
        {
            // The field is cleared before invoking, so a callback that calls Show again keeps its
            // new callback.
            Action<AttribBase> callback = this.callback;
            this.callback = null;
            callback?.Invoke(GetAttrib());
            SetIsActive(false);
        }

        private void RefreshOkButtonIsInteractable()
        {
            view.ButtonOk.interactable = view.CategoryAndPropPicker.currentProperty != null;
        }                

        private AttribBase GetAttrib()
        {
            var selectedProperty = view.CategoryAndPropPicker.currentProperty;
            // Null when no property is selected, though OK is disabled in that case.
            var selectedPropertyAttrib = selectedProperty?.Attribute;
            return selectedPropertyAttrib;
        }
    }    
}
