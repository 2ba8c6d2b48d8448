/*
 * Turns a design line height into a lineSpacing multiplier for a Text by dividing it by the height
 * that Unity's text generator measures for one line of the given font and size. The measured
 * height is cached per font and size in a static dictionary keyed by MapKey, so only the first
 * request for a pair runs the generator. Later calls reuse that value, even when they come from a
 * different Text component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.styles
{
	internal static class SemanticFontLineHeightCalculator
	{
		/// <summary>
		/// Example: a design line height of 24 over a measured Unity line of 20 returns 1.2.
		/// </summary>
		public static float GetLineHeight(Text textComponent, Font font, int fontSize, float lineHeight)
		{
			var unityLineHeight = GetUnityTextLineHeight(textComponent, font, fontSize);
			//Unity metrics are very rough, so you still have to make transformation coefficient.
			return lineHeight / unityLineHeight;
		}

		private static float GetUnityTextLineHeight(Text textComponent, Font font, int fontSize)
		{
			if (TryGetCached(font, fontSize, out var fromCache))
			{
				return fromCache;
			}

			//Preferred  width size doesn't really matter, what we need is line height of given font and size.
			var size = new Vector2(100, 0);
			// The remaining generation settings come from whichever component first measures a
			// pair, since the cache key holds only font and size.
			var settings = textComponent.GetGenerationSettings(size);
			settings.scaleFactor = RetinaSupport.uiDPIScale;
			settings.font = font;
			settings.fontSize = fontSize;

			// Measures a single character at the scaled size, divides the scale back out and
			// rounds up, e.g. 41.4 at scale 2 gives 20.7 and then 21.
			var res = Mathf.Ceil(textComponent.cachedTextGenerator.GetPreferredHeight("1", settings) / RetinaSupport.uiDPIScale);
			CacheValue(font, fontSize, res);
			return res;
		}


		/// <summary>
		/// Shared by every caller, with no removal path, so entries last as long as the static
		/// class.
		/// </summary>
		private static Dictionary<MapKey, float> cachedUnityLineHeights = new Dictionary<MapKey, float>();

		private static bool TryGetCached(Font font, int fontSize, out float lineHeight)
		{
			var key = new MapKey(font, fontSize);
			return cachedUnityLineHeights.TryGetValue(key, out lineHeight);
		}

		private static void CacheValue(Font font, int fontSize, float value)
		{
			var key = new MapKey(font, fontSize);
			cachedUnityLineHeights[key] = value;
		}

		/// <summary>
		/// Key pairing a font with a size: equality compares the fonts through object.Equals and
		/// the sizes exactly, and the hash combines both so that dictionary lookups agree with
		/// equality.
		/// </summary>
		private struct MapKey
		{
			private readonly Font font;
			private readonly int fontSize;

			public MapKey(Font font, int fontSize)
			{
				this.font = font;
				this.fontSize = fontSize;
			}

			public override bool Equals(object obj)
			{
				if (obj is MapKey other)
				{
					return Equals(other);
				}

				return false;
			}

			public override int GetHashCode()
			{
				return System.HashCode.Combine(font, fontSize);
			}

			public static bool operator ==(MapKey left, MapKey right)
			{
				return left.Equals(right);
			}

			public static bool operator !=(MapKey left, MapKey right)
			{
				return !left.Equals(right);
			}

			public bool Equals(MapKey other)
			{
				return Equals(font, other.font) && fontSize == other.fontSize;
			}

		}
	}
}
