/*
 * Exception type in the PnP3dException family that carries an optional message; its Dispose
 * override runs the Cleanup hook and then the base disposal.
 */
using Autodesk.AutoCAD.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Autodesk.ProcessPower.PnP3dObjects
{
	public class InvalidConnectorException : PnP3dException
	{
		public InvalidConnectorException(string msg) : base(msg)
		{
		}

		public InvalidConnectorException()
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
