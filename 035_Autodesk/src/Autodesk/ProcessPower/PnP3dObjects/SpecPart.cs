/*
 * Wraps a native spec part as PartSizeProperties and can overwrite its data from another part's
 * native object.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPp3dSpecPart")]
public class SpecPart : PartSizeProperties
{
	internal unsafe AcPp3dSpecPart* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPp3dSpecPart*)pointer;
	}

	protected internal SpecPart(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	private void DisposeManagedResources()
	{
	}

	public unsafe void AssignFrom(PartSizeProperties src)
	{
		// src is typed PartSizeProperties, so its base GetImpObj supplies the pointer, and a
		// NonSpecPart is accepted. A null src throws before the native call.
		AcPp3dSpecPart.assignFrom(GetImpObj(), src.GetImpObj());
		GC.KeepAlive(this);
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
