/*
 * Managed wrapper around a native spec-manager object. GetImpObj exposes the native pointer for
 * interop, and the two-argument SelectParts forwards to a three-argument overload with null as the
 * third argument, returning the SpecPartReader from that call.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.PnP3dObjects
{
	[Wrapper("AcPp3dSpecManager")]
	public partial class SpecManager : DisposableWrapper
	{
		/// <summary>
		/// KeepAlive holds this wrapper until the pointer is read, so finalization cannot free the
		/// native object first.
		/// </summary>
		internal unsafe AcPp3dSpecManager* GetImpObj()
		{
			IntPtr num = base.UnmanagedObject;
			// Unmanaged pointers don't need to be pinned.
			void* result = num.ToPointer();
			GC.KeepAlive(this);
			return (AcPp3dSpecManager*)result;
		}

		public SpecPartReader SelectParts(string strSpec, string strType)
		{
			return SelectParts(strSpec, strType, null);
		}

		protected internal SpecManager(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.U1)] bool autoDelete) : base(unmanagedPointer, autoDelete)
		{
		}

		private SpecManager()
		{
		}

		void Cleanup()
		{
		}

		/// <summary>
		/// Cleanup runs inside a try, so base disposal still happens if it throws.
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
