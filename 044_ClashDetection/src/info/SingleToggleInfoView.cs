/*
 * Shows one toggle whose state and interactability come from the refresh data and whose clicks
 * call the data's edit handler. The view does not change the state on its own; it shows data.state
 * from the latest Refresh.
 */
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class SingleToggleInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.SingleToggle>
    {
        #region Properties

        string IInfoFieldView.FieldName
        {
            set { }
        }

        #endregion


        #region Exposed Fields

        [SerializeField] private GameObject container = null;
        [SerializeField] private ToggleButton6 toggle = null;

        #endregion


        #region Private Fields

        /// <summary>
        /// Holds the edit handler from the latest Refresh; Clear sets it to null.
        /// </summary>
        private System.Action OnEdit;

        #endregion


        #region Monobehaviour

        private void Awake()
        {
            toggle.OnClick.AddListener(ToggleBtn_OnClick);
        }

        #endregion


        #region Exposed Methods

        void IRefreshableBy<IssueInfoData.SingleToggle>.Refresh(IssueInfoData.SingleToggle data)
        {
            OnEdit = data.EditHandler;
            // Interactability is set before the state, and both come from the same data object.
            toggle.SetInteractable(data.isInteractable);
            toggle.SetState(data.state);
        }

        void IInfoFieldView.SetVisible(bool visible)
        {
            container.SetActive(visible);
        }

        void IInfoFieldView.Clear()
        {
            OnEdit = null;
        }

        #endregion


        #region Private section

        private void ToggleBtn_OnClick()
        {
            // Nothing runs when there is no handler.
            OnEdit?.Invoke();
        }

        #endregion
    }
}
