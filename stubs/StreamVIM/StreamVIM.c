/* Stand-in for the native StreamVIM library the viewer's SceneBuilder calls (DllImport "StreamVIM",
   047_cde/src/Added/SceneBuilder.Core.cs, FileMapManager.cs, Fragment.2.cs). It maps the project's blob files
   (on the file descriptors the managed FileStreams hand over), copies from the mapping, and tests rays against
   and reads triangles of the fragments stored there in the standard mesh format (float xyz vertices, then 16-bit
   indices, after the fragment's tree block; see 033's CadPartRegular); hands out the fragments' arrays and reads
   their vertex data into them (the cycle buffer, below), and a texture's bytes (at the end).
   Built by Directory.Build.targets with gcc. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <sys/mman.h>
#include <unistd.h>
#include <dlfcn.h>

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

/* The cycle buffer (CycleBuf.cs): the native side hands out a fragment's managed arrays (sized for its counts and
   the streams its exist bits name) within the budget of the byte buffer CycleBuf.Init gives it, and takes them back.
   The stand-in makes the arrays with the running Mono's embedding API (the arguments come as GC handles) rather
   than carving them out of the buffer, and keeps the buffer's accounts: the bytes and fragments in use, what is free. */
static struct {
    void *(*target)(uint32_t);
    void *(*class_of)(void *);
    void *(*field)(void *, const char *);
    void *(*field_type)(void *);
    void *(*class_of_type)(void *);
    void *(*element)(void *);
    void *(*domain)(void);
    void *(*array_new)(void *, void *, uintptr_t);
    void (*set)(void *, void *, void *);
    void (*get)(void *, void *, void *);
    char *(*at)(void *, int, uintptr_t);
    uintptr_t (*length)(void *);
    void *(*enter)(void **);
    void (*leave)(void *, void **);
} mono;

static int mono_bound(void)
{
    if (mono.target) return 1;
    void **f = (void **)&mono;
    static const char *names[] = { "mono_gchandle_get_target", "mono_object_get_class", "mono_class_get_field_from_name",
        "mono_field_get_type", "mono_class_from_mono_type", "mono_class_get_element_class", "mono_domain_get",
        "mono_array_new", "mono_field_set_value", "mono_field_get_value", "mono_array_addr_with_size", "mono_array_length",
        "mono_threads_enter_gc_unsafe_region", "mono_threads_exit_gc_unsafe_region" };
    for (int i = (int)(sizeof names / sizeof *names) - 1; i >= 0; i--)
        if (!(f[i] = dlsym(RTLD_DEFAULT, names[i]))) return 0;
    return 1;
}

/* A managed object's field by name, and the array reference or int it holds. */
static void *field_of(void *obj, const char *name) { return mono.field(mono.class_of(obj), name); }
static void *array_field(void *obj, const char *name) { void *a = NULL; mono.get(obj, field_of(obj, name), &a); return a; }
static int int_field(void *obj, const char *name) { int v = 0; mono.get(obj, field_of(obj, name), &v); return v; }

/* The fragment's streams: LoadFragmentArgs' array fields, each element's size and Fragment3Def.Exist bit
   (0 or less: always given). */
static const struct { const char *name; int size, exist; } streams[] = {
    { "vertices", 12, -1 }, { "indexes", 4, 0 }, { "colors", 4, 2 }, { "uvs1", 8, 4 }, { "uvs2", 8, 8 }, { "normals", 12, 1 }, { "tangents", 16, 16 } };
enum { VERTICES, INDEXES, COLORS, UVS1, UVS2, NORMALS, TANGENTS, STREAMS };

static int64_t cycle_size, cycle_used, cycle_count;

void SceneBuilder_CycleBuf_Init(intptr_t args)
{
    cycle_used = cycle_count = cycle_size = 0;
    if (!mono_bound()) return;
    void *sp, *cookie = mono.enter(&sp);
    void *buffer = array_field(mono.target((uint32_t)args), "buffer");
    cycle_size = buffer ? (int64_t)mono.length(buffer) : 0;
    mono.leave(cookie, &sp);
}

