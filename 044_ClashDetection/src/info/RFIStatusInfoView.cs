/*
 * Shows an RFI status as a single text label taken from the refresh data.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class RFIStatusInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.RFIStatus>
    {
        #region Properties

        string IInfoFieldView.FieldName
        {
            set { }
        }

        #endregion


        #region Exposed Fields

        [SerializeField] private GameObject container = null;
        [SerializeField] private ZText statusLabel = null;

        #endregion


        #region Exposed Methods

        public void Refresh(IssueInfoData.RFIStatus data)
        {
            statusLabel.text = data.statusCaption;
        }
        
        public void SetVisible(bool visible)
        {
            container.SetActive(visible);
        }

        /// <summary>
        /// There are no handlers or state to reset; the label keeps its text.
        /// </summary>
        void IInfoFieldView.Clear()
        {

        }

        #endregion
    }
}
