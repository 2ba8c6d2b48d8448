/* Stand-in for the native StreamVIM library the viewer's SceneBuilder calls (DllImport "StreamVIM",
   047_cde/src/Added/SceneBuilder.Core.cs, FileMapManager.cs, Fragment.2.cs). It maps the project's blob files
   (on the file descriptors the managed FileStreams hand over), copies from the mapping, and tests rays against
   and reads triangles of the fragments stored there in the standard mesh format (float xyz vertices, then 16-bit
   indices, after the fragment's tree block; see 033's CadPartRegular). Built by Directory.Build.targets with gcc. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct { void *base; size_t len; } FileMap;

void *SceneBuilder3_FileMap_New(void) { return calloc(1, sizeof(FileMap)); }

void SceneBuilder3_FileMap_UnMap(FileMap *fm)
{
    if (fm && fm->base) { munmap(fm->base, fm->len); fm->base = NULL; fm->len = 0; }
}

void SceneBuilder3_FileMap_Delete(FileMap *fm) { SceneBuilder3_FileMap_UnMap(fm); free(fm); }

/* The mapping starts on a page boundary at or below offset: baseOffset tells how far below. A named mapping
   (Windows shares it between processes) maps the file shared and writable, as its stream was opened. */
void *SceneBuilder3_FileMap_Map(FileMap *fm, intptr_t fd, int64_t offset, int64_t lenght, uint32_t *baseOffset,
                                const uint16_t *nameOfMappingObject)
{
    if (!fm || lenght <= 0) return NULL;
    SceneBuilder3_FileMap_UnMap(fm);
    int64_t page = sysconf(_SC_PAGESIZE), start = offset - offset % page;
    size_t len = (size_t)(lenght + (offset - start));
    int prot = nameOfMappingObject ? PROT_READ | PROT_WRITE : PROT_READ;
    void *p = mmap(NULL, len, prot, MAP_SHARED, (int)fd, (off_t)start);
    if (p == MAP_FAILED) return NULL;
    fm->base = p; fm->len = len;
    *baseOffset = (uint32_t)(offset - start);
    return p;
}

void SceneBuilder3_FileMap_UnMap_Read(const uint8_t *basePtr, int64_t offset, void *to, int lenght)
{
    memcpy(to, basePtr + offset, (size_t)lenght);
}

/* SceneBuilder.IntersectFragmentArgs (sequential layout). */
typedef struct {
    const uint8_t *mem;
    int64_t offset;
    int32_t tree_len, verticesCount, indicesCount, format, topology, lenght;
    float f[13];
} IntersectFragmentArgs;

enum { StandardMesh = 1 };
enum { Triangles = 0, TriangleStrip = 1 };

static const float *vertices(const IntersectFragmentArgs *a) { return (const float *)(a->mem + a->offset + a->tree_len); }
static const uint16_t *indices(const IntersectFragmentArgs *a) { return (const uint16_t *)(vertices(a) + 3 * a->verticesCount); }

static int triangle_count(const IntersectFragmentArgs *a)
{
    if (a->topology == Triangles) return a->indicesCount / 3;
    if (a->topology == TriangleStrip) return a->indicesCount >= 3 ? a->indicesCount - 2 : 0;
    return 0;
}

/* The three vertex indices of triangle t (a strip flips every other triangle to keep its winding). */
static int triangle(const IntersectFragmentArgs *a, int t, int v[3])
{
    const uint16_t *ix = indices(a);
    if (a->topology == Triangles) { v[0] = ix[3 * t]; v[1] = ix[3 * t + 1]; v[2] = ix[3 * t + 2]; }
    else if (t & 1) { v[0] = ix[t + 1]; v[1] = ix[t]; v[2] = ix[t + 2]; }
    else { v[0] = ix[t]; v[1] = ix[t + 1]; v[2] = ix[t + 2]; }
    return v[0] < a->verticesCount && v[1] < a->verticesCount && v[2] < a->verticesCount;
}

static void put_vertices(IntersectFragmentArgs *a, const int v[3])
{
    const float *vs = vertices(a);
    for (int k = 0; k < 3; k++) memcpy(&a->f[4 + 3 * k], vs + 3 * v[k], 3 * sizeof(float));
}

/* The ray from f0..f2 to f3..f5: the nearest hit as a fraction of that segment (0..1), or -1. On a hit the
   triangle's normal goes to f0..f2, whether its back faces the ray to f3 (1 or 0), its vertices to f4..f12. */
