/*
 * Records a size-and-format snapshot of each Texture2D and RenderTexture registered with Track.
 * CheckForChanges uses these snapshots to report textures whose dimensions or format changed or
 * that were destroyed without Untrack, and the snapshots also feed an approximate memory total.
 * Track and Untrack update the dictionaries and recompute the cached total under memLock.
 * GetTextureMemoryUsage only reads that cache, while LogAll recomputes it. CheckForChanges logs
 * each mismatch, then snapshots survivors again and drops destroyed entries, but does not refresh
 * the cached total.
 */
using System.Collections.Generic;
using UnityEngine;

namespace aux
{
	public struct TextureDescriptor
	{
		/// <summary>
		/// Accounts for a full mip chain, which adds about one third of the base level.
		/// </summary>
		private const float MipmapSizeModifier = 1.333333333f;
		
		public int width;
		public int height;
		public TextureFormat format;
		public bool mipmaps;
		/// <summary>
		/// When false, the estimate adds a CPU-side copy of the pixels.
		/// </summary>
		public bool noLongerReadable;
		
		public string name;

		public bool isRenderTexture;
		public RenderTextureFormat rtFormat;
		public bool isTemporary;

		public TextureDescriptor(Texture2D texture, bool noLongerReadable, string name)
		{
			this.width = texture.width;
			this.height = texture.height;
			this.format = texture.format;
			this.mipmaps = texture.mipmapCount > 1;
			this.noLongerReadable = noLongerReadable;
			this.name = name;

			this.isRenderTexture = false;
			this.rtFormat = RenderTextureFormat.ARGB32;
			this.isTemporary = false;
		}
		
		public TextureDescriptor(RenderTexture texture, bool isTemporary, string name)
		{
			this.width = texture.width;
			this.height = texture.height;
			// RenderTexture entries are recorded as 32-bit, mipmap-free and not readable; their
			// format is compared through rtFormat instead.
			this.format = TextureFormat.RGBA32;
			this.mipmaps = false;
			this.noLongerReadable = true;
			this.name = name;
			this.isTemporary = isTemporary;

			this.rtFormat = texture.format;
			isRenderTexture = true;
		}
		
		public bool IsSame(Texture2D texture)
		{
			// Unity's bool conversion is false for destroyed objects, so a destroyed texture never
			// matches and is reported as changed.
			if (!texture) return false;
			
			return !isRenderTexture &&
			       this.width == texture.width &&
			       this.height == texture.height &&
			       this.format == texture.format &&
			       this.mipmaps == texture.mipmapCount > 1;
		}
		
		public bool IsSame(RenderTexture texture)
		{
			if (!texture) return false;
			
			return isRenderTexture && 
			       this.width == texture.width && 
			       this.height == texture.height && 
			       this.rtFormat == texture.format;
		}

		/// <summary>
		/// Counts 4 bytes per pixel whatever the format. E.g. a readable 1024x1024 texture with
		/// mipmaps: 4,194,304 x 1.333 ≈ 5,592,405, plus a 4,194,304-byte CPU copy, about 9.3 MB.
		/// </summary>
		public int GetApproximateMemoryUsage()
		{
			int result = 0;
			int bytesPerPixel = 4;
			if (this.mipmaps)
			{
				result = (int)(this.width * this.height * bytesPerPixel * MipmapSizeModifier);
			}
			else
			{
				result = this.width * this.height * bytesPerPixel;
			}
			
			if (!noLongerReadable)
			{
				result += this.width * this.height * 4;
			}

			return result;
		}

		public override string ToString()
		{
			return string.Format("{0}, {1}x{2}, {3}", name, width, height, format);
		}
	}

	public class TextureTracker
	{
		Dictionary<Texture2D, TextureDescriptor> trackedTextures = new Dictionary<Texture2D, TextureDescriptor>();
		Dictionary<Texture2D, TextureDescriptor> changedTextures = new Dictionary<Texture2D, TextureDescriptor>();
		
		Dictionary<RenderTexture, TextureDescriptor> trackedRT = new Dictionary<RenderTexture, TextureDescriptor>();
		Dictionary<RenderTexture, TextureDescriptor> changedRT = new Dictionary<RenderTexture, TextureDescriptor>();
		
		private long lastCheckedMemoryUsage = 0;

		private object memLock = new object();

