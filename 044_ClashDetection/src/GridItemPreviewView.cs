/*
 * Shows a project preview image, or a loading animation until the preview is loaded, and keeps the
 * image at the sprite's proportions.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class GridItemPreviewView : UIBehaviour
{
    [SerializeField]
    private Image previewImage;

    [SerializeField]
    private AspectRatioFitter previewFitter;

    [SerializeField]
    private GameObject previewLoadingAnimation;

    public Sprite PreviewSprite
    {
        get => previewImage.overrideSprite;
        private set => previewImage.overrideSprite = value;
    }

    private RectTransform PreviewHolder => previewImage.transform.parent as RectTransform;

    public void Refresh(bool isPreviewLoaded, Sprite previewSprite)
    {
        previewImage.gameObject.SetActive(isPreviewLoaded);
        previewLoadingAnimation.SetActive(!isPreviewLoaded);

        PreviewSprite = previewSprite;
        // Without a sprite the holder's own rect is used, keeping its proportions; a 200×100
        // sprite gives an aspect ratio of 2.
        var spriteRect = previewSprite?.rect ?? PreviewHolder.rect;
        previewFitter.aspectRatio = spriteRect.width / spriteRect.height;
    }
}