float SceneBuilder_IntersectFragment(IntersectFragmentArgs *a)
{
    if (a->format != StandardMesh) return -1;
    const float *vs = vertices(a);
    double o[3] = { a->f[0], a->f[1], a->f[2] }, d[3] = { a->f[3] - o[0], a->f[4] - o[1], a->f[5] - o[2] };
    double best = -1; int hit[3] = { 0, 0, 0 }; double bn[3] = { 0, 0, 0 }, bdot = 0;
    int n = triangle_count(a);
    for (int t = 0; t < n; t++) {
        int v[3];
        if (!triangle(a, t, v)) continue;
        const float *p0 = vs + 3 * v[0], *p1 = vs + 3 * v[1], *p2 = vs + 3 * v[2];
        double e1[3] = { p1[0] - p0[0], p1[1] - p0[1], p1[2] - p0[2] }, e2[3] = { p2[0] - p0[0], p2[1] - p0[1], p2[2] - p0[2] };
        double pv[3] = { d[1] * e2[2] - d[2] * e2[1], d[2] * e2[0] - d[0] * e2[2], d[0] * e2[1] - d[1] * e2[0] };
        double det = e1[0] * pv[0] + e1[1] * pv[1] + e1[2] * pv[2];
        if (fabs(det) < 1e-12) continue;
        double tv[3] = { o[0] - p0[0], o[1] - p0[1], o[2] - p0[2] };
        double u = (tv[0] * pv[0] + tv[1] * pv[1] + tv[2] * pv[2]) / det;
        if (u < 0 || u > 1) continue;
        double q[3] = { tv[1] * e1[2] - tv[2] * e1[1], tv[2] * e1[0] - tv[0] * e1[2], tv[0] * e1[1] - tv[1] * e1[0] };
        double w = (d[0] * q[0] + d[1] * q[1] + d[2] * q[2]) / det;
        if (w < 0 || u + w > 1) continue;
        double s = (e2[0] * q[0] + e2[1] * q[1] + e2[2] * q[2]) / det;
        if (s < 0 || s > 1 || (best >= 0 && s >= best)) continue;
        best = s; memcpy(hit, v, sizeof hit);
        bn[0] = e1[1] * e2[2] - e1[2] * e2[1]; bn[1] = e1[2] * e2[0] - e1[0] * e2[2]; bn[2] = e1[0] * e2[1] - e1[1] * e2[0];
        bdot = bn[0] * d[0] + bn[1] * d[1] + bn[2] * d[2];
    }
    if (best < 0) return -1;
    double len = sqrt(bn[0] * bn[0] + bn[1] * bn[1] + bn[2] * bn[2]);
    for (int k = 0; k < 3; k++) a->f[k] = (float)(len > 0 ? bn[k] / len : 0);
    a->f[3] = bdot > 0 ? 1 : 0;
    put_vertices(a, hit);
    return (float)best;
}

/* Triangle number f0 of the fragment: its vertices to f4..f12; 0, or -1 when there is no such triangle. */
float SceneBuilder_GetFragmentTriangle(IntersectFragmentArgs *a)
{
    int t = (int)a->f[0], v[3];
    if (a->format != StandardMesh || t < 0 || t >= triangle_count(a) || !triangle(a, t, v)) return -1;
    put_vertices(a, v);
    return 0;
}

/* The compressed texture format the device's GPU takes: a desktop takes DXT (SupportedTextureFormat.DXT = 0). */
int32_t SceneBuilder_GetSupportedTextureFormat(void) { return 0; }

/* The cycle buffer (CycleBuf.cs): the native side hands out the fragments' and textures' managed arrays carved
   from the pinned byte buffer CycleBuf.Init gives it. The stand-in carves none: it keeps no arrays, so its
   counters stay empty and an allocation is refused (the fragment is then not built into a mesh). */
static int cycle_used, cycle_count;

void SceneBuilder_CycleBuf_Init(void *args) { (void)args; cycle_used = cycle_count = 0; }

void SceneBuilder_CycleBuf_Reset(void) { cycle_used = cycle_count = 0; }

void SceneBuilder_CycleBuf_Info(int *all_used, int *count_used, int *all_free, int *max_free)
{
    *all_used = cycle_used; *count_used = cycle_count; *all_free = 0; *max_free = 0;
}

/* Cancels the native texture work queued for the scene's textures (threadStop, before they are deleted). The stand-in
   queues no texture work, so there is none to cancel. */
void SceneBuilder_CancelTextures(void) { }

/* A fragment's and a texture's arrays given back to the cycle buffer (Fragment.Buf.clear, TextureMem): the stand-in
   carved none (an allocation is refused), so there is nothing to give back. */
void SceneBuilder_CycleBuf_FreeFragmentBuf(void *args) { (void)args; }

void SceneBuilder_CycleBuf_FreeTextureBuf(void *args) { (void)args; }
