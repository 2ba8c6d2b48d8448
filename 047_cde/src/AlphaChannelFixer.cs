/*
 * Only on iOS players does this component stay enabled and send each frame the camera renders
 * through blitWithAlphaMaterial. Awake disables it elsewhere, so OnRenderImage never runs there.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class AlphaChannelFixer : MonoBehaviour
{
    [SerializeField] Material blitWithAlphaMaterial;

    void Awake()
    {
        enabled = Application.platform == RuntimePlatform.IPhonePlayer;
    }

    void Start()
    {
        Debug.Log("++++++ we will fix alpha channel for unity.2021+ builds +++++\n" +
                  "by bliting with alpha material");
    }

    void OnRenderImage(RenderTexture original, RenderTexture destination)
    {
        Graphics.Blit(original,destination, blitWithAlphaMaterial);
    }
}
