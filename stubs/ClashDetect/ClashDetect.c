/* Stand-in for ClashDetect.dll, the native narrow phase the viewer's SceneBuilder.ClashNarrowPhaseItem calls
   (DllImport "ClashDetect": ClashDetectInit/Close, ClashDetectNarrowPhaseItemNew/AssignParams/AssignTransform/
   AssignData/AssignPCData/Exec/GetResult/GetState/Delete). An item holds two objects (index 0 and 1): a rotation,
   position and scale each, and one triangle fragment each (vertices as 3 floats, then UInt16 indices, after the
   fragment's tree block in the mapped file). Exec tests the fragments' boxes, then every triangle pair: triangles
   that intersect, or lie closer than the clearance the rules pass (per axis: x/z horizontal, y vertical), are a
   contact. Two fragments whose world triangles coincide give -1 (a duplicate) when the rule flags ask about
   duplicates. Point clouds are not read (AssignPCData gives false); no above/below state is kept (GetState 0). */
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <stdint.h>

typedef struct { float tx, ty, tz; int testType; } ParamsArgs;
typedef struct { float m[9]; double px, py, pz, minMax; } TransformArgs;
typedef struct { const uint8_t *mem; int64_t offset; int tree_len, verticesCount, indicesCount, format, topology; double sx, sy, sz; } DataArgs;
typedef struct { double distance, x0, y0, z0, x1, y1, z1, minMaxA, minMaxB; int triIndex0, triIndex1, contactType, aboveBelowFound; } ResultArgs;
typedef struct { double p0[3], p1[3], distance; int tri0, tri1; } Contact;
typedef struct { TransformArgs t; int flags; double s[3]; double *v; int nv, ntri; uint16_t *idx; } Obj;
typedef struct { int flags, maxContacts, testType; double tol[3]; Obj o[2]; Contact *c; int nc; } Item;

void ClashDetectInit(const void *workingFolder) { (void)workingFolder; }
void ClashDetectClose(void) {}

void *ClashDetectNarrowPhaseItemNew(int useQuat, int flags, int maxContacts, int maxPCNodeVerts)
{
    Item *it = calloc(1, sizeof(Item));
    (void)useQuat; (void)maxPCNodeVerts;
    it->flags = flags;
    /* OneContactPoint (2) keeps the first contact; a negative limit keeps up to 256. */
    it->maxContacts = (flags & 2) ? 1 : (maxContacts < 0 ? 256 : maxContacts);
    it->c = calloc(it->maxContacts > 0 ? it->maxContacts : 1, sizeof(Contact));
    return it;
}

void ClashDetectNarrowPhaseItemDelete(Item *it)
{
    for (int i = 0; i < 2; i++) { free(it->o[i].v); free(it->o[i].idx); }
    free(it->c);
    free(it);
}

void ClashDetectNarrowPhaseItemAssignParams(Item *it, const ParamsArgs *a)
{
    it->tol[0] = fabs(a->tx); it->tol[1] = fabs(a->ty); it->tol[2] = fabs(a->tz);
    it->testType = a->testType;
}

/* indx: object index in bit 0, item flags in bits 1-3, fragment count from bit 4. */
void ClashDetectNarrowPhaseItemAssignTransform(Item *it, int indx, const TransformArgs *a)
{
    it->o[indx & 1].t = *a;
    it->o[indx & 1].flags = (indx >> 1) & 7;
}

