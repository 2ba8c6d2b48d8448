/*
 * Shows a caption for the item an RFI resulted in and opens the stored URL when clicked. Refresh
 * stores the URL and sets the caption; Clear drops the URL so a later click does nothing. The
 * click listener is added in Start.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class RFIResultedInInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.RFIResultedIn>
    {
        #region Properties

        string IInfoFieldView.FieldName
        {
            set { }
        }

        #endregion


        #region Exposed Fields

        [SerializeField] private GameObject container      = null;
        [SerializeField] private Button     goToUrlButton  = null;
        [SerializeField] private ZText      urlLabel       = null;

        #endregion


        #region Private fields

        /// <summary>
        /// Read only on click, so it must come from the latest Refresh.
        /// </summary>
        string lastRefreshedUrl;

        #endregion


        #region Monobehaviour

        private void Start()
        {
            goToUrlButton.onClick.AddListener(HandleUrlButtonClick);
        }

        #endregion


        #region Exposed Methods

        public void Refresh(IssueInfoData.RFIResultedIn data)
        {
            lastRefreshedUrl = data.url;
            urlLabel.text = data.caption;
        }

        public void SetVisible(bool visible)
        {
            container.SetActive(visible);
        }

        void IInfoFieldView.Clear()
        {
            // The caption text is left as it was; only the click target is removed.
            lastRefreshedUrl = null;
        }

        #endregion


        #region Private section

        private void HandleUrlButtonClick()
        {
            // A null or empty URL makes the click do nothing.
            if (string.IsNullOrEmpty(lastRefreshedUrl) is false)
            {
                UnityHelpersShared.OpenURL(lastRefreshedUrl);
            }
        }
        
        #endregion
    }
}
