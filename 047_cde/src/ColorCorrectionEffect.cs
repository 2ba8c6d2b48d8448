using UnityEngine;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// Applies a color correction effect using a ramp texture in a Unity image effect framework.
/// </summary>
[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Color Correction (Ramp)")]
public class ColorCorrectionEffect : ImageEffectBase
{
    public Texture textureRamp;

    /// <summary>
    /// Processes the rendered image to apply a color correction effect using a ramp texture.
    /// </summary>
    /// <param name="source">The source render texture to be modified.</param>
    /// <param name="destination">The destination render texture to receive the modified output.</param>
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // The ramp is set on every rendered frame, so a texture swapped in the inspector shows up
        // on the next frame.
        material.SetTexture("_RampTex", textureRamp);
        Graphics.Blit(source, destination, material);
    }
}