/* indx: object index in bit 0, fragment number above it. Vertices go to world space: R * (scale * v) + position. */
int ClashDetectNarrowPhaseItemAssignData(Item *it, int indx, const DataArgs *a)
{
    Obj *o = &it->o[indx & 1];
    if (a->format != 1 || a->topology != 0 || a->verticesCount <= 0 || a->indicesCount < 3)
        return 0;
    const uint8_t *p = a->mem + a->offset + a->tree_len;
    o->nv = a->verticesCount; o->ntri = a->indicesCount / 3;
    o->v = realloc(o->v, sizeof(double) * 3 * o->nv);
    o->idx = realloc(o->idx, sizeof(uint16_t) * 3 * o->ntri);
    o->s[0] = a->sx; o->s[1] = a->sy; o->s[2] = a->sz;
    const float *m = o->t.m;
    for (int i = 0; i < o->nv; i++) {
        float f[3]; memcpy(f, p + 12 * i, 12);
        double x = f[0] * a->sx, y = f[1] * a->sy, z = f[2] * a->sz;
        o->v[3 * i + 0] = m[0] * x + m[1] * y + m[2] * z + o->t.px;
        o->v[3 * i + 1] = m[3] * x + m[4] * y + m[5] * z + o->t.py;
        o->v[3 * i + 2] = m[6] * x + m[7] * y + m[8] * z + o->t.pz;
    }
    memcpy(o->idx, p + 12 * o->nv, sizeof(uint16_t) * 3 * o->ntri);
    for (int i = 0; i < 3 * o->ntri; i++)
        if (o->idx[i] >= o->nv) return 0;
    return 1;
}

int ClashDetectNarrowPhaseItemAssignPCData(Item *it, int indx, const DataArgs *a) { (void)it; (void)indx; (void)a; return 0; }

