/*
 * Holds the view and the presenter of one context-menu option. The view shows a caption, forwards
 * its button's clicks and can measure the width a caption needs. The presenter keeps the option
 * data and an interactable flag and pushes both to the view whenever a view exists.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ralveto.Utility;

namespace ui7
{
    public class ContextMenuDropdownListElement7 : SelectedDropdownListElement7Base, ui6.IClickable
    {
        [SerializeField] private ZText label;
        [SerializeField] private Button button;
        [SerializeField] private InteractableBehaviour interactableBehaviour;
        
        /// <summary>
        /// Added to the measured text width, so a caption that measures 100 gives a preferred width
        /// of 132.
        /// </summary>
        private const int HORIZONTAL_PADDING = 32;

        public event Action OnClick;
        public bool IsInteractable => interactableBehaviour.IsInteractable;

        public void SetInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
        }
        
        protected override void Awake()
        {
            base.Awake();
            
            button.onClick.AddListener(OnClickHandler);
        }

        private void OnClickHandler()
        {
            OnClick?.Invoke();
        }

        public void Refresh(string labelText)
        {
            label.text = labelText;
        }

        public float CalculatePreferredWidth(string text)
        {
            Vector2 size = Vector2.zero;
            return UIHelperShared.GetPreferredWidth(label, ref size, text) + HORIZONTAL_PADDING;
        }
    }
    
    public class ContextMenuDropdownListElement7Presenter : SelfSelectablePresenter<ContextMenuDropdownListElement7, ContextMenuDropdownListElement7Options>,
        IHasCaption
    {
        /// <summary>
        /// Starts false, so a refreshed view stays non-interactable until SetInteractible(true) is
        /// called.
        /// </summary>
        private bool isInteractibe;
        
        public string Caption => data.Caption;

        public ContextMenuDropdownListElement7Presenter(ContextMenuDropdownListElement7Options data, 
            ContextMenuDropdownListElement7 prefab, float height) : base(data, prefab, height)
        {
        }

        protected override void RefreshView()
        {
            base.RefreshView();

            if (!IsViewExist)
            {
                return;
            }

            View.Refresh(data.Caption);
            View.SetInteractable(isInteractibe);
        }

        /// <summary>
        /// The flag is stored as well as applied, so a view created later receives it in
        /// RefreshView.
        /// </summary>
        public void SetInteractible(bool isInteractibe)
        {
            this.isInteractibe = isInteractibe;

            if (IsViewExist)
            {
                View.SetInteractable(isInteractibe);
            }
        }
    }
}
