/*
 * An optional action button placed under a message rectangle. Refresh fills the button from a
 * ButtonConfig or hides it. SetPositionBellow places it as a strip of the serialized height
 * directly beneath that rectangle.
 */
using cde.messageBox;
using UnityEngine;
using UnityEngine.UI;

namespace com.evvirel.shared.Runtime
{
    public class ExtraActionButton : MonoBehaviour, IExtraActionButton
    {
        [SerializeField] Image topLineImage;
        [SerializeField] NameableButton nameableButton;

        [SerializeField] float height;

        RectTransform _rectTransform;
        RectTransform rectTransform
        {
            get
            {
                // Looked up on first use and then cached.
                if (_rectTransform == null)
                    _rectTransform = GetComponent<RectTransform>();
                return _rectTransform;
            }
        }

        public void Refresh(ButtonConfig buttonConfig)
        {
            // A null config hides the top line and the button rather than clearing their contents.
            if (buttonConfig == null)
            {
                SetVisible(false);
                return;
            }

            nameableButton.Refresh(buttonConfig.name, buttonConfig.action);
            SetVisible(true);
        }

        public void SetVisible(bool visible)
        {
            topLineImage.gameObject.SetActive(visible);
            nameableButton.gameObject.SetActive(visible);
        }

        public void UpdateColorStyle(Color? newColor)
        {
            topLineImage.color = newColor ?? ColorsDef.invisible;
        }

        public void SetPositionBellow(RectTransform msgRect)
        {
            rectTransform.anchorMin = msgRect.anchorMin;
            rectTransform.anchorMax = msgRect.anchorMax;
            rectTransform.pivot = msgRect.pivot;

            // The message rectangle's anchors and pivot are copied first so that both offsets
            // share one frame. For example, with height 40 and a message offsetMin.y of 100, this
            // button spans y 60 to 100, so its top meets the message's bottom edge.
            rectTransform.offsetMin = msgRect.offsetMin + new Vector2(0, -height);
            rectTransform.offsetMax = new Vector2(msgRect.offsetMax.x, msgRect.offsetMin.y);
        }
    }
}
