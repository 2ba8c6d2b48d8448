/*
 * PnP3dException subtype reporting an unregistered content adapter, with or without a message.
 */
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class UnregisteredContentAdapterException : PnP3dException
{
	public UnregisteredContentAdapterException(string msg)
		: base(msg)
	{
	}

	public UnregisteredContentAdapterException()
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// The finally ensures disposal reaches PnP3dException even if local cleanup throws.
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
