/*
 * Row view for one set in the set picker. Awake forwards clicks on the multi-state button and on
 * the toggle as OnClicked and OnToggleClicked, and sets the container height to the shared UI
 * element height. The setters only switch icons, text and states. Selection drives the button
 * (state 1 or 0) and the toggle together.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace AppSetPicker
{
    public class SetElement : BaseView5
    {
        //To optimize layout, we set different offset of Selection highlight with strech, 
        //otherwise offset comes from additional layout group
        private const int selectionBGOffsetWithToggle = 54;
		/// <summary>
		/// These are left offsets for the stretched highlight: 54 with the toggle column shown and
		/// 30 without it, so the highlight's left edge sits 24 units further in when the toggle is
		/// visible.
		/// </summary>
		private const int selectionBGOffsetWithoutToggle = 30;
		[SerializeField] Text textName = default;
        [SerializeField] MultiStateButton6 multiStateButton = default;

        [SerializeField] ToggleButton6 toggleButton = default;
        [SerializeField] GameObject toggleContent = default;

		[SerializeField] GameObject iconBroken = default;
        [SerializeField] GameObject iconShared = default;
        [SerializeField] GameObject iconHomeSet = default;
        [SerializeField] RectTransform selectionBackground = default;

        public event Action OnClicked;
        public event Action OnToggleClicked;

        void Awake()
        {
            multiStateButton.OnClick.AddListener(()=> OnClicked?.Invoke());
            toggleButton.OnClick.AddListener(() => OnToggleClicked?.Invoke());
            // Only the height is overwritten; the width keeps its current sizeDelta.x.
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, HelperV5.UIElementHeight);
		}

        public void SetIsToggleEnabled(bool value)
        {
            toggleContent.SetActive(value);
            // For example, true shows the toggle content and sets the highlight's left offset to
            // 54; false hides it and uses 30.
            UIHelperShared.SetLeft(selectionBackground, value ? selectionBGOffsetWithToggle : selectionBGOffsetWithoutToggle);
		}

        public void SetIsHomeSet(bool value)
        {
            iconHomeSet.SetActive(value);
        }

        public void SetName(string name)
        {
            textName.text = name;
        }

        public void SetIsSelected(bool value)
        {
            // Selected maps to button state 1 and unselected to 0. The toggle gets the same value,
            // so both controls show the same selection.
            multiStateButton.SetState(value ? 1 : 0);
            toggleButton.SetState(value);
        }

        public void SetIsBroken(bool value)
        {
            iconBroken.SetActive(value);
        }

        public void SetIsShared(bool value)
        {
            iconShared.SetActive(value);
        }

        public void SetInteractable(bool value)
        {
            // Both controls are enabled or disabled together.
            multiStateButton.SetInteractable(value);
            toggleButton.SetInteractable(value);
        }
    }
}
