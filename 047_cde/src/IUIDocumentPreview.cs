// Written from its caller CdeInfoPanel and its implementer CdeDocumentPreviewFromTexture: the document info panel's preview.
using UnityEngine;

public interface IUIDocumentPreview
{
    void RefreshTexture(Texture2D texture);
    void ClearTextureAndShowLoadingState();
}
