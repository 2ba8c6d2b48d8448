using UnityEngine;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// Detects edges in the rendered image using a threshold-based edge detection algorithm.
/// </summary>
[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Edge Detection (Color)")]
public class EdgeDetectEffect : ImageEffectBase
{
    public float threshold = 0.2f;

    /// <summary>
    /// Applies edge detection to the image and outputs it to a destination texture.
    /// </summary>
    /// <param name="source">The source texture containing the image to process.</param>
    /// <param name="destination">The destination texture to output the processed image.</param>
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // The shader gets the threshold squared: the default 0.2 is passed as 0.04. It is set
        // every frame, so inspector edits apply at once.
        material.SetFloat("_Treshold", threshold * threshold);
        Graphics.Blit(source, destination, material);
    }
}
