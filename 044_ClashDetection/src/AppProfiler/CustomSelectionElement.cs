/*
 * Wraps a serialized button and a text label. Awake hooks the button so that each click raises
 * OnClick, and SetButtonText replaces the label's text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace AppProfiler
{
    public class CustomSelectionElement : MonoBehaviour
    {
        [SerializeField] private Button clickArea;
        [SerializeField] private Text buttonTitle;

        public event Action OnClick;
        private void Awake()
        {
            clickArea.onClick.AddListener(clickArea_ClickHandler);
        }

        private void clickArea_ClickHandler()
        {
            OnClick?.Invoke();
        }
        public void SetButtonText(string str)
        {
            buttonTitle.text = str;
        }
    }
}