void SceneBuilder_CycleBuf_Reset(void) { cycle_used = cycle_count = 0; }

void SceneBuilder_CycleBuf_Info(int *all_used, int *count_used, int *all_free, int *max_free)
{
    *all_used = (int)cycle_used; *count_used = (int)cycle_count; *all_free = *max_free = (int)(cycle_size - cycle_used);
}

/* A fragment's arrays (CycleBuf_AllocFragmentArgs: vertex and index counts, exist bits) into LoadFragmentArgs; false
   when they do not fit in what is left of the buffer. */
int SceneBuilder_CycleBuf_AllocFragmentBuf(intptr_t setSizeArgs, intptr_t selectArgs)
{
    if (!mono_bound() || !cycle_size) return 0;
    void *sp, *cookie = mono.enter(&sp);
    void *size = mono.target((uint32_t)setSizeArgs), *select = mono.target((uint32_t)selectArgs);
    int vertices = int_field(size, "verticesCount"), indexes = int_field(size, "indexesCount"), exist = int_field(size, "exist");
    int64_t bytes = 0;
    for (int s = 0; s < STREAMS; s++)
        if (streams[s].exist <= 0 || (exist & streams[s].exist)) bytes += (int64_t)streams[s].size * (s == INDEXES ? indexes : vertices);
    int ok = vertices >= 0 && indexes >= 0 && cycle_used + bytes <= cycle_size;
    for (int s = 0; ok && s < STREAMS; s++) {
        if (streams[s].exist > 0 && !(exist & streams[s].exist)) continue;
        void *field = field_of(select, streams[s].name);
        void *array = mono.array_new(mono.domain(), mono.element(mono.class_of_type(mono.field_type(field))),
                                     (uintptr_t)(s == INDEXES ? indexes : vertices));
        mono.set(select, field, array);
    }
    if (ok) { cycle_used += bytes; cycle_count++; }
    mono.leave(cookie, &sp);
    return ok;
}

/* A fragment's arrays given back (LoadFragmentArgs, Fragment.Buf.clear). */
void SceneBuilder_CycleBuf_FreeFragmentBuf(intptr_t args)
{
    if (!mono_bound()) return;
    void *sp, *cookie = mono.enter(&sp);
    void *free_args = mono.target((uint32_t)args);
    int64_t bytes = 0;
    for (int s = 0; s < STREAMS; s++) {
        void *array = array_field(free_args, streams[s].name);
        if (array) bytes += (int64_t)streams[s].size * (int64_t)mono.length(array);
    }
    mono.leave(cookie, &sp);
    if (bytes && cycle_count) { cycle_used = bytes < cycle_used ? cycle_used - bytes : 0; cycle_count--; }
}

/* A fragment's vertex data at basePtr + offset (lenght bytes; format 1 float positions, 2 positions quantized to 16
   bits) into the arrays of LoadFragmentArgs from vertices_offset / indexes_offset, as Fragment.Buf.load reads it
   without a mapping: positions, indices (moved by vertices_offset), then colors, uv1, uv2, normals and tangents,
   each stored when its array was given. False when it does not fit either side. */
static float angle_sin(int i) { return (float)sin(i * 2 * M_PI / 256); }
static float angle_cos(int i) { return (float)cos(i * 2 * M_PI / 256); }

