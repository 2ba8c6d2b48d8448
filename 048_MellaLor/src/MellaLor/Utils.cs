/*
 * Declares entry points into three native libraries. Strings are passed as UTF-16, and each
 * function returns an Int32 status. The caller allocates the arrays and StringBuilder, and the
 * native side fills them in.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using DorviLin;
using Quaternionf = System.ValueTuple<float, float, float, float>;

namespace MellaLor
{
  static class NativeMethods
  {
    /// <summary>
    /// The caller must supply center, extents and numPoints arrays large enough for the native code
    /// to write into.
    /// </summary>
    [DllImport("AlvaTecCore.dll", CharSet = CharSet.Unicode)]
    internal static extern Int32 getLASProjectInfo([In] string path, double[] center, double[] extents, UInt64[] numPoints);

    /// <summary>
    /// numPoints and projectSize are passed by reference, so the native side writes them back.
    /// </summary>
    [DllImport("RCPReader.dll", CharSet = CharSet.Unicode)]
    internal static extern Int32 getProjectInfo([In] string path, double[] center, ref UInt64 numPoints, ref UInt64 projectSize);
  }

  static class UnsafeNativeMethods
  {
    /// <summary>
    /// scans receives a native pointer, and errorMsg should have a capacity of at least nMaxCount
    /// characters.
    /// </summary>
    [DllImport("FaroReader.dll", CharSet = CharSet.Unicode, ExactSpelling = false, BestFitMapping = true)]
    internal static extern Int32 getProjectInfo([In] string path, [Out] out IntPtr scans, System.Text.StringBuilder errorMsg, [In] int nMaxCount);
  }
}
