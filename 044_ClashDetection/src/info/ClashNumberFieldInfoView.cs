/*
 * Shows a clash number as a button whose click calls a callback supplied with the data. Refresh
 * replaces the callback rather than adding to it, so only the latest one runs. Clear drops the
 * callback, so clicks afterwards do nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace info {
    public class ClashNumberFieldInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.ClashNum> {
        [SerializeField] private GameObject container;
        [SerializeField] private Button numberBtn;
        [SerializeField] private ZText numberLabel;

        string IInfoFieldView.FieldName { set { } }

        private event Action ClickHandler;

        private void Awake() {
            numberBtn.onClick.AddListener(HandleClick);
        }

        public void SetVisible(bool visible) {
            container.SetActive(visible);
        }

        private void HandleClick() {
            ClickHandler?.Invoke();
        }

        public void Clear() {
            ClickHandler = null;
        }

        public void Refresh(IssueInfoData.ClashNum data) {
            ClickHandler = data.ClickHandler;
            numberBtn.interactable = data.isClickable;
            numberLabel.text = data.number;
        }
    }
}
