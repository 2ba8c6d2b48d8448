/*
 * Saves a 694x461 JPEG capture of the active document as the export project's preview.
 */
using Rhino;
using System;
using amazon.lib;
using System.IO;
using System.Drawing.Imaging;
using vimexp = vim.Vimexp2;

namespace Evvirel
{
	class Preview
	{
		public static void Create()
		{
			try
			{
				System.Drawing.Bitmap bmp = null;
				// The first perspective view found is captured; only when none exists is the
				// active view used.
				foreach (var view in Rhino.RhinoDoc.ActiveDoc.Views )
				{
					if (view.ActiveViewport.IsPerspectiveProjection)
					{
						bmp = view.CaptureToBitmap(new System.Drawing.Size(694, 461));
						using (MemoryStream mem = new MemoryStream())
						{
							bmp.Save(mem, ImageFormat.Jpeg);
							Export.project.WritePreview(mem);
						}
						return;
					}
				}

				bmp = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.CaptureToBitmap(new System.Drawing.Size(694, 461));
				using (MemoryStream mem = new MemoryStream())
				{
					bmp.Save(mem, ImageFormat.Jpeg);
					Export.project.WritePreview(mem);
				}

			}
			catch (Exception ex)
			{
				// Any failure, such as a missing document or view, is only logged and nothing is
				// thrown to the caller.
				Log.Write("FAILED CreatePreview : '{0}'", ex.ToString());
			}
		}
	}
}
