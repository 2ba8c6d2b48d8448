/* Stand-in for RCPReader.dll, the ReCap project reader 048 (MellaLor) asks about .rcp/.rcs point clouds
   (DllImport "RCPReader.dll", getProjectInfo). Only that call. The real reader opens the project through
   the ReCap SDK; the stand-in reads a small text project instead: one line per scan,
       scan <points> <x> <y> <z>
   (other lines are ignored) and gives the centre of the scan positions, the total point count and the
   file's size. Returns 0 on success, 1 when the file can't be opened, 2 when it holds no scan line.
   The path comes as UTF-16 (CharSet.Unicode). */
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

int32_t getProjectInfo(const uint16_t *path, double *center, uint64_t *numPoints, uint64_t *projectSize)
{
    char p[4096], line[512];
    utf16_to_utf8(path, p, sizeof p);
    FILE *f = fopen(p, "rb");
    if (!f) return 1;
    double sum[3] = { 0, 0, 0 };
    unsigned long long points = 0, total = 0;
    int scans = 0;
    while (fgets(line, sizeof line, f)) {
        double x, y, z;
        if (sscanf(line, "scan %llu %lf %lf %lf", &points, &x, &y, &z) == 4) {
            sum[0] += x; sum[1] += y; sum[2] += z;
            total += points;
            scans++;
        }
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fclose(f);
    if (scans == 0) return 2;
    for (int i = 0; i < 3; i++) center[i] = sum[i] / scans;
    *numPoints = total;
    *projectSize = (uint64_t)size;
    return 0;
}
