/*
 * A Unity cell view for one video grid item. It draws a RefreshData and reports pointer clicks and
 * checkbox changes through OnClicked and OnSelected, which are wired in Awake. Its size comes from
 * its RectTransform, and SetPosition places it by anchored position.
 */
using System;
using aux;
using ui6;
using ui7;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui5;
using EventSystems = UnityEngine.EventSystems;

namespace CyteMex
{
    public sealed class VideoItemGridView : UnityEngine.EventSystems.UIBehaviour, IGalleryItemView, IHasHeight, IHasWidth
    {
        #region Inspectors
        [HeaderAttribute("Common")]
        [SerializeField] RectTransform rectTransform;

        [SpaceAttribute]
        [SerializeField] Checkbox7 selectCheckbox;
        [SerializeField] UI7StyleControllerBase itemStyleController;

        [SpaceAttribute]
        [SerializeField] Area5 interactiveButton;
        [SerializeField] GameObject loadedFrame;
        
        [HeaderAttribute("Preview")]
        [SerializeField] GridItemPreviewView previewView;

        [HeaderAttribute("Item attributes")]
        [SerializeField] Text titleLabel;
        #endregion
        
        public event Action OnClicked;
        public event Action<bool> OnSelected;

        public struct RefreshData
        {
            public string Title;
            public bool IsLoaded;
            /// <summary>
            /// Null hides the checkbox. True or false shows it in that state.
            /// </summary>
            public bool? IsSelected;
            
            public bool IsPreviewLoaded;
            public Texture Preview;
        }
        
        public float width => rectTransform.rect.width;
        public float height => rectTransform.rect.height;
        
        private void FireOnSelected(bool value)
        {
            OnSelected?.Invoke(value);
        }

        private void FireOnClicked()
        {
            OnClicked?.Invoke();
        }
        
        public void Release()
        {
            // Clears both events so that a presenter no longer attached to this view stops
            // receiving its clicks and selections.
            OnClicked = null;
            OnSelected = null;
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }

        public void Refresh(RefreshData data)
        {
            loadedFrame.SetActive(data.IsLoaded);
            titleLabel.text = data.Title;

            // CreateSprite receives the preview only when it is a Texture2D. Other texture types,
            // and a null preview, pass null.
            var sprite = TextureHelper.CreateSprite(data.Preview as Texture2D);
            previewView.Refresh(data.IsPreviewLoaded, sprite);

            // The checkbox is visible only in select mode. Null and false both render as Unchecked
            // with style layer 0, and true renders as Checked with style layer 1.
            selectCheckbox.gameObject.SetActive(data.IsSelected != null);
            var isChecked = data.IsSelected == true;
            selectCheckbox.SetState(isChecked ? CheckboxStatesEnum.Checked : CheckboxStatesEnum.Unchecked, false);
            itemStyleController.SetStyleLayer(isChecked ? 1 : 0);
        }
        
        protected override void Awake()
        {
            base.Awake();

            // Pointer clicks on the interactive area raise OnClicked, and checkbox changes raise
            // OnSelected with the new state.
            interactiveButton.onPointerClickWasOccurred += _ => FireOnClicked();
            selectCheckbox.CheckedChanged += FireOnSelected;
        }
    }
}
