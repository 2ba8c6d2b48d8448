/*
 * Wraps a native nozzle sub-part as a BlockSubPart. Its GetImpObj hides the inherited one, so the
 * same pointer is returned as the nozzle type.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPpDb3dNozzleSubPart")]
public class NozzleSubPart : BlockSubPart
{
	internal unsafe AcPpDb3dNozzleSubPart* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPpDb3dNozzleSubPart*)pointer;
	}

	protected internal NozzleSubPart(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// Base disposal is in finally, so BlockSubPart's chain runs even if local cleanup throws.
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
				base.Dispose(A_0: true);
			}
		}
		else
		{
			base.Dispose(A_0: false);
		}
	}
}
