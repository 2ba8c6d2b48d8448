/*
 * A toggle row with an edit button and a collapsible warning, whose displayed state can differ
 * from a remembered user choice. Refresh with byUser true records the choice, while byUser false
 * only changes what is shown; RestoreUserValue later puts the remembered choice back. Toggle and
 * edit clicks are passed on as events, and the owner then calls Refresh with the new value.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using ui6;

namespace ClashDetection
{
    public class EditableToggleWithWarning : MonoBehaviour
    {
        private const int NormalHeight = 32;
        private const int WarningHeight = 60;

        [SerializeField] private LayoutElement layoutElement;
        [SerializeField] private ToggleButton6 toggle;
        [SerializeField] private Button buttonEdit;

        [SerializeField] private GameObject warningIcon;
        [SerializeField] private GameObject warningMessageContent;
        [SerializeField] private Text warningMessageCaption;

        public event Action OnToggleButtonClicked;
        public event Action OnEditButtonClicked;

        public bool Value => toggle.IsOn.Value;
        public bool UserValue => userValue;
        /// <summary>
        /// The last value set by the user; it stays false until the first Refresh with byUser true.
        /// </summary>
        bool userValue;

        private void Awake()
        {
            toggle.OnClick.AddListener(() => OnToggleButtonClicked?.Invoke());
            buttonEdit.onClick.AddListener(() => OnEditButtonClicked?.Invoke());
        }

        public void Refresh(bool isOn, bool byUser)
        {
            if (byUser)
            {
                userValue = isOn;
            }

            toggle.SetState(isOn);
        }

        public void RestoreUserValue()
        {
            toggle.SetState(userValue);
        }

        public void SetIsInteractable(bool value)
        {
            toggle.SetInteractable(value);
        }

        public void SetIsEditButtonEnabled(bool value)
        {
            buttonEdit.gameObject.SetActive(value);
        }

        public void RefreshWarning(bool enabled, string message = "")
        {
            warningIcon.SetActive(enabled);
            warningMessageContent.SetActive(enabled);
            warningMessageCaption.text = message;

            // Warning rows are 60 units tall and normal rows 32; both layout sizes change so the
            // parent layout resizes the row.
            int height = enabled ? WarningHeight : NormalHeight;
            layoutElement.minHeight = height;
            layoutElement.preferredHeight = height;
        }
    }
}
