/*
 * Switches a status caption between two states, delivering and offline, each pairing a UserText
 * string with a color set in the inspector.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace Mobile.issueTracker.chat
{
    public class ChatMessageStatus : MonoBehaviour
    {
        [SerializeField] private Text caption;
        [SerializeField] private Color deliveringColor;
        [SerializeField] private Color offlineColor;

        public void SetAsDelivering()
        {
            caption.text = UserText.MessageDelivering;
            caption.color = deliveringColor;
        }
		
        public void SetAsOffline()
        {
            caption.text = UserText.Offline;
            caption.color = offlineColor;
        }
    }
}