		public void CheckForChanges()
		{
			// Mismatches are collected first because the tracked dictionaries cannot be modified
			// while they are being enumerated.
			foreach (var kv in trackedTextures)
			{
				var texture = kv.Key;
				var originalDescriptor = kv.Value;
				
				if (!originalDescriptor.IsSame(texture))
				{
					UnityEngine.Debug.LogError("[TextureTracker] Texture changed: " +  originalDescriptor.name);
					changedTextures.Add(texture, originalDescriptor);
				}
			}
			
			foreach (var kv in trackedRT)
			{
				var texture = kv.Key;
				var originalDescriptor = kv.Value;
				
				if (!originalDescriptor.IsSame(texture))
				{
					UnityEngine.Debug.LogError("[TextureTracker] RenderTexture changed: " +  originalDescriptor.name);
					changedRT.Add(texture, originalDescriptor);
				}
			}

			// Update information about changed textures
			foreach (var kv in changedTextures)
			{
				var originalTexture = kv.Key;
				var originalDescriptor = kv.Value;
				// A destroyed texture is dropped; a live one is snapshotted again with its stored
				// name and readable flag, so the same change is not reported twice.
				if (!originalTexture)
				{
					UnityEngine.Debug.LogError("[TextureTracker] Texture was not properly disposed: " +  originalDescriptor.name);
					trackedTextures.Remove(originalTexture);
				}
				else
				{
					trackedTextures[originalTexture] = new TextureDescriptor(originalTexture, originalDescriptor.noLongerReadable, originalDescriptor.name);
				}
			}
			
			// Update information about changed render textures
			foreach (var kv in changedRT)
			{
				var originalTexture = kv.Key;
				var originalDescriptor = kv.Value;
				if (!originalTexture)
				{
					UnityEngine.Debug.LogError("[TextureTracker] RenderTexture was not properly disposed: " +  originalDescriptor.name);
					trackedRT.Remove(originalTexture);
				}
				else
				{
					trackedRT[originalTexture] = new TextureDescriptor(originalTexture, originalDescriptor.isTemporary, originalDescriptor.name);
				}
			}
			
			// Clearing lets the Add calls above run without duplicate-key errors on the next call.
			changedTextures.Clear();
			changedRT.Clear();
		}

		public void Track(RenderTexture texture, bool isTemporary, string name)
		{
			TextureDescriptor td = new TextureDescriptor(texture, isTemporary, name);
			// Dictionary.Add throws if this texture is already tracked.
			trackedRT.Add(texture, td);
			// The total is recomputed over all entries on every Track and Untrack, so the cost
			// grows with the number of tracked textures.
			lock (memLock) lastCheckedMemoryUsage = CalcMemoryUsage();
		}

		public void Track(Texture2D texture, bool noLongerReadable, string name)
		{
			TextureDescriptor td = new TextureDescriptor(texture, noLongerReadable, name);
			trackedTextures.Add(texture, td);
			lock (memLock) lastCheckedMemoryUsage = CalcMemoryUsage();
		}

		public TextureDescriptor Untrack(RenderTexture texture)
		{
			TextureDescriptor td;
			if (trackedRT.TryGetValue(texture, out td))
			{
				trackedRT.Remove(texture);
				lock (memLock) lastCheckedMemoryUsage = CalcMemoryUsage();
			}
			else
			{
				UnityEngine.Debug.LogError("[TextureTracker] Tried to remove non-tracked renderTexture!");
			}

			// For a texture that was not tracked, the error is logged and a default descriptor is
			// returned.
			return td;
		}

		public TextureDescriptor Untrack(Texture2D texture)
		{
			TextureDescriptor td;
			if (trackedTextures.TryGetValue(texture, out td))
			{
				trackedTextures.Remove(texture);
				lock (memLock) lastCheckedMemoryUsage = CalcMemoryUsage();
			}
			else
			{
				UnityEngine.Debug.LogError("[TextureTracker] Tried to remove non-tracked texture!");
			}

			return td;
		}

		private long CalcMemoryUsage()
		{
			long result = 0;
			foreach (var desc in trackedTextures.Values)
			{
				result += desc.GetApproximateMemoryUsage();
			}
			
			foreach (var desc in trackedRT.Values)
			{
				result += desc.GetApproximateMemoryUsage();
			}
			
			return result;
		}
		
		public long GetTextureMemoryUsage()
		{
			// Returns the total from the last Track or Untrack, not a fresh calculation.
			lock (memLock) return lastCheckedMemoryUsage;
		}

		public void LogAll()
		{
			UnityEngine.Debug.LogError("[TextureTracker] Memory Usage: " + (CalcMemoryUsage() / (1024.0f * 1024.0f)) + " MB");
		}

		private void LogTextureAdd(TextureDescriptor descriptor)
		{
			int count = trackedTextures.Count + trackedRT.Count;
			// Expects to run after the texture was added, so the log shows the count before and
			// after; LogTextureRemove likewise expects to run after removal.
			UnityEngine.Debug.LogErrorFormat("[TextureTracker] {1}->{2} added: {0}", descriptor, count - 1, count);
		}

		private void LogTextureRemove(TextureDescriptor descriptor)
		{
			int count = trackedTextures.Count + trackedRT.Count;
			UnityEngine.Debug.LogErrorFormat("[TextureTracker] {1}->{2} removed: {0}", descriptor, count + 1, count);
		}
	}
}
