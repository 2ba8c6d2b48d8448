using UnityEngine;
using static vim.Marker;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/SupportedImageExtensionData")]
/// <summary>
/// Allow import in project asset
/// </summary>
public class SupportedImageExtensionData : ScriptableObject
{
    /// <summary>
    /// Stored with its leading dot, e.g. ".png". The IsImage checks compare against this exact,
    /// case-sensitive string.
    /// </summary>
    [SerializeField] public string ext;
    [SerializeField] public BaseAttachmentComment.MimeEnum mimeType;
   
}
