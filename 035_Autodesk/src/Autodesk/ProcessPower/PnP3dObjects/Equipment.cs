/*
 * Wraps a native equipment object as a Part, adding only a typed native pointer accessor and the
 * dispose chain.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPpDb3dEquipment")]
public class Equipment : Part
{
	internal unsafe AcPpDb3dEquipment* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPpDb3dEquipment*)pointer;
	}

	protected internal Equipment(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// The finally makes sure base disposal still happens if the managed cleanup step throws.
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
