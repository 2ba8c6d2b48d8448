/*
 * Unity component that hands watermark requests to the shared WatermarkPlacerImpl singleton.
 * PlaceWatermark sets up the placer with the given texture and the material assigned in the
 * inspector, then turns drawing on. If setup fails, it turns drawing off and logs an error.
 */
using System.Runtime.CompilerServices;

using UnityEngine;

using aux;

using Debug = DebugConsole;

public class Watermark : MonoBehaviour
{
    private static WatermarkPlacerImpl watermarkPlacer { get => Singleton<WatermarkPlacerImpl>.Instance; }

    public Material watermarkMaterial;

    public void RemoveWatermark()
    {
        watermarkPlacer.PlaceWatermark(false);
    }

    public void PlaceWatermark(Texture2D texture)
    {
        if (!Init(texture))
        {
            watermarkPlacer.PlaceWatermark(false);
            Debug.LogError("Could not init watermark");
            return;
        }
        watermarkPlacer.PlaceWatermark(true);
    }

    private bool Init(Texture2D watermarkTexture)
    {
        // Because of short-circuiting, the placer's Init runs only when all three references are
        // non-null.
        return watermarkPlacer != null && watermarkMaterial != null && watermarkTexture != null && watermarkPlacer.Init(watermarkTexture, watermarkMaterial);
    }
}
