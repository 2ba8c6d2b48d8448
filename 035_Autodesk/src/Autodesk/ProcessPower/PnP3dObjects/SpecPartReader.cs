/*
 * Wraps a native part reader. Next passes the wrapped pointer to a native call and returns the
 * bool it gets back, and GC.KeepAlive keeps the wrapper alive until that call returns so its
 * finalizer cannot free the native object mid-call.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects
{
	[Wrapper("AcPp3dSpecPartReader")]
	public class SpecPartReader : DisposableWrapper
	{
		internal unsafe AcPp3dSpecPartReader* GetImpObj()
		{
			IntPtr num = base.UnmanagedObject;
			// Unmanaged pointers don't need to be pinned.
			void* result = num.ToPointer();
			GC.KeepAlive(this);
			return (AcPp3dSpecPartReader*)result;
		}

		/// <summary>
		/// The bool is marshaled as a single byte to match the native return type.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Next()
		{
			bool result = Module1.ako(this.GetImpObj());
			GC.KeepAlive(this);
			return result;
		}

		protected internal SpecPartReader(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.U1)] bool autoDelete) : base(unmanagedPointer, autoDelete)
		{
		}

		private SpecPartReader()
		{
		}

		void Cleanup()
		{
		}

		/// <summary>
		/// The finally lets base disposal run even when Cleanup throws.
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
