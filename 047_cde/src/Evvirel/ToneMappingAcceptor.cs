/*
 * Renders the image through the material of the ToneMapping component passed to Init, or copies
 * the image unchanged when there is no such material.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Evvirel
{
	public class ToneMappingAcceptor : MonoBehaviour
	{
		private ToneMapping donor;

		protected Material materialApply => donor != null ? donor.materialApply : null;

		public void Init(ToneMapping donor)
		{
			this.donor = donor;
		}

		private void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			if (materialApply != null)
			{
				Graphics.Blit(source, destination, materialApply);
				return;
			}

			Graphics.Blit(source, destination);
		}
	}
}
