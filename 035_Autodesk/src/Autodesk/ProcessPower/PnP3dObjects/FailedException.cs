/*
 * Exception raised by the 3D object layer for a failed operation, with or without a message.
 */
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class FailedException : PnP3dException
{
	public FailedException(string msg)
		: base(msg)
	{
	}

	public FailedException()
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// Disposal chains to PnP3dException after the empty local cleanup.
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
