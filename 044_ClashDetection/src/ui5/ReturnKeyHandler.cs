/*
 * When its InputField is the EventSystem's selected object and is visible, pressing Return or
 * keypad Enter invokes the target button's onClick, once per key press.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(InputField))]
    public sealed class ReturnKeyHandler : MonoBehaviour
    {
        [SerializeField] private Button target;

        public InputField Holder { get; private set; }

        private void Start()
        {
            Holder = GetComponent<InputField>();
            // Without a target the component disables itself, so LateUpdate never runs.
            enabled = target != null;
        }

        private void LateUpdate()
        {
            var evSystemCurrent = UnityEngine.EventSystems.EventSystem.current;
            if (evSystemCurrent == null || evSystemCurrent.currentSelectedGameObject != Holder.gameObject)
            {
                return;
            }

            if (!UIHelper.IsVisible(Holder))
            {
                return;
            }

            if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter))
                return;

            target.onClick.Invoke();
        }
    }
}
