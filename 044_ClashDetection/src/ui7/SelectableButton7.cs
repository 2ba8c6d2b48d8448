/*
 * A selectable dropdown list element with a click button and an interactable flag: Awake runs the
 * base setup and then relays the button's clicks as OnClicked, while interactability is delegated
 * to InteractableBehaviour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class SelectableButton7 : SelectedDropdownListElement7Base
    {
        [SerializeField] private InteractableBehaviour interactableBehaviour;
        [SerializeField] private Button clickArea;

        public event System.Action OnClicked;

        protected override void Awake()
        {
            base.Awake();

            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
        }

        public bool IsInteractable => interactableBehaviour.IsInteractable;

        public void SetInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
        }
    }
}
