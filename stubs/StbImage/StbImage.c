/* Stand-in for the native StbImage library the viewer's StbImage bindings call (DllImport "StbImage",
   047_cde/src/StbImage/StbImage.cs). stb's own functions (stbi_info_from_memory, stbi_load_from_memory,
   stbi_image_free, stbi_set_flip_vertically_on_load, stbi_flip_vertically_on_write) are Debian's libstb-dev headers
   compiled in; the three of the product's are written from their callers (ImageResizer, ImagePngConverter): a resize
   of the whole image, one of a region of it, and a PNG encoded in memory. Built by Directory.Build.targets with gcc. */
#define STB_IMAGE_IMPLEMENTATION
#define STB_IMAGE_RESIZE_IMPLEMENTATION
#define STB_IMAGE_WRITE_IMPLEMENTATION
#include <stb/stb_image.h>
#include <stb/stb_image_resize.h>
#include <stb/stb_image_write.h>

/* 8-bit pixels of num_channels resized into the output; a stride of 0 means rows packed tight. 1 on success. */
int StbApiResize(const unsigned char *input_pixels, int input_w, int input_h, int input_stride_in_bytes,
                 unsigned char *output_pixels, int output_w, int output_h, int output_stride_in_bytes, int num_channels)
{
    return stbir_resize_uint8(input_pixels, input_w, input_h, input_stride_in_bytes,
                              output_pixels, output_w, output_h, output_stride_in_bytes, num_channels);
}

/* As StbApiResize, of the input's region from (s0, t0) to (s1, t1), fractions 0..1 of its width and height. */
int StbApiResizeRegion(const unsigned char *input_pixels, int input_w, int input_h, int input_stride_in_bytes,
                       unsigned char *output_pixels, int output_w, int output_h, int output_stride_in_bytes,
                       int num_channels, float s0, float t0, float s1, float t1)
{
    return stbir_resize_region(input_pixels, input_w, input_h, input_stride_in_bytes,
                               output_pixels, output_w, output_h, output_stride_in_bytes,
                               STBIR_TYPE_UINT8, num_channels, STBIR_ALPHA_CHANNEL_NONE, 0,
                               STBIR_EDGE_CLAMP, STBIR_EDGE_CLAMP, STBIR_FILTER_DEFAULT, STBIR_FILTER_DEFAULT,
                               STBIR_COLORSPACE_LINEAR, NULL, s0, t0, s1, t1);
}

/* The x by y pixels of n channels as a PNG in memory the caller gives back with stbi_image_free (both malloc's);
   out_len its length. Rows are written bottom-up once stbi_flip_vertically_on_write is set. */
unsigned char *StbApiEncodePng(const unsigned char *pixels, int stride_bytes, int x, int y, int n, int *out_len)
{
    *out_len = 0;
    return stbi_write_png_to_mem(pixels, stride_bytes, x, y, n, out_len);
}
