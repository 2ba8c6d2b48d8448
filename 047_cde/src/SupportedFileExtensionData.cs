/*
 * ScriptableObject asset, created from the Unity Assets menu, describing one supported non-image
 * extension with its MIME value, small and big textures, and two colours that default to white.
 */
using UnityEngine;
using static vim.Marker;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/SupportedFileExtensionData")]
/// <summary>
/// Allow import in project asset
/// </summary>
public class SupportedFileExtensionData : ScriptableObject
{
    [SerializeField] public string ext;
    [SerializeField] public BaseAttachmentComment.MimeEnum mimeType;
    [SerializeField] public Texture2D textureSmall;
    [SerializeField] public Texture2D textureBig;

    [SerializeField] public Color color = Color.white;
    [SerializeField] public Color mobileColor = Color.white;

}
