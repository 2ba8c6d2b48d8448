/*
 * Wraps a native non-spec part as PartSizeProperties. It adds only its own typed pointer accessor
 * and the dispose chain.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPp3dNonSpecPart")]
public class NonSpecPart : PartSizeProperties
{
	internal unsafe AcPp3dNonSpecPart* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPp3dNonSpecPart*)pointer;
	}

	protected internal NonSpecPart(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// Base disposal runs in finally, so a throwing managed cleanup cannot skip releasing the
	/// native side.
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
