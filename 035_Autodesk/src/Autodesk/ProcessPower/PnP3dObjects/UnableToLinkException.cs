/*
 * Exception type in the PnP3dException family with an optional message; Dispose runs the Cleanup
 * hook, then base disposal.
 */
using Autodesk.AutoCAD.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Autodesk.ProcessPower.PnP3dObjects
{
	public class UnableToLinkException : PnP3dException
	{
		public UnableToLinkException(string msg) : base(msg)
		{
		}

		public UnableToLinkException()
		{
		}

		void Cleanup()
		{
		}

		/// <summary>
		/// The finally makes sure base disposal runs even when Cleanup throws.
		/// </summary>
		protected unsafe override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					Cleanup();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
