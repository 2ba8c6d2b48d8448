/*
 * Wraps a native AcPpDb3dXData object. It pairs a typed pointer accessor and native destruction
 * with an Open shortcut that opens an object by ObjectId for reading.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPpDb3dXData")]
public partial class Db3dXData : DisposableWrapper
{
	internal unsafe AcPpDb3dXData* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPpDb3dXData*)pointer;
	}

	protected internal Db3dXData(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	/// <summary>
	/// Destructs the native object, then releases it with a size of 88 bytes; a null pointer skips
	/// both.
	/// </summary>
	protected override unsafe void DeleteUnmanagedObject()
	{
		AcPpDb3dXData* impObj = GetImpObj();
		if (impObj != null)
		{
			AcPpDb3dXData.Destruct(impObj);
			NativeModule.delete(impObj, 88uL);
		}
		GC.KeepAlive(this);
	}

	private void DisposeManagedResources()
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool Open(ObjectId id)
	{
		// Defaults the mode to OpenMode.ForRead; the bool returned is whatever the two-argument
		// overload reports.
		return Open(id, OpenMode.ForRead);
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
