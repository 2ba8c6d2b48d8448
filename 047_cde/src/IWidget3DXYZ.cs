// Written from its callers: the XYZ axes widget that renders into a texture (Widget3DXYZ, EmptyWidget3DXYZ).
using UnityEngine;

public interface IWidget3DXYZ
{
    void TryRenderToTexture(RenderTexture texture);
    void ClearCameraTargetTexture();
}
