/*
 * Shows one of two sprites on an Image according to the toggle state, each time RefreshView runs.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;

// Toggle with two Sprite
public class SpriteToggle5: Toggle5
{
    [SerializeField] private Image image;
    [SerializeField] private Sprite spriteOff;
    [SerializeField] private Sprite spriteOn;

    protected override void OnValidate()
    {
        // In the editor, a missing Image is taken from the same object, and both sprites start as
        // that Image's current sprite. Each sprite must then be set separately.
        if (image == null)
        {
            image = GetComponent<Image>();
            spriteOff = image.sprite;
            spriteOn = image.sprite;
        }
        base.OnValidate();
    }

    protected override void Awake()
    {
        base.Awake();
        // Covers instances whose Image was never assigned.
        if (image == null)
        {
            image = GetComponent<Image>();
        }
    }

    protected override void RefreshView()
    {
        image.sprite = _state ? spriteOn : spriteOff;
    }
}
