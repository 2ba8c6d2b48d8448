/*
 * Wraps a native connection manager object. It offers no operations of its own, only a typed
 * pointer accessor for this assembly and the standard dispose chain.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPp3dConnectionManager")]
public class ConnectionManager : DisposableWrapper
{
	/// <summary>
	/// The pointer is cast to AcPpDb3dConnectionManager, which is the type native calls on it must
	/// expect.
	/// </summary>
	internal unsafe AcPpDb3dConnectionManager* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPpDb3dConnectionManager*)pointer;
	}

	protected internal ConnectionManager(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	private void DisposeManagedResources()
	{
	}

	protected override void Dispose(bool A_0)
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
