/* Stand-in for AlvaTecCore.dll, the native point cloud library 048 (MellaLor) asks about LAS files
   (DllImport "AlvaTecCore.dll", getLASProjectInfo). Only that call: it reads the LAS public header
   (versions 1.0-1.4) and gives the cloud's centre, half extents and point count. Returns 0 on success,
   non-zero when the file can't be opened or isn't a LAS file. The path comes as UTF-16 (CharSet.Unicode). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

static void utf16_to_utf8(const uint16_t *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; *w && n + 4 < cap; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | (c >> 18)); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static double f64(const unsigned char *p) { double d; memcpy(&d, p, 8); return d; }
static uint32_t u32(const unsigned char *p) { uint32_t v; memcpy(&v, p, 4); return v; }
static uint64_t u64(const unsigned char *p) { uint64_t v; memcpy(&v, p, 8); return v; }

int32_t getLASProjectInfo(const uint16_t *path, double *center, double *extents, uint64_t *numPoints)
{
    char p[4096];
    unsigned char h[375];
    utf16_to_utf8(path, p, sizeof p);
    FILE *f = fopen(p, "rb");
    if (!f) return 1;
    size_t got = fread(h, 1, sizeof h, f);
    fclose(f);
    if (got < 227 || memcmp(h, "LASF", 4) != 0) return 2;
    /* bounds: max X/min X, max Y/min Y, max Z/min Z at 179..227 */
    double maxv[3] = { f64(h + 179), f64(h + 195), f64(h + 211) };
    double minv[3] = { f64(h + 187), f64(h + 203), f64(h + 219) };
    for (int i = 0; i < 3; i++) {
        center[i] = (minv[i] + maxv[i]) / 2;
        extents[i] = (maxv[i] - minv[i]) / 2;
    }
    uint64_t n = u32(h + 107); /* legacy point count */
    if (h[24] == 1 && h[25] >= 4 && got >= 255 && n == 0) n = u64(h + 247);
    numPoints[0] = n;
    return 0;
}
