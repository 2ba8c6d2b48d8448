/* Stand-in for the plug-in's native half Evvirel.Bentley.Native.dll and for the MDL built-ins of
 * stdmdlbltin.dll (MicroStation) that 007 calls by P/Invoke. Built as libEvvirel.Bentley.Native.so and
 * libstdmdlbltin.so. The view state (active view, camera, clip element, isolation) is kept here; the
 * MicroStation stand-in (stubs/MicroStation) sets the active view and registers the selection-clear
 * callback through the EvvirelStandin_* functions, as MicroStation itself would own that state. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>

static int active_view = 0;
static double camera[10] = { 0, 0, 0, 0, 1, 0, 0, 0, 1, 0.7853981633974483 };
static int64_t clip_element = 0;
static int clip_on = 0;
static int isolated = 0;
static void (*select_free_all)(void) = 0;

/* ---- host side (the MicroStation stand-in) ---- */
void EvvirelStandin_SetActiveView(int view) { active_view = view; }
void EvvirelStandin_SetSelectionClear(void (*cb)(void)) { select_free_all = cb; }
int EvvirelStandin_IsIsolated(void) { return isolated; }
int64_t EvvirelStandin_ClipElement(void) { return clip_on ? clip_element : 0; }
void EvvirelStandin_GetCamera(double *out) { memcpy(out, camera, sizeof camera); }

/* ---- stdmdlbltin ---- */
void mdlSelect_freeAll(void) { if (select_free_all) select_free_all(); }
void *mdlView_getClipBoundaryElement(uint64_t *id, int viewIndex) { *id = clip_on ? (uint64_t)clip_element : 0; return 0; }
void *mdlViewInfo_getClipBoundElementId(uint64_t *id, void *vinfo) { *id = clip_on ? (uint64_t)clip_element : 0; return 0; }

/* ---- Evvirel.Bentley.Native ---- */
int GetActiveViewNumber(void) { return active_view; }
void IsolateSelectElements(int enabled) { isolated = enabled != 0; }
void ApplyClipElement(void *vinfo, int isClip, int64_t elementId) { clip_on = isClip != 0; clip_element = elementId; }
int ElementToApproximateFacets(void *element) { return element != 0; }
int iSPointCloudFileExist(void *element) { return 1; /* no point-cloud files here */ }
int GetLevelId(void *element) { return 0; }
int GetPointCloudBuffer(void *element, void *callback) { return 0; }
uint64_t GetNativeGlipElement(void *namedView) { return 0; }
int GetSectionClipSize(int64_t elementId, double *result) { return 0; }
void AttachMaterial(int64_t id, void *mat) { }
unsigned int CheckMaterial(void *matSymb) { return 0; }
int ConvertImageFile(const uint16_t *src, const uint16_t *dst) { return 0; }
void GetModelRefRange(void *modelRef, double *result) { memset(result, 0, 6 * sizeof(double)); }

/* Eye (p), target (t), up and lens angle of the active view. */
void SetCameraPosition(double pX, double pY, double pZ, double tX, double tY, double tZ, double upX, double upY, double upZ, double angle)
{
    double c[10] = { pX, pY, pZ, tX, tY, tZ, upX, upY, upZ, angle };
    memcpy(camera, c, sizeof c);
}
void GetCameraPosition(double *result, int view) { memcpy(result, camera, sizeof camera); }

/* The active view written as a small bitmap where ScreenCapture reads it. */
void CreateScreenShot(int view)
{
    const char *tmp = getenv("TMPDIR");
    char path[1024];
    snprintf(path, sizeof path, "%s/Evvirel.Bentley.ScreenShot.png", tmp && *tmp ? tmp : "/tmp");
    FILE *f = fopen(path, "wb");
    if (!f) return;
    const int w = 64, h = 48, row = w * 3, size = 54 + row * h;
    unsigned char hdr[54] = { 'B', 'M' };
    *(int32_t *)(hdr + 2) = size; *(int32_t *)(hdr + 10) = 54; *(int32_t *)(hdr + 14) = 40;
    *(int32_t *)(hdr + 18) = w; *(int32_t *)(hdr + 22) = h; *(int16_t *)(hdr + 26) = 1; *(int16_t *)(hdr + 28) = 24;
    *(int32_t *)(hdr + 34) = row * h;
    fwrite(hdr, 1, 54, f);
    unsigned char px[3] = { 200, 200, 200 };
    for (int i = 0; i < w * h; i++) fwrite(px, 1, 3, f);
    fclose(f);
}

/* planes: 6 planes of 4 doubles (d, a, b, c: a x + b y + c z = d), in opposite pairs (0,1) (2,3) (4,5).
 * Written back: the box's 8 corners, 3 doubles each, the intersections of one plane of each pair. */
void GetIntersectionPoints(double *planes)
{
    double in[24], out[24];
    memcpy(in, planes, sizeof in);
    for (int k = 0; k < 8; k++)
    {
        const double *p[3] = { in + 4 * ((k & 1) ? 1 : 0), in + 4 * ((k & 2) ? 3 : 2), in + 4 * ((k & 4) ? 5 : 4) };
        double m[3][3], d[3];
        for (int i = 0; i < 3; i++) { d[i] = p[i][0]; m[i][0] = p[i][1]; m[i][1] = p[i][2]; m[i][2] = p[i][3]; }
        double det = m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1]) - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0]) + m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
        for (int c = 0; c < 3; c++)
        {
            double a[3][3];
            memcpy(a, m, sizeof a);
            for (int i = 0; i < 3; i++) a[i][c] = d[i];
            double dc = a[0][0] * (a[1][1] * a[2][2] - a[1][2] * a[2][1]) - a[0][1] * (a[1][0] * a[2][2] - a[1][2] * a[2][0]) + a[0][2] * (a[1][0] * a[2][1] - a[1][1] * a[2][0]);
            out[k * 3 + c] = fabs(det) < 1e-12 ? 0 : dc / det;
        }
    }
    memcpy(planes, out, sizeof out);
}
