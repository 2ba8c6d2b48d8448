/*
 * Wraps a native block sub-part as a SubPart. It adds only a typed native pointer accessor for
 * this assembly and the usual dispose chain.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPpDb3dBlockSubPart")]
public class BlockSubPart : SubPart
{
	internal unsafe AcPpDb3dBlockSubPart* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPpDb3dBlockSubPart*)pointer;
	}

	protected internal BlockSubPart(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// The managed cleanup runs first, and the finally still passes disposal to the base class if
	/// that cleanup throws.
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
