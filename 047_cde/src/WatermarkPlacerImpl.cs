/*
 * Holds the watermark texture, the material and an on/off flag, and draws the watermark from
 * OnPostRender while the flag is set. Init must succeed first; PlaceWatermark calls made before
 * that are ignored and leave the flag unchanged.
 */
using System;
using System.Runtime.CompilerServices;

using UnityEngine;

using aux;

public class WatermarkPlacerImpl : MonoBehaviour
{
    [NonSerialized]
    private Texture2D watermark;
    [NonSerialized]
    private Material material;
    [NonSerialized]
    private bool placeWatermark = false;
    [NonSerialized]
    private bool inited = false;

    public void PlaceWatermark(bool state)
    {
        if (!inited)
            return;

        placeWatermark = state;
    }

    public bool Init(Texture2D watermark, Material material)
    {
        if (watermark == null) return false;
        if (material == null) return false;

        this.material = material;
        this.watermark = watermark;
        inited = true;
        return true;
    }

    private void OnPostRender()
    {
        if (NeedToPlaceWatermark())
        {
            WatermarkPlacerHelper.PlaceWaterMark(watermark, material );
        }
    }

    private bool NeedToPlaceWatermark()
    {
        // Unity's implicit bool conversion also treats destroyed textures or materials as false,
        // so drawing stops if either is destroyed.
        return placeWatermark && watermark && material;
    }
}
