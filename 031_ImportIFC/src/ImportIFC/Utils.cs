/*
 * Small helpers for the IFC import. They pack doubles into raw bytes, read an instance's Name
 * attribute, and turn the engine's placement matrix into a transform.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

namespace ImportIFC
{
    static class Utils
    {
        /// <summary>
        /// Copies the raw memory of the doubles, 8 bytes per value in machine byte order, so 3
        /// values give 24 bytes.
        /// </summary>
        public static byte[] GetBytesAlt(this double[] values)
        {
            var memory = new byte[values.Length * 8];
            Buffer.BlockCopy(values, 0, memory, 0, memory.Length);
            return memory;
        }

        public static string BuildItemText(IntPtr iInstance)
        {
            // A zero instance yields an empty string. A zero name pointer from the engine yields
            // null from PtrToStringUni.
            if (iInstance == IntPtr.Zero) return string.Empty;

            IfcEngine.Engine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("Name"), IfcEngine.Engine.sdaiUNICODE, out var namePtr);
            return Marshal.PtrToStringUni(namePtr);
        }

        public static vim.Transform_d GetObjectPlacement(nint model, nint iInstance)
        {
            try
            {
                // Rows one to three of the matrix become the basis vectors and row four the
                // origin; the fourth column is not used.
                IfcEngine.Engine.getInstanceTransformationMatrix(model, iInstance, out var mat11, out var mat12, out var mat13, out var mat14,
                    out var mat21, out var mat22, out var mat23, out var mat24,
                    out var mat31, out var mat32, out var mat33, out var mat34,
                    out var mat41, out var mat42, out var mat43, out var mat44);

                return new vim.Transform_d
                {
                    BasisX = new vim.Vector3d(mat11, mat12, mat13),
                    BasisY = new vim.Vector3d(mat21, mat22, mat23),
                    BasisZ = new vim.Vector3d(mat31, mat32, mat33),
                    Orig = new vim.Vector3d(mat41, mat42, mat43)
                };
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("Exception occuredduring getting an object placement: {0}, stack: {1}",
                    ex.Message, ex.StackTrace);

                return vim.Transform_d.CreateIdentity();
            }
        }
    }
}