int SceneBuilder_LoadFragment(const uint8_t *basePtr, int64_t offset, int lenght, intptr_t args, int format)
{
    if (!mono_bound() || (format != 1 && format != 2)) return 0;
    void *sp, *cookie = mono.enter(&sp);
    void *a = mono.target((uint32_t)args), *arrays[STREAMS];
    int vo = int_field(a, "vertices_offset"), n = int_field(a, "vertices_count"), io = int_field(a, "indexes_offset"),
        ni = int_field(a, "indexes_count"), ok = vo >= 0 && io >= 0 && n >= 0 && ni >= 0;
    int64_t need = format == 1 ? 12LL * n : 24 + 6LL * n;
    need += 2LL * ni;
    for (int s = 0; s < STREAMS; s++) {
        arrays[s] = array_field(a, streams[s].name);
        if (s != INDEXES && s != VERTICES && arrays[s])
            need += (int64_t)n * (s == COLORS ? 3 : s == UVS1 ? 8 : s == UVS2 ? (format == 1 ? 8 : 4) : 2);
        if ((s == VERTICES || s == INDEXES) && !arrays[s]) ok = 0;
        else if (arrays[s] && (int64_t)mono.length(arrays[s]) < (s == INDEXES ? (int64_t)io + ni : (int64_t)vo + n)) ok = 0;
    }
    if (ok && need <= lenght) {
        const uint8_t *p = basePtr + offset;
        float *v = (float *)mono.at(arrays[VERTICES], 12, (uintptr_t)vo), scale[3], origin[3];
        if (format == 1) { memcpy(v, p, 12 * (size_t)n); p += 12 * (size_t)n; }
        else {
            memcpy(scale, p, 12); memcpy(origin, p + 12, 12); p += 24;
            for (int i = 0; i < 3 * n; i++, p += 2) v[i] = origin[i % 3] + scale[i % 3] * (float)(p[0] | p[1] << 8);
        }
        int32_t *ix = (int32_t *)mono.at(arrays[INDEXES], 4, (uintptr_t)io);
        for (int i = 0; i < ni; i++, p += 2) ix[i] = vo + (p[0] | p[1] << 8);
        for (int s = COLORS; s < STREAMS; s++) {
            if (!arrays[s]) continue;
            uint8_t *c = (uint8_t *)mono.at(arrays[s], streams[s].size, (uintptr_t)vo);
            float *f = (float *)c;
            for (int i = 0; i < n; i++) {
                int q = p[0] | p[1] << 8, b1 = q & 255, b2 = (q >> 8) & 255;
                if (s == COLORS) { memcpy(c + 4 * i, p, 3); c[4 * i + 3] = 255; p += 3; }
                else if (s == UVS2 && format == 2) { f[2 * i] = (p[0] | p[1] << 8) / 4095.0f; f[2 * i + 1] = (p[2] | p[3] << 8) / 4095.0f; p += 4; }
                else if (s == UVS1 || s == UVS2) { memcpy(f + 2 * i, p, 8); p += 8; }
                else if (s == NORMALS) {
                    f[3 * i] = angle_sin(b1) * angle_cos(b2); f[3 * i + 1] = angle_sin(b1) * angle_sin(b2); f[3 * i + 2] = angle_cos(b1); p += 2;
                } else {
                    b2 = 2 * (b2 & 127);
                    f[4 * i] = angle_sin(b1) * angle_cos(b2); f[4 * i + 1] = angle_sin(b1) * angle_sin(b2); f[4 * i + 2] = angle_cos(b1);
                    f[4 * i + 3] = (q & 32768) ? -1 : 1; p += 2;
                }
            }
        }
    } else ok = 0;
    mono.leave(cookie, &sp);
    return ok;
}

/* Textures (TextureMem in SceneBuilder.27.cs, CycleBuf.cs, SceneBuilder.7.cs). A texture's stored bytes get a byte
   array of the cycle buffer (LoadTextureArgs.buf, within its budget as a fragment's arrays) and are read into it from
   the blob file's descriptor. A compressed (native) format is made into a renderer texture on the renderer's side:
   RequestTexture queues its bytes, GetAnsferTexture hands each queued one back (its index and the native texture: the
   stand-in keeps a copy of the bytes, nothing is uploaded), DeleteTexture frees it. */
#include <pthread.h>

