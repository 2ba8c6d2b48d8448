/*
 * PnP3dException subtype signalling an invalid database, built with or without a message.
 */
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class InvalidDatabaseException : PnP3dException
{
	public InvalidDatabaseException(string msg)
		: base(msg)
	{
	}

	public InvalidDatabaseException()
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// The local cleanup is empty; the finally still forwards to the base Dispose.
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
