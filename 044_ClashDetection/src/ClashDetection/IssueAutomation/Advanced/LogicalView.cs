using System;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;
using UserText = aux.UserText;

namespace ClashDetection.IssueAutomation.Advanced
{
    /// <summary>
    /// Shows the AND or OR label between automation rows and reports when it is clicked. Clicking
    /// does not change the operator here. The owner toggles it and calls Refresh with the new
    /// value.
    /// </summary>
    public class LogicalView : MonoBehaviour
    {
        [SerializeField] public float height;
        [SerializeField] private RectTransform rt;
        [SerializeField] private Button andOrButton;
        [SerializeField] private ZText andOrLabel;

        public RectTransform RectTransform => rt;

        public event Action OnAndOrToggleClicked;

        private void Start()
        {
            andOrButton.onClick.AddListener(HandleAndOrToggle);
        }

        public void Refresh(bool isVisible, SLogicalOPEnum logicalOP, bool isViewOnly)
        {
            gameObject.SetActive(isVisible);
            
            // In view-only mode the button is made passive, and the label still shows the
            // operator.
            UIHelperShared.SetPassive(andOrButton, isViewOnly);
            // Every value other than And is shown as OR.
            andOrLabel.text = logicalOP == SLogicalOPEnum.And ? UserText.AND : UserText.OR;
        }

        private void HandleAndOrToggle()
        {
            OnAndOrToggleClicked?.Invoke();
        }
    }
}
