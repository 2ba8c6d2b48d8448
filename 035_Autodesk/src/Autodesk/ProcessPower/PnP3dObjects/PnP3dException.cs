/*
 * Base exception for the 3D object wrappers that also implements IDisposable, so subtypes share
 * one dispose chain.
 */
using System;
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class PnP3dException : Exception, IDisposable
{
	public PnP3dException(string msg)
		: base(msg)
	{
	}

	public PnP3dException()
	{
	}

	private void DisposeManagedResources()
	{
	}

	/// <summary>
	/// The chain ends here; with false nothing happens, because only managed cleanup exists.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
	{
		if (A_0)
		{
			DisposeManagedResources();
		}
	}

	public void Dispose()
	{
		Dispose(A_0: true);
		GC.SuppressFinalize(this);
	}
}
