/*
 * Shows a shared tooltip object while the pointer is over this element. On enter it fills the
 * text, localized when the flag is set, and moves the tooltip to the anchor transform. Exit and
 * disable both hide it, so the tooltip does not stay visible if this element is disabled while
 * hovered.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Localization;

namespace RulerSystem
{
    public sealed class TooltipVR : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private Text _textComponent;

        [SerializeField]
        private Transform _tooltipTransform;

        [SerializeField]
        private string _tooltipText = string.Empty;

        [SerializeField]
        private bool _locolizeText;

        [SerializeField]
        private Transform _tooltipPosition;


        public void OnPointerEnter(PointerEventData eventData)
        {
            _textComponent.text = _locolizeText ? LocalizationImpl.Instance.Localize(_tooltipText) : _tooltipText;
            _tooltipTransform.position = _tooltipPosition.position;
            _tooltipTransform.gameObject.SetActive(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _tooltipTransform.gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            _tooltipTransform.gameObject.SetActive(false);
        }
    }
}
