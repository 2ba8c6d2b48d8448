/*
 * Renders the name half of a revision row: a caption and a click area whose OnClick is re-raised
 * as OnClicked. The selection and passive flags are stored and merged into one click-area state,
 * and the button controller is exposed so the presenter can link it with the row's column half.
 */
using System;
using SelInspector;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.MultiClashTestRevision
{
    public class MultiRevisionMainView : MonoBehaviour
    {
        [SerializeField] private MultiStateButton6 clickArea;
        [SerializeField] private Text caption;
        [Space]
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private ButtonStateController buttonStateController;

        public event Action OnClicked;

        private bool isPassive = false;
        private bool isSelected = false;

        private void Awake()
        {
            clickArea.OnClick.AddListener(() =>
            {
                OnClicked?.Invoke();
            });
        }

        public ButtonStateController GetButtonStateController()
        {
            return buttonStateController;
        }
        public void SetIsPassive(bool value)
        {
            isPassive = value;
            RefreshStyle();
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
            RefreshStyle();
        }

        /// <summary>
        /// Selected gives state 1 even when passive; passive alone gives 2; otherwise the state is
        /// 0.
        /// </summary>
        private void RefreshStyle()
        {
            clickArea.SetState(isSelected ? 1 : (isPassive ? 2 : 0));
        }

        /// <summary>
        /// Null or empty input becomes an empty string, so the text is never set to null.
        /// </summary>
        public void SetCaption(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                caption.text = string.Empty;
                return;
            }

            caption.text = value;
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }
    }
}
