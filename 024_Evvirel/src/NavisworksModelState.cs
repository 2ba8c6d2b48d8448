/*
 * Packs six 64-bit hashes describing a model's display and export state into one 48-byte value
 * that can be stored as a blob and rebuilt from it. The explicit layout overlays a fixed byte
 * buffer on the six fields, so copying the buffer copies every field in memory order. TryCreate
 * and GetBlob are the two directions of that conversion, and both rely on StructSize.
 */
using System;
using System.Runtime.InteropServices;

namespace Evvirel
{
    [StructLayout(LayoutKind.Explicit)]
    public struct NavisworksModelState
    {
        /// <summary>
        /// Spans offsets 0 to 47, exactly covering the six 8-byte fields below.
        /// </summary>
        [FieldOffset(00)] public unsafe fixed byte Blob[48];

        [FieldOffset(00)] public UInt64 VisibilityHash;
        [FieldOffset(08)] public UInt64 AppearenceOverrideHash;
        [FieldOffset(16)] public UInt64 TransformOverrideHash;
        [FieldOffset(24)] public UInt64 SectioningHash;
        [FieldOffset(32)] public UInt64 ExportOptions;
        [FieldOffset(40)] public UInt64 TransformHash;
        private static unsafe int StructSize => sizeof(NavisworksModelState);

        public static unsafe bool TryCreate(byte[] sourceBlob, out NavisworksModelState nwState)
        {
            // Any blob that is not exactly StructSize bytes long is rejected, and a zeroed state
            // is returned.
            if (sourceBlob.Length != StructSize)
            {
                nwState = new NavisworksModelState();
                return false;
            }

            var state = new NavisworksModelState();

            Marshal.Copy(sourceBlob, 0, (IntPtr)state.Blob, StructSize);

            nwState = state;
            return true;
        }

        public static unsafe byte[] GetBlob(ref NavisworksModelState refValue)
        {
            var byteArray = new byte[StructSize];

            fixed (byte* ptr = refValue.Blob)
            {
                Marshal.Copy((IntPtr)ptr, byteArray, 0, StructSize);
            }

            return byteArray;
        }

        /// <summary>
        /// A value parameter is already a fixed variable, so its buffer can be addressed without
        /// the fixed block that the ref overload needs.
        /// </summary>
        public static unsafe byte[] GetBlob(NavisworksModelState refValue)
        {
            var byteArray = new byte[StructSize];

            Marshal.Copy((IntPtr)refValue.Blob, byteArray, 0, StructSize);

            return byteArray;
        }
    }
}
