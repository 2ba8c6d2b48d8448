/*
 * Holds the parts shared by chat messages: a delivery indicator, a pin marker, vertical padding
 * and a click area. The click area's presses are re-raised as OnClicked. The delivery indicator
 * and layout group are optional, but the pin container is not.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace issueTracker.chat
{
    public class ChatMessageBaseViewComponent : MonoBehaviour
    {
        [SerializeField]
        private GameObject deliveryStatus;

        [SerializeField]
        private GameObject pinContainer;
        
        [SerializeField]
        private VerticalLayoutGroup verticalGroup;

        [SerializeField]
        private Button clickArea;

        public event Action OnClicked;

        private void Awake()
        {
            // Listeners are added in Awake, so OnClicked subscribers attached before or after
            // Awake both receive clicks.
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());                    
        }

        public void SetIsDelivering(bool value)
        {
            // A message without a delivery indicator silently ignores this call.
            if (deliveryStatus != null)
                deliveryStatus.SetActive(value);
        }
        
        public void SetIsPinned(bool value)
        {
            // There is no null check here, so the pin container must be assigned.
            pinContainer.SetActive(value);
        }

        public void SetVerticalOffsets(int top, int bot)
        {
            // Padding is written in place on the layout group; a missing group skips the call.
            if (verticalGroup != null)
            {
                verticalGroup.padding.top = top;
                verticalGroup.padding.bottom = bot;
            }
        }
    }
}
