/*
 * Reports whether the current process is 64-bit, judged by pointer size being eight bytes.
 */
using System;
using System.ComponentModel;

namespace Autodesk.ProcessPower.ProjectManager
{
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class OS {
		public static bool IsOS64Bits() {
			return IntPtr.Size == 8;
		}
	}
}
