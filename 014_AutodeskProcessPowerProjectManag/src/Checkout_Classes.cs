/*
 * Defines progress event arguments for checkout and undo-checkout, which reuse the download
 * progress data and start with a zero Handle.
 */
using System;
using System.Resources;
using PnP.Utilities;
using System.Windows.Forms;

namespace Autodesk.ProcessPower.ProjectManager
{
	public class CheckoutProgressEventArgs : DownloadProgressEventArgs
	{
		/// <summary>
		/// Internal, so only this assembly can create instances.
		/// </summary>
		internal CheckoutProgressEventArgs()
		{
			Handle = System.IntPtr.Zero;
		}
	}
	
	public class UndoCheckoutProgressEventArgs : DownloadProgressEventArgs
	{
		internal UndoCheckoutProgressEventArgs()
		{
			Handle = System.IntPtr.Zero;
		}
	}
}
