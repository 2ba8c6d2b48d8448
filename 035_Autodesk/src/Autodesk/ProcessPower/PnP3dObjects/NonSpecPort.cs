/*
 * Wraps a native non-spec port, deriving from SpecPort. It adds only a typed native pointer
 * accessor and the dispose chain.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPp3dNonSpecPort")]
public class NonSpecPort : SpecPort
{
	internal unsafe AcPp3dNonSpecPort* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPp3dNonSpecPort*)pointer;
	}

	protected internal NonSpecPort(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// Managed cleanup first; the finally always hands off to SpecPort's Dispose.
	/// </summary>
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
				base.Dispose(true);
			}
		}
		else
		{
			base.Dispose(false);
		}
	}
}
