/*
 * Wraps a native iterator over connections. Start, Next, Done and SetStartPosition each forward
 * one call to the native iterator and return its result unchanged. The traversal position
 * therefore lives only in the native object, not in this wrapper. A pair can set where iteration
 * begins.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

[Wrapper("AcPp3dConnectionIterator")]
public class ConnectionIterator : DisposableWrapper
{
	internal unsafe AcPp3dConnectionIterator* GetImpObj()
	{
		IntPtr zero = base.UnmanagedObject;
		void* pointer = zero.ToPointer();
		GC.KeepAlive(this);
		return (AcPp3dConnectionIterator*)pointer;
	}

	/// <summary>
	/// Private, so code outside the class can only create an iterator by wrapping an existing
	/// native pointer.
	/// </summary>
	private ConnectionIterator()
	{
	}

	protected internal ConnectionIterator(IntPtr unmanagedPointer, bool autoDelete)
		: base(unmanagedPointer, autoDelete)
	{
	}

	/// <summary>
	/// Runs the native destructor before freeing the memory; when no native object is held, both
	/// steps are skipped.
	/// </summary>
	protected override unsafe void DeleteUnmanagedObject()
	{
		AcPp3dConnectionIterator* impObj = GetImpObj();
		if (impObj != null)
		{
			AcPp3dConnectionIterator.Destruct(impObj);
			NativeModule.delete(impObj, 8uL);
		}
		GC.KeepAlive(this);
	}

	private void DisposeManagedResources()
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Done()
	{
		bool flag = AcPp3dConnectionIterator.done(GetImpObj());
		GC.KeepAlive(this);
		return flag;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool Next()
	{
		// Without an argument, Next steps with connection validation turned off.
		return Next(bValidateConnection: false);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Next([MarshalAs(UnmanagedType.U1)] bool bValidateConnection)
	{
		bool flag = AcPp3dConnectionIterator.next(GetImpObj(), bValidateConnection);
		GC.KeepAlive(this);
		return flag;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Start()
	{
		bool flag = AcPp3dConnectionIterator.start(GetImpObj());
		GC.KeepAlive(this);
		return flag;
	}

	public unsafe void SetStartPosition(Pair pair)
	{
		// Uses the pair's native pointer; a null pair throws NullReferenceException before the
		// native call.
		AcPp3dConnectionIterator.setStartPosition(GetImpObj(), pair.GetImpObj());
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
