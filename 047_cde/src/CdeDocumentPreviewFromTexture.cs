/*
 * Shows a document preview texture as the override sprite of an image, with an optional animated
 * indicator for loading. The panel calls ClearTextureAndShowLoadingState before a load and
 * RefreshTexture when it ends, and each replacement destroys the previous texture.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;
using aux;

public class CdeDocumentPreviewFromTexture : MonoBehaviour, IUIDocumentPreview
{
    [SerializeField] Image img;
    [SerializeField] RawImageAnimation indicator;

    void ClearPrevoiusTexture()
    {
        // Read before the sprite is dropped so the old texture can still be destroyed afterwards.
        Texture2D previosTexture = null;
        if (img.overrideSprite != null)
        {
            previosTexture = img.overrideSprite.texture;
            img.overrideSprite = null;
        }

        if (previosTexture != null)
        {
            TextureHelper.DestroyTexture(previosTexture);
        }
    }

    public void RefreshTexture(Texture2D texture)
    {
        Texture2D previosTexture = null;
        if (img.overrideSprite != null)
        {
            previosTexture = img.overrideSprite.texture;
        }

        if (indicator != null)
        {
            indicator.Stop();
        }

        // Checked before clearing, because clearing destroys the current texture and would destroy
        // the one just passed in.
        if (previosTexture == texture)
        {
            Debug.LogError("SAME TEXTURE. RETURN");
            return;
        }

        ClearPrevoiusTexture();

        if (texture != null)
        {
            img.overrideSprite = TextureHelper.CreateSprite(texture);
        }
    }

    public void ClearTextureAndShowLoadingState()
    {
        ClearPrevoiusTexture();
        if (indicator != null)
        {
            indicator.Play();
        }
    }
}