static void sub(const double *a, const double *b, double *r) { r[0] = a[0] - b[0]; r[1] = a[1] - b[1]; r[2] = a[2] - b[2]; }
static double dot(const double *a, const double *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
static void cross(const double *a, const double *b, double *r)
{ r[0] = a[1] * b[2] - a[2] * b[1]; r[1] = a[2] * b[0] - a[0] * b[2]; r[2] = a[0] * b[1] - a[1] * b[0]; }
static void lerp(const double *a, const double *b, double t, double *r) { for (int k = 0; k < 3; k++) r[k] = a[k] + (b[k] - a[k]) * t; }
static double clamp01(double t) { return t < 0 ? 0 : t > 1 ? 1 : t; }

/* Segment p-q against triangle a,b,c (Moller-Trumbore); the hit point goes to hit. */
static int segTri(const double *p, const double *q, const double *a, const double *b, const double *c, double *hit)
{
    double d[3], e1[3], e2[3], h[3], s[3], qq[3];
    sub(q, p, d); sub(b, a, e1); sub(c, a, e2); cross(d, e2, h);
    double det = dot(e1, h);
    if (fabs(det) < 1e-15) return 0;
    sub(p, a, s);
    double u = dot(s, h) / det; if (u < 0 || u > 1) return 0;
    cross(s, e1, qq);
    double v = dot(d, qq) / det; if (v < 0 || u + v > 1) return 0;
    double t = dot(e2, qq) / det; if (t < 0 || t > 1) return 0;
    lerp(p, q, t, hit);
    return 1;
}

/* Closest point of triangle a,b,c to p (Ericson, Real-Time Collision Detection 5.1.5). */
static void closestOnTri(const double *p, const double *a, const double *b, const double *c, double *r)
{
    double ab[3], ac[3], ap[3], bp[3], cp[3];
    sub(b, a, ab); sub(c, a, ac); sub(p, a, ap);
    double d1 = dot(ab, ap), d2 = dot(ac, ap);
    if (d1 <= 0 && d2 <= 0) { memcpy(r, a, 24); return; }
    sub(p, b, bp); double d3 = dot(ab, bp), d4 = dot(ac, bp);
    if (d3 >= 0 && d4 <= d3) { memcpy(r, b, 24); return; }
    double vc = d1 * d4 - d3 * d2;
    if (vc <= 0 && d1 >= 0 && d3 <= 0) { lerp(a, b, d1 / (d1 - d3), r); return; }
    sub(p, c, cp); double d5 = dot(ab, cp), d6 = dot(ac, cp);
    if (d6 >= 0 && d5 <= d6) { memcpy(r, c, 24); return; }
    double vb = d5 * d2 - d1 * d6;
    if (vb <= 0 && d2 >= 0 && d6 <= 0) { lerp(a, c, d2 / (d2 - d6), r); return; }
    double va = d3 * d6 - d5 * d4;
    if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { lerp(b, c, (d4 - d3) / ((d4 - d3) + (d5 - d6)), r); return; }
    double den = 1 / (va + vb + vc), v = vb * den, w = vc * den;
    for (int k = 0; k < 3; k++) r[k] = a[k] + ab[k] * v + ac[k] * w;
}

/* Closest points of segments p1-q1 and p2-q2 (Ericson 5.1.9). */
static void closestSegSeg(const double *p1, const double *q1, const double *p2, const double *q2, double *c1, double *c2)
{
    double d1[3], d2[3], r[3];
    sub(q1, p1, d1); sub(q2, p2, d2); sub(p1, p2, r);
    double a = dot(d1, d1), e = dot(d2, d2), f = dot(d2, r), s = 0, t = 0;
    if (a <= 1e-30 && e <= 1e-30) { memcpy(c1, p1, 24); memcpy(c2, p2, 24); return; }
    if (a <= 1e-30) t = clamp01(f / e);
    else {
        double c = dot(d1, r);
        if (e <= 1e-30) s = clamp01(-c / a);
        else {
            double b = dot(d1, d2), den = a * e - b * b;
            s = den != 0 ? clamp01((b * f - c * e) / den) : 0;
            t = (b * s + f) / e;
            if (t < 0) { t = 0; s = clamp01(-c / a); } else if (t > 1) { t = 1; s = clamp01((b - c) / a); }
        }
    }
    lerp(p1, q1, s, c1); lerp(p2, q2, t, c2);
}

static double dist2(const double *a, const double *b) { double d[3]; sub(a, b, d); return dot(d, d); }

/* Distance of two triangles (0 when they intersect) with its closest points. */
static double triDist(const double *A[3], const double *B[3], double *pa, double *pb)
{
    double h[3], best = INFINITY, x[3], y[3];
    for (int i = 0; i < 3; i++) {
        if (segTri(A[i], A[(i + 1) % 3], B[0], B[1], B[2], h) || segTri(B[i], B[(i + 1) % 3], A[0], A[1], A[2], h)) {
            memcpy(pa, h, 24); memcpy(pb, h, 24); return 0;
        }
    }
    for (int i = 0; i < 3; i++) {
        closestOnTri(A[i], B[0], B[1], B[2], y);
        if (dist2(A[i], y) < best) { best = dist2(A[i], y); memcpy(pa, A[i], 24); memcpy(pb, y, 24); }
        closestOnTri(B[i], A[0], A[1], A[2], x);
        if (dist2(B[i], x) < best) { best = dist2(B[i], x); memcpy(pa, x, 24); memcpy(pb, B[i], 24); }
        for (int j = 0; j < 3; j++) {
            closestSegSeg(A[i], A[(i + 1) % 3], B[j], B[(j + 1) % 3], x, y);
            if (dist2(x, y) < best) { best = dist2(x, y); memcpy(pa, x, 24); memcpy(pb, y, 24); }
        }
    }
    return sqrt(best);
}

static void triBox(const Obj *o, int t, double *mn, double *mx)
{
    for (int k = 0; k < 3; k++) { mn[k] = INFINITY; mx[k] = -INFINITY; }
    for (int i = 0; i < 3; i++) {
        const double *v = o->v + 3 * o->idx[3 * t + i];
        for (int k = 0; k < 3; k++) { if (v[k] < mn[k]) mn[k] = v[k]; if (v[k] > mx[k]) mx[k] = v[k]; }
    }
}

static void objBox(const Obj *o, double *mn, double *mx)
{
    for (int k = 0; k < 3; k++) { mn[k] = INFINITY; mx[k] = -INFINITY; }
    for (int i = 0; i < o->nv; i++)
        for (int k = 0; k < 3; k++) { double v = o->v[3 * i + k]; if (v < mn[k]) mn[k] = v; if (v > mx[k]) mx[k] = v; }
}

static int boxesMeet(const double *mn0, const double *mx0, const double *mn1, const double *mx1, const double *tol)
{
    for (int k = 0; k < 3; k++)
        if (mn0[k] > mx1[k] + tol[k] || mn1[k] > mx0[k] + tol[k]) return 0;
    return 1;
}

/* Positive: the number of contacts; 0: none; -1: the fragments are duplicates. */
int ClashDetectNarrowPhaseItemExec(Item *it)
{
    Obj *a = &it->o[0], *b = &it->o[1];
    double mn0[3], mx0[3], mn1[3], mx1[3];
    it->nc = 0;
    if (!a->v || !b->v) return 0;
    objBox(a, mn0, mx0); objBox(b, mn1, mx1);
    if (!boxesMeet(mn0, mx0, mn1, mx1, it->tol)) return 0;
    if (((it->testType >> 16) & 7) && a->nv == b->nv && a->ntri == b->ntri) {
        int same = 1;
        for (int i = 0; i < 3 * a->nv && same; i++) same = fabs(a->v[i] - b->v[i]) < 1e-4;
        for (int i = 0; i < 3 * a->ntri && same; i++) same = a->idx[i] == b->idx[i];
        if (same) return -1;
    }
    /* The clearance is tested in space scaled per axis, so tolerance (t, t2, t) is t across and t2 up and down. */
    double d = fmax(it->tol[0], fmax(it->tol[1], it->tol[2])), sc[3];
    for (int k = 0; k < 3; k++) sc[k] = it->tol[k] > 0 ? d / it->tol[k] : 1;
    for (int i = 0; i < a->ntri; i++) {
        triBox(a, i, mn0, mx0);
        if (!boxesMeet(mn0, mx0, mn1, mx1, it->tol)) continue;
        for (int j = 0; j < b->ntri; j++) {
            double tmn[3], tmx[3];
            triBox(b, j, tmn, tmx);
            if (!boxesMeet(mn0, mx0, tmn, tmx, it->tol)) continue;
            double va[3][3], vb[3][3], pa[3], pb[3];
            const double *A[3] = { va[0], va[1], va[2] }, *B[3] = { vb[0], vb[1], vb[2] };
            for (int v = 0; v < 3; v++)
                for (int k = 0; k < 3; k++) {
                    va[v][k] = a->v[3 * a->idx[3 * i + v] + k] * sc[k];
                    vb[v][k] = b->v[3 * b->idx[3 * j + v] + k] * sc[k];
                }
            double dist = triDist(A, B, pa, pb);
            if (dist > 0 && dist >= d) continue;
            Contact *c = &it->c[it->nc++];
            for (int k = 0; k < 3; k++) { c->p0[k] = pa[k] / sc[k]; c->p1[k] = pb[k] / sc[k]; }
            c->distance = dist; c->tri0 = i; c->tri1 = j;
            if (it->nc >= it->maxContacts) return it->nc;
        }
    }
    return it->nc;
}

/* A negative index gives the pair's state only: the objects' min/max and the above/below flag they were given. */
int ClashDetectNarrowPhaseItemGetResult(Item *it, int indx, ResultArgs *r)
{
    memset(r, 0, sizeof(*r));
    r->minMaxA = it->o[0].t.minMax; r->minMaxB = it->o[1].t.minMax;
    r->aboveBelowFound = ((it->o[0].flags | it->o[1].flags) & 4) != 0;
    r->contactType = it->testType & 0xFFFF;
    if (indx < 0) return 1;
    if (indx >= it->nc) return 0;
    const Contact *c = &it->c[indx];
    r->distance = c->distance; r->triIndex0 = c->tri0; r->triIndex1 = c->tri1;
    r->x0 = c->p0[0]; r->y0 = c->p0[1]; r->z0 = c->p0[2];
    r->x1 = c->p1[0]; r->y1 = c->p1[1]; r->z1 = c->p1[2];
    return 1;
}

int ClashDetectNarrowPhaseItemGetState(Item *it) { (void)it; return 0; }
