/*
 * A small token between two conditions that shows AND or OR and an optional NOT marker, and
 * reports clicks on either as events without changing any state itself.
 */
using aux;
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace FindItems
{
    /// <summary>
    /// v2.1
    /// UI element used to indicate the logical operation of the item above and below
    /// </summary>
    public class LogicalTokenView : BaseView5
    {
        [SerializeField] public float height;

        [SerializeField] private Button andOrButton;
        [SerializeField] private ZText andOrLabel;
        [SerializeField] private Button notElement;
        
        public event Action OnAndOrToggleClicked;
        public event Action OnClicked_NOT;

        private void Start()
        {
            andOrButton.onClick.AddListener(HandleAndOrToggle);
            notElement.onClick.AddListener(HandleNotClick);
        }

        public RectTransform RectTransform => thisContainer;
        
        /// <summary>
        /// Any value other than AND is labelled OR. When the operation is NOT, the AND/OR button is
        /// hidden entirely, while the NOT marker follows isNot on its own.
        /// </summary>
        public void Refresh(LogicalOP logical, bool isNot)
        {
            andOrLabel.text = logical == LogicalOP.AND ? UserText.AND : UserText.OR;
            andOrButton.gameObject.SetActive(logical != LogicalOP.NOT);
            notElement.gameObject.SetActive(isNot);
        }

        private void HandleAndOrToggle()
        {
            OnAndOrToggleClicked?.Invoke();
        }
        
        private void HandleNotClick()
        {
            OnClicked_NOT?.Invoke();
        }
    }
}
