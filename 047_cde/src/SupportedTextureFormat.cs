// Written from its callers: the SupportedTextureFormat values they name.
public enum SupportedTextureFormat
{
    DXT,
    PVRTC,
    UNKNOWN,
}
