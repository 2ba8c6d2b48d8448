/*
 * Shows the attachment state for several issues at once as a caption, a hint and a button with its
 * own caption. Refresh sets the selection background, whether the button can be clicked, the three
 * texts and the click handler. Clicks go to that handler until Clear resets it. Refresh and Clear
 * are explicit interface implementations, so callers reach them only through the interface.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class RFIAttachmentStateMultiInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.MultiRFIAttachment>
    {
        #region Properties

        string IInfoFieldView.FieldName
        {
            set { }
        }

        #endregion
        

        [SerializeField] private GameObject container = null;
        [SerializeField] private Image      bg = null;

        [SerializeField]
        private Button buttonElement = default;

        [SerializeField]
        private ZText buttonLabel = default;

        [SerializeField]
        private ZText mainLabel = default;

        [SerializeField]
        private ZText hintLabel = default;

        #region Private Fields

        /// <summary>
        /// Replaced, not added to, on each Refresh.
        /// </summary>
        private event Action ClickHandler;

        #endregion

        #region Monobehaviour

        private void Awake()
        {
            buttonElement.onClick.AddListener(ButtonElement_clickCallback);
        }

        #endregion
        #region Exposed Methods

        private void ButtonElement_clickCallback()
        {
            // Does nothing after Clear or when the data had no handler.
            ClickHandler?.Invoke();
        }

        void IInfoFieldView.Clear()
        {
            ClickHandler = null;
        }

        public void SetVisible(bool visible)
        {
            container.SetActive(visible);
        }

        void IRefreshableBy<IssueInfoData.MultiRFIAttachment>.Refresh(IssueInfoData.MultiRFIAttachment data)
        {
            ClickHandler = data.ClickHandler;
            // Uses the same highlight colour as the other info views when the field is selected.
            bg.color = data.isSelected ? ColorsDef.lightBlueInfo : Color.white;
            buttonElement.interactable = data.isInteractable;
            buttonLabel.text = data.btnCaption;
            mainLabel.text = data.mainCaption;
            hintLabel.text = data.hintCaption;
        }

        #endregion
    }
}
