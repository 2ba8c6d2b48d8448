// Written from its subclass RotatedImageToggle5 and its siblings ColorToggle5/FontToggle5: a Toggle5 that shows the
// on or the off sprite in its Image.
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public class ImageToggle5 : Toggle5
    {
        [SerializeField] private Image image;
        [SerializeField] private Sprite off;
        [SerializeField] private Sprite on;

        protected override void RefreshView()
        {
            if (image == null)
                image = GetComponent<Image>();

            if (image == null)
                return;

            image.sprite = _state ? on : off;
        }
    }
}
