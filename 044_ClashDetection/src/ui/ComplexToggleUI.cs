/*
 * Two buttons and two views form one on/off toggle. A click on either button only raises
 * clickCallback with this instance, and the listener chooses whether to call Toggle or SetState.
 * SetState changes the flag only when it differs and shows the matching view. OnValidate applies
 * the serialized flag in the editor.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
namespace ui
{
    /// <summary>
    /// Toggler from two components
    /// </summary>
    public class ComplexToggleUI : MonoBehaviour
    {
        [SerializeField] Button clickerOn;
        [SerializeField] Button clickerOff;
        [SerializeField] GameObject viewOn;
        [SerializeField] GameObject viewOff;
        [SerializeField] bool _state;
        public event Action<ComplexToggleUI> clickCallback;
        void Awake()
        {
            clickerOn.onClick.AddListener(OnClick);
            // When one Button serves both states, it is subscribed only once, so a single click
            // raises the callback once.
            if (clickerOn != clickerOff)
                clickerOff.onClick.AddListener(OnClick);
        }
        public void OnClick()
        {
            clickCallback?.Invoke(this);
        }
        void OnValidate()
        {
            viewOn.SetActive(_state);
            viewOff.SetActive(!_state);
        }
        public bool On => _state;
        public void SetState(bool on)
        {
            if (_state != on)
            {
                _state = on;
                viewOn.SetActive(on);
                viewOff.SetActive(!on);
            }
        }
        public void Toggle()
        {
            SetState(!_state);
        }
    }
}
