/*
 * Camera effect base that turns itself off without a supported shader and lazily builds a hidden
 * material from that shader.
 */
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
	[RequireComponent(typeof(Camera))]
	[AddComponentMenu("")]
	public class ImageEffectBase : MonoBehaviour
	{
		public Shader shader;
		private Material m_Material;
		protected virtual void Start()
		{
			if (!shader || !shader.isSupported)
				enabled = false;
		}
	
		protected Material material
		{
			get
			{
				// Unity's == treats a destroyed material as null, so any access after OnDisable
				// builds a fresh one.
				if (m_Material == null)
				{
					m_Material = new Material(shader);
					m_Material.hideFlags = HideFlags.HideAndDontSave;
				}
				return m_Material;
			}
		}
		protected virtual void OnDisable()
		{
			if (m_Material)
			{
				DestroyImmediate(m_Material);
			}
		}
	}
}
