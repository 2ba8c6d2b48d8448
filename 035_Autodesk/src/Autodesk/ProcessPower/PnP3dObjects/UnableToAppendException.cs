/*
 * PnP3dException subtype for a failed append, built with or without a message.
 */
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class UnableToAppendException : PnP3dException
{
	public UnableToAppendException(string msg)
		: base(msg)
	{
	}

	public UnableToAppendException()
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// Local cleanup, then the base Dispose, which the finally guarantees.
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
