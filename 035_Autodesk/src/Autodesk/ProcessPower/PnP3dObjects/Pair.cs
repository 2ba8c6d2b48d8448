/*
 * Wraps a native pair that holds an object id and a port; Connection returns one for each of its
 * two ends. The Port getter builds a new native port in an 8-byte block and gives the returned
 * wrapper ownership. This is the same pattern Connection uses. The object id is returned by value.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPp3dPair")]
public class Pair : DisposableWrapper
{
	internal unsafe AcPp3dPair* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPp3dPair*)pointer;
	}

	protected internal Pair(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	/// <summary>
	/// Frees with size 8, matching the 8-byte blocks Connection allocates for Pair results;
	/// destruct must run first.
	/// </summary>
	protected override unsafe void DeleteUnmanagedObject()
	{
		AcPp3dPair* impObj = GetImpObj();
		if (impObj != null)
		{
			AcPp3dPair.Destruct(impObj);
			NativeModule.delete(impObj, 8uL);
		}
		GC.KeepAlive(this);
	}

	private void DisposeManagedResources()
	{
	}

	public unsafe Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId
	{
		get
		{
			AcDbObjectId* objectId = AcPp3dPair.getObjectId(GetImpObj());
			// Copies the 64-bit id value, so the returned ObjectId no longer depends on the native
			// pair.
			Autodesk.AutoCAD.DatabaseServices.ObjectId result = new Autodesk.AutoCAD.DatabaseServices.ObjectId(new IntPtr(*(long*)objectId));
			GC.KeepAlive(this);
			return result;
		}
	}

	public unsafe Port Port
	{
		get
		{
			AcPp3dPort* ptr = (AcPp3dPort*)NativeModule.@new(8uL);
			AcPp3dPort* value;
			bool success = false;
			// If getPort or Construct throws, the finally frees the block; once success is set,
			// the Port wrapper owns it.
			try
			{
				value = ((ptr != null) ? AcPp3dPort.Construct(ptr, AcPp3dPair.getPort(GetImpObj())) : null);
				success = true;
			}
			finally
			{
				if (!success)
				{
					NativeModule.delete(ptr, 8uL);
				}
			}
			Port result = new Port(new IntPtr(value), true);
			GC.KeepAlive(this);
			return result;
		}
		set
		{
			// A null port argument throws NullReferenceException before the native setter runs.
			AcPp3dPair.setPort(GetImpObj(), value.GetImpObj());
			GC.KeepAlive(this);
		}
	}

	public unsafe bool IsUnresolved
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			bool isUnresolved = AcPp3dPair.isUnresolved(GetImpObj());
			GC.KeepAlive(this);
			return isUnresolved;
		}
	}

	public unsafe bool IsDrawingOnly
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			bool isDrawingOnly = AcPp3dPair.isDrawingOnly(GetImpObj());
			GC.KeepAlive(this);
			return isDrawingOnly;
		}
	}

	public unsafe void Clear()
	{
		AcPp3dPair.clear(GetImpObj());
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
				base.Dispose(A_0: true);
			}
		}
		else
		{
			base.Dispose(A_0: false);
		}
	}
}
