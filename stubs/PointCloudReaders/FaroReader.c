/* Stand-in for FaroReader.dll, the FARO scene reader 048 (MellaLor) asks about .fls/.lsproj point clouds
   (DllImport "FaroReader.dll", getProjectInfo). Only that call. The real reader opens the scene through
   the FARO SDK; the stand-in reads a small text scene instead: one line per scan,
       scan <points> <x> <y> <z> <axis x> <axis y> <axis z> <angle>
   (other lines are ignored) and hands back the scans (count, position, axis-angle rotation) as a packed
   array it keeps until the next call. Returns the number of scans, or -1 with "Failed to load file, res = <FARO
   code>" in errorMsg (14 CannotOpenForReading, 13 NoScan). errorMsg is UTF-16 (CharSet.Unicode) with room
   for nMaxCount characters. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    int64_t numPoints;
    double x, y, z, rx, ry, rz, ra;
    int32_t cbSize;
} Scan;

static Scan *scans;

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

static void message(uint16_t *out, int cap, const char *text)
{
    int i = 0;
    if (!out || cap <= 0) return;
    for (; text[i] && i < cap - 1; i++) out[i] = (uint16_t)(unsigned char)text[i];
    out[i] = 0;
}

int32_t getProjectInfo(const uint16_t *path, Scan **scansOut, uint16_t *errorMsg, int32_t nMaxCount)
{
    char p[4096], line[512];
    utf16_to_utf8(path, p, sizeof p);
    *scansOut = NULL;
    FILE *f = fopen(p, "rb");
    if (!f) { message(errorMsg, nMaxCount, "Failed to load file, res = 14"); return -1; }
    free(scans);
    scans = NULL;
    int count = 0, cap = 0;
    while (fgets(line, sizeof line, f)) {
        Scan s;
        long long points;
        memset(&s, 0, sizeof s);
        if (sscanf(line, "scan %lld %lf %lf %lf %lf %lf %lf %lf", &points, &s.x, &s.y, &s.z, &s.rx, &s.ry, &s.rz, &s.ra) == 8) {
            if (count == cap) { cap = cap ? cap * 2 : 8; scans = realloc(scans, cap * sizeof(Scan)); }
            s.numPoints = points;
            s.cbSize = (int32_t)sizeof(Scan);
            scans[count++] = s;
        }
    }
    fclose(f);
    if (count == 0) { message(errorMsg, nMaxCount, "Failed to load file, res = 13"); return -1; }
    message(errorMsg, nMaxCount, "loaded");
    *scansOut = scans;
    return count;
}
