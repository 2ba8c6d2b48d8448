/*
 * A draggable panel that moves by each pointer delta and saves its anchored position to
 * PlayerPrefs when a drag ends. It restores that position on Start, using keys built from the
 * object name. When VRManagerShared.Active is set, Awake disables the component and Start skips
 * the restore. Drag begin, drag and drag end are also reported through the base class
 * notifications.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using aux;

namespace UnityEngine.UI
{
    public class MoveablePanel : Dragable
    {
        private const string keyWindowPosition = "keyWindowPosition";

        [SerializeField]
        private bool loadPositionOnStart = true;
        
        public event Action OnEndDragEvent;
        
        /// <summary>
        /// Missing keys keep the current coordinate. If the restored position lands outside the
        /// screen as seen by the UI camera, the panel is reset to anchored zero.
        /// </summary>
        private void RestorePosition(RectTransform rectTransform)
        {
            Vector2 vector2 = rectTransform.anchoredPosition;

            // Keys depend only on the GameObject name, so panels with the same name share one
            // saved position.
            string keyX = $"{keyWindowPosition}X.{name}";
            string keyY = $"{keyWindowPosition}Y.{name}";

            vector2.x = PlayerPrefs.GetFloat(keyX, vector2.x);
            vector2.y = PlayerPrefs.GetFloat(keyY, vector2.y);

            rectTransform.anchoredPosition = vector2;
            
            var point = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, rectTransform.position);
            // self recover
            if (point.x < 0 || point.x > Screen.width || point.y < 0 || point.y > Screen.height)
            {
                rectTransform.anchoredPosition = Vector2.zero;
            }
        }

        private void SavePosition(RectTransform rectTransform)
        {
            string keyX = $"{keyWindowPosition}X.{name}";
            string keyY = $"{keyWindowPosition}Y.{name}";
            
            PlayerPrefs.SetFloat(keyX, rectTransform.anchoredPosition.x);
            PlayerPrefs.SetFloat(keyY, rectTransform.anchoredPosition.y);
        }

        protected override void Awake()
        {
            base.Awake();

            if (VRManagerShared.Active)
            {
                enabled = false;
            }
        }

        protected override void Start()
        {
            if (!VRManagerShared.Active && loadPositionOnStart)
            {
                RestorePosition(transform as RectTransform);
            }
        }

        /// <summary>
        /// Does not call the base method; it only raises the begin-drag notification.
        /// </summary>
        public override void OnBeginDrag(PointerEventData data)
        {
            FireOnBeginDragWasOccurred(data);
        }

        public override void OnDrag(PointerEventData data)
        {
            (transform as RectTransform).anchoredPosition += data.delta;

            FireOnDragWasOccurred(data);
        }

        /// <summary>
        /// Applies the final delta first, so that OnEndDragEvent listeners and the saved position
        /// see where the panel ends up.
        /// </summary>
        public override void OnEndDrag(PointerEventData data)
        {
            var rectTransform = transform as RectTransform;
            rectTransform.anchoredPosition += data.delta;
            OnEndDragEvent?.Invoke();
            SavePosition(rectTransform);
            FireOnEndDragWasOccurred(data);
        }
    }
}
