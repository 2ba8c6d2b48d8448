/*
 * A checkbox row in the toggle column. It places itself by anchored position and forwards its
 * checkbox's clicks through OnClick. State and interactability are passed straight to the
 * checkbox.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SearchSetPickerComponent
{
    public class SearchSetPickerToggleView : MonoBehaviour
    {
        [SerializeField] RectTransform rectTransform;
        [SerializeField] MultistateCheckbox multistateCheckbox;

        public event System.Action OnClick;

        private void Awake()
        {
            multistateCheckbox.OnClick += () => OnClick?.Invoke();
        }
      
        public void Refresh(MultistateCheckbox.eCheckboxState state)
        {
            multistateCheckbox.Refresh(state);
        }

        public void SetPosition(Vector2 vec)
        {
            rectTransform.anchoredPosition = vec;
        }

        public void SetIsInteractable(bool value)
        {
            multistateCheckbox.SetIsInteractable(value);
        }
    }
}
