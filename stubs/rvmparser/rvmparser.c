/* Stand-in for rvmparser.dll, the native AVEVA RVM reader 006 (ImportRVM) calls (DllImport "rvmparser.dll":
   ProcessRVMFile, OpenStore). ProcessRVMFile reads a binary RVM file (chunks HEAD, MODL, CNTB/CNTE groups,
   PRIM primitives, END) and reports it the way RVMLoader reads it: JSON messages [{"FileInfo":{...}}],
   [{"beginModel":{...}}], [{"beginGroup":{"GroupName":..},"Geometry":"true|false"}], [{"EndGroup":{}}] and one
   mesh callback per primitive (points in world coordinates, triangle indices, RGBA colour). Boxes and facet
   groups are tessellated; other primitive kinds are skipped. Returns 1 when the file was read, 0 otherwise.
   The path comes as UTF-16 (CharSet.Unicode). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*Notification)(const char *value);
typedef void (*SetupMesh)(const double *points, int pointsCount, const int *indexes, int indexesCount,
                          const double *colors, const double *lines, int linesCount);

typedef struct { const unsigned char *p, *e; int ok; } Rd;

static uint32_t rd_u32(Rd *r)
{
    if (r->e - r->p < 4) { r->ok = 0; r->p = r->e; return 0; }
    uint32_t v = ((uint32_t)r->p[0] << 24) | ((uint32_t)r->p[1] << 16) | ((uint32_t)r->p[2] << 8) | r->p[3];
    r->p += 4;
    return v;
}
static float rd_f32(Rd *r) { uint32_t u = rd_u32(r); float f; memcpy(&f, &u, 4); return f; }
/* a string: its length in 32-bit words, then the text, zero-padded */
static void rd_str(Rd *r, char *out, size_t cap)
{
    uint32_t words = rd_u32(r);
    size_t n = (size_t)words * 4;
    if ((size_t)(r->e - r->p) < n) { r->ok = 0; r->p = r->e; out[0] = 0; return; }
    size_t k = n < cap - 1 ? n : cap - 1;
    memcpy(out, r->p, k); out[k] = 0;
    r->p += n;
}
/* a chunk header: four characters, one per 32-bit word, then the next chunk's offset and a spare word */
static int rd_chunk(Rd *r, char id[5], uint32_t *next)
{
    for (int i = 0; i < 4; i++) id[i] = (char)rd_u32(r);
    id[4] = 0;
    *next = rd_u32(r);
    rd_u32(r);
    return r->ok;
}

static void json_str(char *out, size_t cap, const char *s)
{
    size_t n = 0;
    out[n++] = '"';
    for (; *s && n + 3 < cap; s++) {
        if (*s == '"' || *s == '\\') out[n++] = '\\';
        if ((unsigned char)*s < 0x20) continue;
        out[n++] = *s;
    }
    out[n++] = '"'; out[n] = 0;
}

