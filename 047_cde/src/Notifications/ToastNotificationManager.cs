/*
 * Keeps at most one toast as the current one. ShowBasic and ShowStyled spawn an instance from a
 * prefab, either into the default container or at a custom rect under root. They show and activate
 * it, then make it current; doing so hides and recycles the previous current toast. LateUpdate
 * drops the current toast once its animator reports it hidden, for example after auto-hide or a
 * click. Dropping it goes through the same HideCurrent path, so it is recycled there too.
 */
using aux;
using UnityEngine;

namespace Notifications
{
    public sealed class ToastNotificationManager : MonoBehaviour
    {
        public static ToastNotificationManager Instance => Singleton<ToastNotificationManager>.Instance;


        public static readonly Color DefaultColor = new Color32(255, 248, 236, 255);


        [SerializeField]
        private RectTransform root;

        [SerializeField]
        private RectTransform defaultContainer;

        [SerializeField]
        [Header("Notifications")]
        private Color defaultColor = DefaultColor;

        [SerializeField]
        private BasicToastNotification basicPrefab;

        [SerializeField]
        private StyledToastNotification styledPrefab;


        private BaseToastNotification current;


        private void Awake()
        {
            // Only the basic prefab gets a pool here, with two instances; styledPrefab is spawned
            // without this step.
            basicPrefab.CreatePool(2);
        }

        private void LateUpdate()
        {
            // A toast that hid itself is still current until this check runs. SetCurrent(null)
            // then recycles it and leaves no current toast.
            if (current != null && current.IsHidden)
            {
                SetCurrent(null);
            }
        }


        public void ShowBasic(string message, Color? backColor = null, Rect? customRect = null)
        {
            var notification = SpawnNotification(basicPrefab, customRect);

            // A null backColor falls back to the defaultColor set in the inspector.
            notification.Show(message, backColor ?? defaultColor);
            notification.gameObject.SetActive(true);

            // The new toast is already showing when the old one is hidden immediately and
            // recycled, so the two swap within one call.
            SetCurrent(notification);
        }
        public void ShowStyled(string message, ToastNotificationStyleEnum style, Rect? customRect = null)
        {
            var notification = SpawnNotification(styledPrefab, customRect);

            notification.Show(message, style);
            notification.gameObject.SetActive(true);

            SetCurrent(notification);
        }
        public void HideCurrent()
        {
            if (current == null)
            {
                return;
            }

            current.HideImmediate();
            // The current reference is cleared after recycling, so the instance is released only once.
            current.Recycle(true);
            current = null;
        }


        private T SpawnNotification<T>(T prefab, Rect? customRect) where T : BaseToastNotification
        {
            if (customRect.HasValue)
            {
                T notification = prefab.Spawn(root);
                RectTransform rect = notification.Root;
                rect.sizeDelta = customRect.Value.size;
                // With both anchors at the bottom-left corner, sizeDelta equals the rect's size
                // and the position is measured from the parent's bottom-left. Example: Rect(10,
                // 20, 300, 80) gives a 300×80 toast placed 10 right and 20 up.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.anchoredPosition = customRect.Value.position;

                return notification;
            }
            else
            {
                // Without a custom rect, the prefab keeps its own size and anchors inside
                // defaultContainer.
                return prefab.Spawn(defaultContainer);
            }
        }
        private void SetCurrent(BaseToastNotification instance)
        {
            // The old instance must be hidden and released before the field is overwritten;
            // otherwise it would never be recycled.
            HideCurrent();

            current = instance;
        }


        private void Reset()
        {
            root = GetComponent<RectTransform>();
            // Until set otherwise, toasts without a custom rect go into the same rect as custom
            // ones.
            defaultContainer = root;

            basicPrefab = GetComponentInChildren<BasicToastNotification>();
        }
    }
}
