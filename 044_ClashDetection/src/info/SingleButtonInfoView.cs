/*
 * Wraps one button and forwards its clicks to the handler given by the latest Refresh. The handler
 * is set in Refresh and reset to null by Clear.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class SingleButtonInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.SingleButton>
    {
        #region Properties

        string IInfoFieldView.FieldName
        {
            set { }
        }

        #endregion


        #region Exposed Fields

        [SerializeField] private GameObject container = null;
        [SerializeField] private Button     button    = null;

        #endregion


        #region Private Fields

        /// <summary>
        /// Replaced, not added to, in Refresh, so only the latest handler runs.
        /// </summary>
        private event Action ClickHandler;

        #endregion


        #region Monobehaviour

        private void Awake()
        {
            button.onClick.AddListener(HandleClick);
        }

        #endregion


        #region Exposed Methods

        public void SetVisible(bool visible)
        {
            container.SetActive(visible);
        }

        private void HandleClick()
        {
            // Does nothing before the first Refresh or after Clear.
            ClickHandler?.Invoke();
        }

        public void Clear()
        {
            ClickHandler = null;
        }

        public void Refresh(IssueInfoData.SingleButton data)
        {
            ClickHandler = data.ClickHandler;
        }

        #endregion
    }
}
