// Written from its callers: the argument block handed by pointer to the native SceneBuilder_IntersectFragment /
// _GetFragmentTriangle / _NearestFragment calls (mapped memory, fragment layout, then float in/out slots f0..f12).
using System;
using System.Runtime.InteropServices;

public sealed partial class SceneBuilder
{
    [StructLayout(LayoutKind.Sequential)]
    public struct IntersectFragmentArgs
    {
        public IntPtr mem;
        public long offset;
        public int tree_len;
        public int verticesCount;
        public int indicesCount;
        public int format;
        public int topology;
        public int lenght;
        public float f0, f1, f2, f3, f4, f5, f6, f7, f8, f9, f10, f11, f12;
    }
}
