/*
 * Wraps a native center-of-gravity part and exposes its status and weight through the pointer held
 * by the base wrapper. Each accessor gets the pointer via GetImpObj and makes one native call. It
 * then calls GC.KeepAlive, so the wrapper cannot be finalized and its native object released while
 * that call is still running.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPpDb3dCenterOfGravity")]
public class CenterOfGravity : Part
{
	internal unsafe AcPpDb3dCenterOfGravity* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPpDb3dCenterOfGravity*)pointer;
	}

	protected internal CenterOfGravity(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	protected override void DeleteUnmanagedObject()
	{
		base.DeleteUnmanagedObject();
	}

	private void DisposeManagedResources()
	{
	}

	public virtual unsafe CenterOfGravityType Status
	{
		get
		{
			// The enum crosses the boundary by plain cast in both directions, so managed and
			// native status values must keep identical numbers.
			AcPpDb3dCenterOfGravity.CenterOfGravityType status = AcPpDb3dCenterOfGravity.getStatus(GetImpObj());
			GC.KeepAlive(this);
			return (CenterOfGravityType)status;
		}
		set
		{
			AcPpDb3dCenterOfGravity.setStatus(GetImpObj(), (AcPpDb3dCenterOfGravity.CenterOfGravityType)value);
			GC.KeepAlive(this);
		}
	}

	public unsafe double Weight
	{
		get
		{
			// Weight has no setter; it is only read from the native object.
			double weight = AcPpDb3dCenterOfGravity.getWeight(GetImpObj());
			GC.KeepAlive(this);
			return weight;
		}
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
				base.Dispose(true);
			}
		}
		else
		{
			base.Dispose(false);
		}
	}
}
