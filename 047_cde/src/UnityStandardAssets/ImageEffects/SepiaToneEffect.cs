/*
 * Applies the material inherited from ImageEffectBase to each frame in one full-screen blit, with
 * no parameters of its own.
 */
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    [ExecuteInEditMode]
    [AddComponentMenu("Image Effects/Sepia Tone")]
    public class SepiaToneEffect : ImageEffectBase
    {
        // Called by camera to apply image effect
        void OnRenderImage (RenderTexture source, RenderTexture destination)
        {
            Graphics.Blit (source, destination, material);
        }
    }
}