int SceneBuilder_CycleBuf_AllocTextureBuf(int size, intptr_t selectArgs)
{
    if (!mono_bound() || !cycle_size || size < 0 || cycle_used + size > cycle_size) return 0;
    void *sp, *cookie = mono.enter(&sp);
    void *select = mono.target((uint32_t)selectArgs), *field = field_of(select, "buf");
    mono.set(select, field, mono.array_new(mono.domain(), mono.element(mono.class_of_type(mono.field_type(field))), (uintptr_t)size));
    mono.leave(cookie, &sp);
    cycle_used += size; cycle_count++;
    return 1;
}

/* A texture's array given back (LoadTextureArgs). */
void SceneBuilder_CycleBuf_FreeTextureBuf(intptr_t args)
{
    if (!mono_bound()) return;
    void *sp, *cookie = mono.enter(&sp);
    void *buf = array_field(mono.target((uint32_t)args), "buf");
    int64_t bytes = buf ? (int64_t)mono.length(buf) : 0;
    mono.leave(cookie, &sp);
    if (buf && cycle_count) { cycle_used = bytes < cycle_used ? cycle_used - bytes : 0; cycle_count--; }
}

/* lenght bytes at offset of the file into LoadTextureArgs.buf; false when the array is short or the read is. */
int SceneBuilder_LoadTexture(intptr_t fd, int64_t offset, int lenght, intptr_t args)
{
    uint8_t *bytes = lenght > 0 ? malloc((size_t)lenght) : NULL;
    int ok = bytes && mono_bound();
    for (int64_t done = 0; ok && done < lenght; ) {
        ssize_t n = pread((int)fd, bytes + done, (size_t)(lenght - done), (off_t)(offset + done));
        if (n <= 0) ok = 0; else done += n;
    }
    if (ok) {
        void *sp, *cookie = mono.enter(&sp);
        void *buf = array_field(mono.target((uint32_t)args), "buf");
        ok = buf && (int64_t)mono.length(buf) >= lenght;
        if (ok) memcpy(mono.at(buf, 1, 0), bytes, (size_t)lenght);
        mono.leave(cookie, &sp);
    }
    free(bytes);
    return ok;
}

static pthread_mutex_t textures_lock = PTHREAD_MUTEX_INITIALIZER;
static struct Answer { int index, error; void *native; struct Answer *next; } *answers, **answers_end = &answers;

/* CreateTextureArgs.buf for the texture nativeIndex. */
void SceneBuilder_RequestTexture(int nativeIndex, intptr_t args)
{
    struct Answer *a = calloc(1, sizeof *a);
    if (!a || !mono_bound()) { free(a); return; }
    a->index = nativeIndex;
    void *sp, *cookie = mono.enter(&sp);
    void *buf = array_field(mono.target((uint32_t)args), "buf");
    size_t len = buf ? (size_t)mono.length(buf) : 0;
    if (len && (a->native = malloc(len))) memcpy(a->native, mono.at(buf, 1, 0), len);
    mono.leave(cookie, &sp);
    a->error = a->native ? 0 : 1;
    pthread_mutex_lock(&textures_lock);
    *answers_end = a; answers_end = &a->next;
    pthread_mutex_unlock(&textures_lock);
}

/* AnsferNativeTexture: EMPTY (0) when nothing is queued, else OK (1) with the next texture's index, native texture
   and error code. */
int SceneBuilder_GetAnsferTexture(int *index, void **native, int *errorCode)
{
    pthread_mutex_lock(&textures_lock);
    struct Answer *a = answers;
    if (a && !(answers = a->next)) answers_end = &answers;
    pthread_mutex_unlock(&textures_lock);
    if (!a) return 0;
    *index = a->index; *native = a->native; *errorCode = a->error;
    free(a);
    return 1;
}

void SceneBuilder_DeleteTexture(void *native) { free(native); }

/* Cancels the texture work queued for the scene's textures (threadStop, before they are deleted): the queued ones
   are dropped with their native textures. */
void SceneBuilder_CancelTextures(void)
{
    pthread_mutex_lock(&textures_lock);
    while (answers) { struct Answer *a = answers; answers = a->next; free(a->native); free(a); }
    answers_end = &answers;
    pthread_mutex_unlock(&textures_lock);
}
