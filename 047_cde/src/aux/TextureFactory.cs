/*
 * Builds Unity textures from encoded bytes, from pixel arrays, or empty, and creates and frees
 * render textures. Encoded images wider or taller than 4096 pixels are shrunk through the StbImage
 * loader and resizer, keeping their aspect ratio. Smaller images go through Texture2D.LoadImage.
 * Render textures come either from Unity's temporary pool or as owned objects, and ReleaseRT must
 * be told which.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace aux
{
	public class TextureFactory
	{
		private const int MAX_SUPPORTED_SIZE = 4096;
		
		public Texture2D Create(byte[] encodedBytes, string name, bool mipmap,
			bool applyImmediately, bool noLongerReadable, FilterMode mode, TextureWrapMode wrapMode)
		{
			// Only the header is read here to choose the decode path; null means the header could
			// not be read.
			StbImage.ImageInfo stbInfo = StbImage.ImageInfo.FromCompressedBytes(encodedBytes);
			
			if (stbInfo == null)
			{
				Debug.LogError("[TextureFactory] Failed to load texture - no info!");
				return null;
			}

			// "Texture width (4196) exceeds maximum allowed size (4096)"
			Texture2D texture = stbInfo.Width > MAX_SUPPORTED_SIZE || stbInfo.Height > MAX_SUPPORTED_SIZE ?
				GetDownsizedTextureFromEncodedBytes(encodedBytes, stbInfo, mipmap) :
				GetTextureFromEncodedBytes(encodedBytes, mipmap);

			if (texture == null)
				return null;

			texture.filterMode = mode;
			texture.wrapMode = wrapMode;

			// makeNoLongerReadable drops the CPU copy after upload; when applyImmediately is
			// false, the caller must call Apply itself.
			if (applyImmediately)
				texture.Apply(mipmap, noLongerReadable); 
			return texture;
		}
		
		public Texture2D Create(Color[] pixels, string name, int width, int height, TextureFormat format,
			bool mipmap, bool applyImmediately, bool noLongerReadable, FilterMode mode) {
			// SetPixels expects width*height colors.
			var texture = new Texture2D(width, height, format, mipmap);
			texture.SetPixels(pixels);
			texture.filterMode = mode;
			if (applyImmediately) {
				texture.Apply(mipmap, noLongerReadable);
			}
			return texture;
		}

		public Texture2D Create(string name, int width, int height, TextureFormat format, bool mipmap, bool linear) {
			return new Texture2D(width, height, format, mipmap, linear);
		}

		public RenderTexture CreateRT(string name, bool isTemporary, int width, int height,
			int depthBuffer, RenderTextureFormat format,
			RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default,
			int antiAliasing = 1, RenderTextureMemoryless memorylessMode = RenderTextureMemoryless.None, VRTextureUsage vrUsage = VRTextureUsage.None
		) {
			RenderTexture texture;
			// Temporary textures come from Unity's pool; owned ones get antialiasing, memoryless
			// mode and VR usage after construction.
			if (isTemporary) {
				texture = RenderTexture.GetTemporary(width, height, depthBuffer, format, readWrite, antiAliasing, memorylessMode, vrUsage);
			}
			else {
				texture = new RenderTexture(width, height, depthBuffer, format, readWrite) {
					antiAliasing = antiAliasing,
					memorylessMode = memorylessMode,
					vrUsage = vrUsage
				};
			}

			texture.name = name;
			return texture;
		}

		/// <summary>
		/// isTemporary must match how the texture was created: pooled ones return to the pool,
		/// owned ones are released and destroyed.
		/// </summary>
		public void ReleaseRT(RenderTexture texture, bool isTemporary) {
			if (isTemporary) {
				RenderTexture.ReleaseTemporary(texture);
			}
			else {
				texture.Release();
				UnityEngine.Object.Destroy(texture);
			}
		}
		
		public void Destroy(Texture2D texture) {
			UnityEngine.Object.Destroy(texture);
		}
		
		public void DestroyImmediate(Texture2D texture, bool allowDestroyAssets) {
			UnityEngine.Object.DestroyImmediate(texture, allowDestroyAssets);
		}

		private Texture2D GetTextureFromEncodedBytes(byte[] encodedBytes, bool mipmap)
		{
			// The size of the created texture does not matter at this point
			// https://docs.unity3d.com/ScriptReference/Texture2D.LoadImage.html:
			// "Texture size and format will become the same as in PNG image."
			var t = new Texture2D(2, 2, TextureFormat.RGB24, mipmap);
			if (!t.LoadImage(encodedBytes))
			{
				UnityEngine.Object.Destroy(t);
				return null;
			}
			return t;
		}

		private Texture2D GetDownsizedTextureFromEncodedBytes(
			byte[] encodedBytes, StbImage.ImageInfo stbInfo, bool mipmap)
		{
			byte[] rawTextureData;
			
			// For 8000x3000, ratio is 2.667, so w becomes 4096 and h becomes 1536. For 3000x9000,
			// h becomes 4096 and w becomes 1365, since Convert.ToInt32 rounds to nearest.
			float ratio = 1f * stbInfo.Width / stbInfo.Height;
			int w = stbInfo.Width;
			int h = stbInfo.Height;
			
			if (w > MAX_SUPPORTED_SIZE)
			{
				w = MAX_SUPPORTED_SIZE;
				h = Convert.ToInt32(w / ratio);
			}
			if (h > MAX_SUPPORTED_SIZE)
			{
				h = MAX_SUPPORTED_SIZE;
				w = Convert.ToInt32(ratio * h);
			}
			
			// Three-channel images are decoded as RGB, and all others are expanded to RGBA to
			// match the format chosen below.
			using (var stbTexture = StbImage.ImageLoader.FromCompressedBytes(encodedBytes, stbInfo.Channels == 3 ? 3 : 4)) {
				rawTextureData = StbImage.ImageResizer.ResizeFromSource(stbTexture, w, h);
			}
			
			var texture = new Texture2D(w, h, stbInfo.Channels == 3 ? TextureFormat.RGB24 : TextureFormat.RGBA32, mipmap);
			// Pixel data is uploaded only when Create later calls Apply.
			texture.SetPixelData(rawTextureData, 0);
			return texture;
		}
	}
}
