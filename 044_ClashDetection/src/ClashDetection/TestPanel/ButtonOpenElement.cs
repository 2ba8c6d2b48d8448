/*
 * Selectable button in the test panel. Awake forwards Button clicks to OnClick, SetIsSelected
 * switches StyleController between states 1 and 0, and SetPosition places it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.TestPanel
{
    public class ButtonOpenElement : MonoBehaviour
    {
        [SerializeField] private RectTransform RectTransform;
        [SerializeField] private Button ClickArea;
        [SerializeField] private MultiStateButton6 StyleController;

        public event Action OnClick;
        
        private void Awake()
        {
            ClickArea.onClick.AddListener(() => OnClick?.Invoke());
        }

        public void SetIsSelected(bool value)
        {
            StyleController.SetState(value ? 1 : 0);
        }

        public void SetPosition(float x, float y)
        {
            // y is negated, so callers pass a downward distance from the anchor.
            RectTransform.anchoredPosition = new Vector2(x, -y);
        }
    }
}
