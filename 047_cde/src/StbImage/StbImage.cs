/*
 * Binds functions from a native plugin through P/Invoke, all with the cdecl convention. They cover
 * reading an image header, decoding from memory and freeing the result, vertical flip flags for
 * loading and writing, resizing a whole image or a region, and PNG encoding. Raw byte pointers
 * cross the boundary, so callers work in unsafe code and keep each buffer pinned for the length of
 * the call.
 */
using System;
using System.Runtime.InteropServices;

namespace StbImage
{
    public static class StbImage
    {
        /// <summary>
        /// The library name the runtime resolves when it loads the plugin; every import below uses
        /// it.
        /// </summary>
        private const string PluginName = "StbImage";

        /// <summary>
        /// Reads width, height and channel count from the encoded bytes without decoding any
        /// pixels; in stb_image a zero return means the format was not recognised.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern unsafe int stbi_info_from_memory(byte* buffer, int len, out int x, out int y, out int comp);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void stbi_set_flip_vertically_on_load(int flag_true_if_should_flip);

        /// <summary>
        /// Decodes into a newly allocated pixel array; a req_comp of zero keeps the file's own
        /// channel count, and the returned pointer must be released through stbi_image_free.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern unsafe IntPtr stbi_load_from_memory(byte* buffer, int len, out int x, out int y, out int comp, int req_comp);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void stbi_image_free(IntPtr retval_from_stbi_load);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern unsafe int StbApiResize(
            byte* input_pixels, int input_w, int input_h, int input_stride_in_bytes,
            byte* output_pixels, int output_w, int output_h, int output_stride_in_bytes,
            int num_channels);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern unsafe int StbApiResizeRegion(
            byte* input_pixels, int input_w, int input_h, int input_stride_in_bytes,
            byte* output_pixels, int output_w, int output_h, int output_stride_in_bytes,
            int num_channels, float s0, float t0, float s1, float t1);

        /// <summary>
        /// The encoded byte count comes back through out_len, because the return value is only a
        /// pointer.
        /// </summary>
        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern unsafe IntPtr StbApiEncodePng(
            byte* pixels, int stride_bytes, int x, int y, int n, out int out_len);

        [DllImport(PluginName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void stbi_flip_vertically_on_write(int flip_boolean);
    }
}
