/*
 * Wraps a native content-manager object in a disposable managed class. GetContentManager gets the
 * native pointer, wraps it with auto-deletion off and turns any failure into
 * UnregisteredContentAdapterException. GetImpObj hands the raw pointer back for interop calls.
 */
using Autodesk.AutoCAD.Runtime;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Autodesk.ProcessPower.PnP3dObjects
{
	[Wrapper("AcPp3dContentManager")]
	public class ContentManager : DisposableWrapper
	{
		/// <summary>
		/// GC.KeepAlive keeps this wrapper reachable until the pointer has been read, so a
		/// finalizer cannot release the native object in the middle of the call.
		/// </summary>
		internal unsafe AcPp3dContentManager* GetImpObj()
		{
			IntPtr num = base.UnmanagedObject;
			// Unmanaged pointers don't need to be pinned.
			void* result = num.ToPointer();
			GC.KeepAlive(this);
			return (AcPp3dContentManager*)result;
		}

		public unsafe static ContentManager GetContentManager()
		{
			ContentManager result;
			try
			{
				IntPtr result2;
				AcPp3dContentManager* ptr = Module1.ajz();
				result2 = new IntPtr(ptr);
				// autoDelete is false, so disposing this wrapper leaves the native object to its
				// native owner.
				result = new ContentManager(result2, false);
			}
			catch (System.Exception)
			{
				// Every exception is replaced by this type, and the original exception is not kept
				// as an inner exception.
				throw new UnregisteredContentAdapterException();
			}
			return result;
		}

		protected internal ContentManager(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.U1)] bool autoDelete) : base(unmanagedPointer, autoDelete)
		{
		}

		private ContentManager()
		{
		}

		void Cleanup()
		{
		}

		/// <summary>
		/// On explicit disposal Cleanup runs first, and the finally still hands control to the base
		/// even if Cleanup throws.
		/// </summary>
		protected unsafe override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					Cleanup();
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
}
