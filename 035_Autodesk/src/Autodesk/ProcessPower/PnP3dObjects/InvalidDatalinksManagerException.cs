/*
 * PnP3dException subtype for an invalid datalinks manager, constructed with an optional message.
 */
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class InvalidDatalinksManagerException : PnP3dException
{
	public InvalidDatalinksManagerException(string msg)
		: base(msg)
	{
	}

	public InvalidDatalinksManagerException()
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// Local cleanup runs first; the base Dispose runs afterwards even if it throws.
	/// </summary>
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
	{
		if (A_0)
		{
			try
			{
				DisposeManagedResources();
			}
			finally
			{
				base.Dispose(A_0: true);
			}
		}
		else
		{
			base.Dispose(A_0: false);
		}
	}
}
