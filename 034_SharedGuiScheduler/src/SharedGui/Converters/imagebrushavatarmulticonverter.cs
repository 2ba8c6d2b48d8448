/*
 * Turns a URL and a target ImageBrush into a cached BitmapImage for a multi-binding. When the URL
 * is not cached yet, it fetches a local file path through Web.RequestCachedDowloadUrl and reads
 * the image from that file. Loaded images are kept per URL for the converter's lifetime.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ralveto;
using Web = amazon.lib.Web;

namespace SharedGui.Converters
{
	public class ImageBrushAvatarMultiConverter : IMultiValueConverter
	{
		/// <summary>
		/// Keyed by URL. Entries are only added and never removed, so a URL that is already loaded
		/// skips both the download request and the file read.
		/// </summary>
		private readonly Dictionary<string, BitmapImage> _cache = new Dictionary<string, BitmapImage>();

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (values == null || values.Length < 2)
			{
				return null;
			}
			string url = values[0] as string;
			ImageBrush imageBrush = values[1] as ImageBrush;
			if (url == null || (object)imageBrush == null)
			{
				return null;
			}
			if (_cache.TryGetValue(url, out BitmapImage cachedImage))
			{
				return cachedImage;
			}
			// filePath is a signal shared with the callback. Null means Convert has not returned
			// yet, a path means the callback ran first, and an empty string means Convert has
			// already returned null.
			string filePath = null;
			Web.RequestCachedDowloadUrl(url, delegate(Result res, string path)
			{
				if (res == Result.Ok && !string.IsNullOrEmpty(path))
				{
					// A non-null filePath here means Convert already returned null, so the image
					// can reach the UI only by being assigned straight to the brush.
					if (filePath != null)
					{
						if (!_cache.TryGetValue(url, out BitmapImage loaded))
						{
							loaded = SharedGui.Helpers.BitmapImageReader.FromFile(path);
							_cache.Add(url, loaded);
						}
						imageBrush.ImageSource = loaded;
					}
					filePath = path;
				}
			}, false, null);
			// Set only when the callback ran before RequestCachedDowloadUrl returned. In that case
			// the image is returned directly and the brush is left untouched.
			if (filePath != null)
			{
				BitmapImage result;
				if (_cache.TryGetValue(url, out BitmapImage image))
				{
					result = image;
				}
				else
				{
					image = SharedGui.Helpers.BitmapImageReader.FromFile(filePath);
					_cache.Add(url, image);
					result = image;
				}
				return result;
			}
			// Marks that Convert has returned, so a later callback updates imageBrush instead.
			filePath = string.Empty;
			return null;
		}

		public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
