/*
 * Writes length-prefixed numeric lists to a BinaryWriter, optionally copying raw bytes through a
 * caller-supplied buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;

namespace vim.Vimexp2 {
    static class Utils {
        /// <summary>
        /// Copies count·elemSize bytes in buffer-sized pieces: 10 uints (40 bytes) with a 16-byte
        /// buffer go out as 16, 16 and 8, and then a zero-byte step ends the loop. The raw memory
        /// copy matches BinaryWriter's little-endian layout on little-endian hosts.
        /// </summary>
        static void bufferedWrite<T>(BinaryWriter writer, IList<T> array, int elemSize, byte[] buf) where T : struct {
            var complete = true;
            var offset = 0;
            var total = array.Count * elemSize;
            while(complete) {
                int writeBytes;
                if(offset + buf.Length < total)
                    writeBytes = buf.Length;
                else writeBytes = total - offset;
                if(writeBytes > 0) {
                    Buffer.BlockCopy(array.ToArray(),
                        offset,
                        buf, 0, writeBytes);
                    writer.Write(buf, 0, writeBytes);
                    offset = offset + writeBytes;
                } else
                    complete = false;
            }
        }

        /// <summary>
        /// Writes an int element count first, then the values, either buffered or one by one.
        /// </summary>
        public static void WriteListUint(IList<UInt32> array, BinaryWriter writer, byte[] buf = null) {
            writer.Write(array.Count);
            if(buf != null)
                bufferedWrite<UInt32>(writer, array, 4, buf);
            else
                foreach(var val in array)
                    writer.Write(val);
        }

        /// <summary>
        /// Doubles are narrowed to float, which loses precision.
        /// </summary>
        public static void WriteListDoubleToFloat(IList<double> array, BinaryWriter writer, byte[] buf = null) {
            writer.Write(array.Count);
            foreach(var val in array) {
                writer.Write((float)val);
            }
        }

        public static void WriteListDoubleToFloat(List<Vector3d> array, BinaryWriter writer, byte[] buf = null) {
            // The prefix counts floats, not vectors: two vectors give 6.
            writer.Write(array.Count * 3);
            foreach(var val in array) {
                writer.Write((float)val.x);
                writer.Write((float)val.y);
                writer.Write((float)val.z);
            }
        }
    }
}
