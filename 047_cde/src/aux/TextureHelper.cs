/*
 * Static front end that pairs TextureFactory with a TextureTracker. Each create method registers
 * its result with the tracker under a name and a flag. The release and destroy methods untrack
 * before the factory frees the texture. CreateSprite wraps a whole Texture2D in a sprite.
 */
using UnityEngine;

namespace aux
{
	public static class TextureHelper
	{
		private static TextureTracker tracker = new TextureTracker();
		private static TextureFactory factory = new TextureFactory();

		public static void CheckForChanges()
		{
			tracker.CheckForChanges();
		}

		public static void LogAll()
		{
			tracker.LogAll();
		}

		public static long GetTextureMemoryUsage()
		{
			return tracker.GetTextureMemoryUsage();
		}
		
		public static Texture2D CreateFromBytes(
			byte[] encodedBytes, string name = "unknown",
			bool mipmap = true, bool applyImmediately = false, bool noLongerReadable = false,
			FilterMode mode = FilterMode.Bilinear, TextureWrapMode wrapMode = TextureWrapMode.Repeat)
		{
			// A null result is logged and never tracked.
			var texture = factory.Create(
				encodedBytes, name, mipmap, applyImmediately, noLongerReadable, mode, wrapMode);
			if (texture == null)
			{
				Debug.LogError("[TextureHelper] Failed to create texture from bytes!");
				return null;
			}
			
			tracker.Track(texture, noLongerReadable, name);
			return texture;
		}
		
		public static Texture2D CreateFromPixels(
			Color[] pixels, string name, int width, int height, TextureFormat format = TextureFormat.RGBA32,
			bool mipmap = true, bool applyImmediately = false, bool noLongerReadable = false,
			FilterMode mode = FilterMode.Bilinear)
		{
			var texture = factory.Create(pixels, name, width, height, format, mipmap, applyImmediately, noLongerReadable, mode);
			
			tracker.Track(texture, noLongerReadable, name);
			return texture;
		}

		public static Texture2D CreateEmpty(
			string name, int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipmap = true, bool linear = false, bool assumeNoLongerReadable = false) {
			
			var texture = factory.Create(name, width, height, format, mipmap, linear);
			// No Apply happens here, so the readability flag is only recorded for the tracker.
			tracker.Track(texture, assumeNoLongerReadable, name);
			
			return texture;
		}

		public static RenderTexture GetRenderTexture(
			string name, bool isTemporary, int width, int height,
			int depthBuffer = 24, RenderTextureFormat format = RenderTextureFormat.ARGB32,
			RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default,
			int antiAliasing = 1, RenderTextureMemoryless memorylessMode = RenderTextureMemoryless.None, VRTextureUsage vrUsage = VRTextureUsage.None
		)
		{
			var texture =
				factory.CreateRT(name, isTemporary, width, height, depthBuffer, format, readWrite, antiAliasing, memorylessMode, vrUsage);
			// isTemporary is stored in the tracker's flag slot, and ReleaseRenderTexture reads it
			// back to choose pool release or destroy.
			tracker.Track(texture, isTemporary, name);
			
			return texture;
		}
		
		public static void ReleaseRenderTexture(RenderTexture texture)
		{
			var descriptor = tracker.Untrack(texture);
			factory.ReleaseRT(texture, descriptor.isTemporary);
		}

		public static void DestroyTexture(Texture2D texture)
		{
			// Untracked first; Object.Destroy itself takes effect later in the frame.
			tracker.Untrack(texture);
			factory.Destroy(texture);
		}

		public static void DestroyTextureImmediate(Texture2D texture, bool allowDestroyAssets = false)
		{
			tracker.Untrack(texture);
			factory.DestroyImmediate(texture, allowDestroyAssets);
		}
		
		/// <summary>
		/// Sprite covers the whole texture from the origin, with a bottom-left pivot, 100 pixels
		/// per unit and a full-rect mesh; a null texture gives null.
		/// </summary>
		public static Sprite CreateSprite(this Texture2D texture) {
			if (texture != null) {
				var rect = new Rect {
					width = texture.width,
					height = texture.height
				};
				return Sprite.Create(texture, rect, Vector2.zero, 100f, 0u, SpriteMeshType.FullRect);
			}

			return null;
		}
	}
}
