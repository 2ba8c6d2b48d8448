using UnityEngine;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// Converts the rendered image to grayscale using a specified ramp texture.
/// </summary>
[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Grayscale")]
public class GrayscaleEffect : ImageEffectBase
{
    public Texture textureRamp;
    public float rampOffset;

    /// <summary>
    /// Processes the rendered image to apply a grayscale effect using a ramp texture.
    /// </summary>
    /// <param name="source">The source render texture to grayscale.</param>
    /// <param name="destination">The destination render texture for the grayscale output.</param>
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // The ramp and offset are pushed on every rendered frame, so changes to either field
        // appear on the next frame.
        material.SetTexture("_RampTex", textureRamp);
        material.SetFloat("_RampOffset", rampOffset);
        Graphics.Blit(source, destination, material);
    }
}