static void utf16_to_utf8(const uint16_t *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; *w && n + 4 < cap; w++) {
        uint32_t c = *w;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static void xform(const float M[12], float x, float y, float z, double *o)
{
    o[0] = M[0] * x + M[3] * y + M[6] * z + M[9];
    o[1] = M[1] * x + M[4] * y + M[7] * z + M[10];
    o[2] = M[2] * x + M[5] * y + M[8] * z + M[11];
}

/* a few PDMS colour-table entries by material number; grey for the rest */
static void colour(uint32_t material, double c[4])
{
    static const double t[][3] = { {0.5, 0.5, 0.5}, {0, 0, 0}, {1, 0, 0}, {1, 0.65, 0}, {1, 1, 0}, {0, 1, 0}, {0, 1, 1}, {0, 0, 1}, {1, 1, 1} };
    const double *s = material < sizeof t / sizeof t[0] ? t[material] : t[0];
    c[0] = s[0]; c[1] = s[1]; c[2] = s[2]; c[3] = 1;
}

static int process(const unsigned char *buf, size_t len, Notification note, SetupMesh mesh)
{
    Rd r = { buf, buf + len, 1 };
    char id[5], a[1024], b[1024], c[1024], d[1024], j1[1100], j2[1100], j3[1100], j4[1100], msg[8192];
    uint32_t next;

    /* first pass: count the primitives (the importer's progress maximum) */
    int prims = 0;
    {
        Rd q = r;
        while (q.p < q.e && rd_chunk(&q, id, &next)) {
            if (!strcmp(id, "END:")) break;
            if (!strcmp(id, "PRIM")) prims++;
            if (next <= (uint32_t)(q.p - buf) || next > len) break;
            q.p = buf + next;
        }
    }

    if (!rd_chunk(&r, id, &next) || strcmp(id, "HEAD")) return 0;
    uint32_t version = rd_u32(&r);
    rd_str(&r, a, sizeof a); rd_str(&r, b, sizeof b); rd_str(&r, c, sizeof c); rd_str(&r, d, sizeof d);
    if (!r.ok) return 0;
    (void)version;
    json_str(j1, sizeof j1, a); json_str(j2, sizeof j2, b); json_str(j3, sizeof j3, c); json_str(j4, sizeof j4, d);
    snprintf(msg, sizeof msg, "[{\"FileInfo\":{\"FInfo\":%s,\"Fnote\":%s,\"Fdate\":%s,\"Fuser\":%s,\"GeometryCount\":%d}}]", j1, j2, j3, j4, prims);
    note(msg);
    r.p = buf + next;

    uint32_t material[256]; int depth = 0; material[0] = 0;
    while (r.p < r.e) {
        const unsigned char *start = r.p;
        if (!rd_chunk(&r, id, &next)) return 0;
        if (!strcmp(id, "END:")) break;
        if (!strcmp(id, "MODL")) {
            rd_u32(&r); rd_str(&r, a, sizeof a); rd_str(&r, b, sizeof b);
            json_str(j1, sizeof j1, a); json_str(j2, sizeof j2, b);
            snprintf(msg, sizeof msg, "[{\"beginModel\":{\"Model project\":%s,\"Model Name\":%s}}]", j1, j2);
            note(msg);
        } else if (!strcmp(id, "CNTB")) {
            rd_u32(&r); rd_str(&r, a, sizeof a);
            rd_f32(&r); rd_f32(&r); rd_f32(&r);
            uint32_t m = rd_u32(&r);
            if (depth < 255) material[++depth] = m;
            /* the group has geometry when a primitive follows directly */
            int geometry = 0;
            if (next > (uint32_t)(start - buf) && next + 16 <= len) {
                Rd q = { buf + next, buf + len, 1 }; char nid[5]; uint32_t nn;
                geometry = rd_chunk(&q, nid, &nn) && !strcmp(nid, "PRIM");
            }
            json_str(j1, sizeof j1, a);
            snprintf(msg, sizeof msg, "[{\"beginGroup\":{\"GroupName\":%s},\"Geometry\":\"%s\"}]", j1, geometry ? "true" : "false");
            note(msg);
        } else if (!strcmp(id, "CNTE")) {
            if (depth > 0) depth--;
            note("[{\"EndGroup\":{}}]");
        } else if (!strcmp(id, "PRIM")) {
            rd_u32(&r);
            uint32_t kind = rd_u32(&r);
            float M[12], bb[6];
            for (int i = 0; i < 12; i++) M[i] = rd_f32(&r);
            for (int i = 0; i < 6; i++) bb[i] = rd_f32(&r);
            double col[4]; colour(material[depth], col);
            if (kind == 2) { /* box: lengths along x, y, z, centred */
                float l[3] = { rd_f32(&r) / 2, rd_f32(&r) / 2, rd_f32(&r) / 2 };
                double pts[24];
                for (int i = 0; i < 8; i++)
                    xform(M, (i & 1) ? l[0] : -l[0], (i & 2) ? l[1] : -l[1], (i & 4) ? l[2] : -l[2], pts + 3 * i);
                static const int idx[36] = { 0,2,1, 1,2,3, 4,5,6, 5,7,6, 0,1,4, 1,5,4, 2,6,3, 3,6,7, 0,4,2, 2,4,6, 1,3,5, 3,7,5 };
                if (r.ok) mesh(pts, 24, idx, 36, col, NULL, 0);
            } else if (kind == 11) { /* facet group: polygons of contours of (position, normal); fans over the outer contour */
                uint32_t polys = rd_u32(&r);
                size_t cap = 1024, np = 0, ni = 0, icap = 1024;
                double *pts = malloc(cap * sizeof(double)); int *idx = malloc(icap * sizeof(int));
                for (uint32_t pi = 0; pi < polys && r.ok; pi++) {
                    uint32_t contours = rd_u32(&r);
                    for (uint32_t ci = 0; ci < contours && r.ok; ci++) {
                        uint32_t verts = rd_u32(&r);
                        size_t first = np / 3;
                        for (uint32_t vi = 0; vi < verts && r.ok; vi++) {
                            float x = rd_f32(&r), y = rd_f32(&r), z = rd_f32(&r);
                            rd_f32(&r); rd_f32(&r); rd_f32(&r);
                            if (ci) continue;
                            if (np + 3 > cap) { cap *= 2; pts = realloc(pts, cap * sizeof(double)); }
                            xform(M, x, y, z, pts + np); np += 3;
                        }
                        if (ci) continue;
                        for (uint32_t k = 1; k + 1 < verts; k++) {
                            if (ni + 3 > icap) { icap *= 2; idx = realloc(idx, icap * sizeof(int)); }
                            idx[ni++] = (int)first; idx[ni++] = (int)(first + k); idx[ni++] = (int)(first + k + 1);
                        }
                    }
                }
                if (r.ok && ni) mesh(pts, (int)np, idx, (int)ni, col, NULL, 0);
                free(pts); free(idx);
            }
            (void)bb;
        }
        if (!r.ok) return 0;
        if (next > (uint32_t)(start - buf) && next <= len) r.p = buf + next;
    }
    return 1;
}

int32_t ProcessRVMFile(const uint16_t *filename, Notification notification, SetupMesh setupmesh)
{
    char path[4096];
    utf16_to_utf8(filename, path, sizeof path);
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    if (len <= 0) { fclose(f); return 0; }
    unsigned char *buf = malloc((size_t)len);
    size_t got = fread(buf, 1, (size_t)len, f);
    fclose(f);
    int res = got == (size_t)len ? process(buf, got, notification, setupmesh) : 0;
    free(buf);
    return res;
}

/* the attribute store: nothing to open here (no store beside the file) */
int32_t OpenStore(Notification notification) { (void)notification; return 0; }
