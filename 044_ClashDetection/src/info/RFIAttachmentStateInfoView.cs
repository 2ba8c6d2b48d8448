/*
 * Drives the button that attaches or detaches an issue, with a progress animation and an error
 * line. Refresh picks the button caption from isAttached and stores the click handler. While a
 * change is pending it disables the button, plays the animation and shows any error text. Clicks
 * pass the button's RectTransform, cached in Awake, to the handler.
 */
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public sealed class RFIAttachmentStateInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.RFIAttachment>
    {
        #region Properties

        string IInfoFieldView.FieldName
        {
            set { }
        }

        #endregion


        #region Exposed Fields

        [SerializeField] private GameObject        container = null;
        [SerializeField] private Button            button = null;
        [SerializeField] private ZText             buttonLabel = null;
        [SerializeField] private RawImageAnimation progressAnimation = null;
        [SerializeField] private GameObject        progressAnimationHolder = null;
        [SerializeField] private GameObject        errorHolder = null;
        [SerializeField] private ZText             errorLabel = null;

        #endregion


        #region Private Fields

        RectTransform buttonTransform;

        #endregion
        

        #region Exposed Methods

        public void SetVisible(bool visible)
        {
            container.gameObject.SetActive(visible);
        }

        public void Refresh(IssueInfoData.RFIAttachment data)
        {
            buttonLabel.text = data.isAttached
                ? UserText.DetachIssueFromProcore
                : UserText.ElevateIssueToProcoreRFI;

            ClickHandler = data.clickHandler;
            // Without a handler the button is not interactable; while a change is pending its
            // component is disabled as well.
            button.interactable = data.clickHandler != null;
            button.enabled = data.isWaitingForChange is false;

            // The holder follows the waiting flag, and the animation is started or stopped to
            // match.
            progressAnimationHolder.SetActive(data.isWaitingForChange);
            if (data.isWaitingForChange)
            {
                progressAnimation.Play();
            }
            else
            {
                progressAnimation.Stop();
            }

            var hasError = string.IsNullOrEmpty(data.errorMessage) is false;
            // An empty or null message hides the error line; the old text stays in the label but
            // is not shown.
            errorHolder.SetActive(hasError);

            if (hasError)
            {
                errorLabel.text = data.errorMessage;
            }
        }

        public void Clear()
        {
            ClickHandler = null;
        }

        #endregion


        #region Monobehaviour

        private void Awake()
        {
            // Cached once so each click passes the same RectTransform.
            buttonTransform = button.GetComponent<RectTransform>();
            button.onClick.AddListener(HandleClick);

            var animationState = progressAnimation.AnimationState;
            // When the animation is idle at startup, its holder is hidden until a Refresh with a
            // pending change shows it.
            if (animationState == Animatable5.AnimationStateEnum.Idle)
            {
                progressAnimationHolder.gameObject.SetActive(false);
            }
        }

        #endregion


        #region Private section

        /// <summary>
        /// Assigned, not added to, in Refresh, so it holds only the latest handler.
        /// </summary>
        private event InfoFieldButtonClickDelegate ClickHandler;

        private void HandleClick()
        {
            ClickHandler?.Invoke(buttonTransform);
        }

        #endregion
    }
}
