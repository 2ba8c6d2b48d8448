/*
 * Unity toolbar mode shown while a viewport is being created. It offers a name field and Cancel
 * and Done buttons. Button clicks are re-raised as events. Done stays disabled from Awake until
 * SetCanBeDone(true). Showing or hiding the mode empties the name field, so each creation starts
 * blank.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class ToolbarCreateViewportMode : MonoBehaviour, IToolbarMode, IToolbarCreateViewportMode
    {
        [SerializeField]
        private GameObject ModeBody;
        [SerializeField]
        private Button ButtonCancel;
        [SerializeField]
        private InputField InputFieldName;
        [SerializeField]
        private Button ButtonDone;
        /// <summary>
        /// Blank or whitespace-only input falls back to "Viewport". Otherwise the text is returned
        /// as typed, untrimmed, even while the field is hidden.
        /// </summary>
        public string EnteredName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(InputFieldName.text))
                {
                    return "Viewport";
                }

                return InputFieldName.text;
            }
        }

        private bool canBeDone;

        public event Action OnButtonCancelClick;
        public event Action OnButtonDoneClick;

        private void Awake()
        {
            ButtonCancel.onClick.AddListener(() =>
            {
                OnButtonCancelClick?.Invoke();
            });
            ButtonDone.onClick.AddListener(() =>
            {
                OnButtonDoneClick?.Invoke();
            });

            // Done starts disabled, so nothing can be confirmed before the owner calls
            // SetCanBeDone.
            ButtonDone.interactable = false;
        }

        /// <summary>
        /// The field is cleared on both show and hide, so a name from a previous session never
        /// carries over.
        /// </summary>
        public void SetIsVisible(bool value)
        {
            ModeBody.SetActive(value);
            InputFieldName.text = string.Empty;
        }

        public void SetIsInputFieldVisible(bool value)
        {
            InputFieldName.gameObject.SetActive(value);
        }

        public void SetCanBeDone(bool value)
        {
            canBeDone = value;
            RefreshButtonDoneInteractable();
        }

        private void RefreshButtonDoneInteractable()
        {
            ButtonDone.interactable = canBeDone;
        }
    }
}
