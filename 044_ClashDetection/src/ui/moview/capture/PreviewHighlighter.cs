/*
 * Highlights a capture preview by enabling the iGUIImage on the same object. When no image was
 * found, the flag falls back to the IHighlighter base property, so the getter and setter use the
 * same source. HighLight and Restore only set the flag, and the setter ignores a value equal to
 * the current one.
 */
using iGUI;
using UnityEngine;

namespace ui.moview.capture
{
    [RequireComponent(typeof(iGUIImage))]
    public class PreviewHighlighter: IHighlighter
    {
        private iGUIImage image;
        private void Awake() {
            image = GetComponent<iGUIImage>();
        }

        public override bool Hightlighted
        {
            // The image's enabled state is the flag itself, so enabling the image elsewhere also
            // reads as highlighted.
            get => image != null ? image.enabled : base.Hightlighted;
            protected set
            {
                if (Hightlighted == value)
                {
                    return;
                }
                if (image != null)
                {
                    image.setEnabled(value);
                }
                else
                {
                    base.Hightlighted = value;
                }
            }
        }

        public override void HighLight() {
            if (Hightlighted)
            {
                return;
            }
            Hightlighted = true;
        }

        public override void Restore() {
            Hightlighted = false;
        }
    }
}
