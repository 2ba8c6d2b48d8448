/*
 * PnP3dException subtype reporting an invalid inline asset, with an optional message.
 */
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class InvalidInlineAssetException : PnP3dException
{
	public InvalidInlineAssetException(string msg)
		: base(msg)
	{
	}

	public InvalidInlineAssetException()
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// Forwards to the base Dispose after the empty local cleanup, using try/finally.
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
