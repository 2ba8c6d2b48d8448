/*
 * Wraps a native connection with two ends, each described by a pair, an object id and a port. The
 * pair and port getters build a new native object in a freshly allocated 8-byte block from the
 * connection's value. They wrap it with autoDelete set, so the returned wrapper owns that block.
 * The setters pass the supplied wrapper's native pointer straight to the native setter. Object ids
 * come back by value as managed ObjectId structs.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPp3dConnection")]
public class Connection : DisposableWrapper
{
	/// <summary>
	/// Internal, so only this assembly reaches the raw pointer; GC.KeepAlive keeps the wrapper
	/// alive until the pointer has been read.
	/// </summary>
	internal unsafe AcPp3dConnection* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPp3dConnection*)pointer;
	}

	protected internal Connection(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	/// <summary>
	/// Destruct must run before delete, because the memory is gone afterwards; a null pointer skips
	/// both steps.
	/// </summary>
	protected override unsafe void DeleteUnmanagedObject()
	{
		AcPp3dConnection* impObj = GetImpObj();
		if (impObj != null)
		{
			AcPp3dConnection.Destruct(impObj);
			NativeModule.delete(impObj, 8uL);
		}
		GC.KeepAlive(this);
	}

	private void DisposeManagedResources()
	{
	}

	public unsafe Pair Pair1
	{
		get
		{
			// If allocation returns null, value stays null and the caller gets a Pair wrapping a
			// null pointer instead of an exception.
			AcPp3dPair* ptr = (AcPp3dPair*)NativeModule.@new(8uL);
			AcPp3dPair* value;
			bool success = false;
			// If getPair1 or Construct throws, success stays false and the finally frees the block
			// so it does not leak; on success, ownership moves to the returned wrapper.
			try
			{
				value = ((ptr != null) ? AcPp3dPair.Construct(ptr, AcPp3dConnection.getPair1(GetImpObj())) : null);
				success = true;
			}
			finally
			{
				if (!success)
				{
					NativeModule.delete(ptr, 8uL);
				}
			}
			// autoDelete true makes the returned Pair destruct and free the block through its own
			// DeleteUnmanagedObject, with the same 8-byte size.
			Pair result = new Pair(new IntPtr(value), true);
			GC.KeepAlive(this);
			return result;
		}
		set
		{
			// Passes the argument's native pointer through unchanged; a null value throws
			// NullReferenceException before the native setter runs.
			AcPp3dConnection.setPair1(GetImpObj(), value.GetImpObj());
			GC.KeepAlive(this);
		}
	}

	public unsafe Pair Pair2
	{
		get
		{
			// Same allocate, construct and hand-over steps as Pair1, reading the second pair.
			AcPp3dPair* ptr = (AcPp3dPair*)NativeModule.@new(8uL);
			AcPp3dPair* value;
			bool success = false;
			try
			{
				value = ((ptr != null) ? AcPp3dPair.Construct(ptr, AcPp3dConnection.getPair2(GetImpObj())) : null);
				success = true;
			}
			finally
			{
				if (!success)
				{
					NativeModule.delete(ptr, 8uL);
				}
			}
			Pair result = new Pair(new IntPtr(value), true);
			GC.KeepAlive(this);
			return result;
		}
		set
		{
			// As with Pair1, a null argument throws before any native call.
			AcPp3dConnection.setPair2(GetImpObj(), value.GetImpObj());
			GC.KeepAlive(this);
		}
	}

	public unsafe Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId1
	{
		get
		{
			AcDbObjectId* objectId = AcPp3dConnection.getObjectId1(GetImpObj());
			// Dereferences the returned id and copies its 64-bit value, so the ObjectId does not
			// refer back to the native storage.
			Autodesk.AutoCAD.DatabaseServices.ObjectId result = new Autodesk.AutoCAD.DatabaseServices.ObjectId(new IntPtr(*(long*)objectId));
			GC.KeepAlive(this);
			return result;
		}
	}

	public unsafe Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId2
	{
		get
		{
			AcDbObjectId* objectId = AcPp3dConnection.getObjectId2(GetImpObj());
			// Same 64-bit read as ObjectId1, for the second end.
			Autodesk.AutoCAD.DatabaseServices.ObjectId result = new Autodesk.AutoCAD.DatabaseServices.ObjectId(new IntPtr(*(long*)objectId));
			GC.KeepAlive(this);
			return result;
		}
	}

	public unsafe Port Port1
	{
		get
		{
			// Ports follow the pair pattern: an 8-byte block is constructed from the connection's
			// port, freed here on failure, and otherwise owned by the returned Port.
			AcPp3dPort* ptr = (AcPp3dPort*)NativeModule.@new(8uL);
			AcPp3dPort* value;
			bool success = false;
			try
			{
				value = ((ptr != null) ? AcPp3dPort.Construct(ptr, AcPp3dConnection.getPort1(GetImpObj())) : null);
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
			AcPp3dConnection.setPort1(GetImpObj(), value.GetImpObj());
			GC.KeepAlive(this);
		}
	}

	public unsafe Port Port2
	{
		get
		{
			// Same as Port1, reading the second port.
			AcPp3dPort* ptr = (AcPp3dPort*)NativeModule.@new(8uL);
			AcPp3dPort* value;
			bool success = false;
			try
			{
				value = ((ptr != null) ? AcPp3dPort.Construct(ptr, AcPp3dConnection.getPort2(GetImpObj())) : null);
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
			AcPp3dConnection.setPort2(GetImpObj(), value.GetImpObj());
			GC.KeepAlive(this);
		}
	}

	public unsafe bool IsExternal
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			bool isExternal = AcPp3dConnection.isExternal(GetImpObj());
			GC.KeepAlive(this);
			return isExternal;
		}
	}

	public unsafe bool IsDrawingOnly
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			bool isDrawingOnly = AcPp3dConnection.isDrawingOnly(GetImpObj());
			GC.KeepAlive(this);
			return isDrawingOnly;
		}
	}

	public unsafe void Clear()
	{
		AcPp3dConnection.clear(GetImpObj());
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Managed cleanup runs inside try, so the base class still disposes the native side even if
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
				base.Dispose(A_0: true);
			}
		}
		else
		{
			base.Dispose(A_0: false);
		}
	}
}
