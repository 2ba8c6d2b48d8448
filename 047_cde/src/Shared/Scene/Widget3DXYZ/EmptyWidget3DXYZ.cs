/*
 * Implements IWidget3DXYZ with methods that do nothing when rendering or clearing the camera
 * target.
 */
using UnityEngine;
namespace Shared.Scene.Widget3DXYZ
{
	public class EmptyWidget3DXYZ: IWidget3DXYZ
	{
		public void TryRenderToTexture(RenderTexture texture)
		{
		}

		public void ClearCameraTargetTexture()
		{
		}
	}
}
