/*
 * Renders the name half of an archived-test row: a caption, a click area and a separate toggle,
 * each re-raised as its own event. SetIsSelected drives both controls together so both show the
 * same selection, and SetPosition places the row by anchored position.
 */
using System;
using SelInspector;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.ArchivedTestsScreen
{
    public class ArchivedTestMainView : MonoBehaviour
    {
        [SerializeField] private Text caption;
        [SerializeField] private ToggleButton6 toggleClickArea;
        [SerializeField] private MultiStateButton6 clickArea;
        [SerializeField] private ButtonStateController buttonStateController;
        [SerializeField] private RectTransform rectTransform;

        public event Action OnClicked;
        public event Action OnToggleClicked;

        private void Awake()
        {
            clickArea.OnClick.AddListener(() =>
            {
                OnClicked?.Invoke();
            });

            toggleClickArea.OnClick.AddListener(() =>
            {
                OnToggleClicked?.Invoke();
            });
        }

        public ButtonStateController GetButtonController()
        {
            return buttonStateController;
        }

        public void Refresh(string name)
        {
            caption.text = name;
        }

        /// <summary>
        /// The click area takes state index 1 when selected and 0 otherwise; the toggle receives
        /// the same flag as a bool.
        /// </summary>
        public void SetIsSelected(bool value)
        {
            clickArea.SetState(value ? 1 : 0);
            toggleClickArea.SetState(value);
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }
    }
}
