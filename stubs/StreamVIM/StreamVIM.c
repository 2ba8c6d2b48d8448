/* Stand-in for the native StreamVIM library the viewer's SceneBuilder calls (DllImport "StreamVIM",
   047_cde/src/SceneBuilder.Core.cs, FileMapManager.cs, Fragment.CombineMemAndPointCloud.cs). It maps the project's blob files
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

/* Textures (TextureMem in SceneBuilder.MemoryTexturesAndSelection.cs, CycleBuf.cs, SceneBuilder.EnvironmentAndLoadThread.cs). A texture's stored bytes get a byte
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

/* Point clouds (SceneBuilder.Fragment.Buf.load, FragmentPointCloud.Intersect): a fragment's points follow its tree
   block, each the attributes of point_cloud_js in their order: a position as three 32-bit steps of the tree's scale
   from its node's box minimum, a packed colour (RGBA), an intensity (16 bits). */
enum { POSITION_CARTESIAN = 0, COLOR_PACKED = 1, INTENSITY = 2 };

/* The points at basePtr + offset into Load_PC_FragmentArgs' vertices (scale * steps + the node's minimum) and colours
   (when given; an intensity as grey, 0..4095 over 0..255, as 033's CadPartPointCloud reads it); false for an attribute
   it does not know or arrays too short. */
int SceneBuilder_LoadPointCloudFragment(const uint8_t *basePtr, int64_t offset, intptr_t args)
{
    if (!mono_bound()) return 0;
    void *sp, *cookie = mono.enter(&sp);
    void *a = mono.target((uint32_t)args);
    void *vertices = array_field(a, "vertices"), *colors = array_field(a, "colors"), *attribs = array_field(a, "attribs");
    int n = int_field(a, "vertices_count"), ok = vertices && attribs && n >= 0 && (int64_t)mono.length(vertices) >= n
        && (!colors || (int64_t)mono.length(colors) >= n);
    float min[3] = { 0, 0, 0 };
    double scale = 0;
    mono.get(a, field_of(a, "aabb_min_x"), &min[0]);
    mono.get(a, field_of(a, "aabb_min_y"), &min[1]);
    mono.get(a, field_of(a, "aabb_min_z"), &min[2]);
    mono.get(a, field_of(a, "scale"), &scale);
    int count = ok ? (int)mono.length(attribs) : 0;
    const uint8_t *kinds = ok ? (const uint8_t *)mono.at(attribs, 1, 0) : NULL, *p = basePtr + offset;
    for (int k = 0; k < count; k++)
        if (kinds[k] > INTENSITY) ok = 0;
    for (int i = 0; ok && i < n; i++)
        for (int k = 0; k < count; k++) {
            if (kinds[k] == POSITION_CARTESIAN) {
                float *v = (float *)mono.at(vertices, 12, (uintptr_t)i);
                for (int c = 0; c < 3; c++, p += 4) { int32_t s; memcpy(&s, p, 4); v[c] = (float)scale * (float)s + min[c]; }
            } else if (kinds[k] == COLOR_PACKED) {
                if (colors) memcpy(mono.at(colors, 4, (uintptr_t)i), p, 4);
                p += 4;
            } else {
                uint8_t grey = (uint8_t)((p[0] | p[1] << 8) * 256 / 4096), *c = colors ? (uint8_t *)mono.at(colors, 4, (uintptr_t)i) : NULL;
                if (c) { c[0] = c[1] = c[2] = grey; c[3] = 255; }
                p += 2;
            }
        }
    mono.leave(cookie, &sp);
    return ok;
}

/* The ray from f0..f2 to f3..f5 (in the node's box space) against the fragment's points (the position first in each
   point of indicesCount bytes), each a ball of radius f6 around scale (f7) * steps: the nearest met, as the fraction of
   the ray where it passes the point (0..1), the point to f0..f2; -1 when none. */
float SceneBuilder_IntersectPointCloudFragment(IntersectFragmentArgs *a)
{
    if (a->format != 1 || a->indicesCount < 12) return -1;
    const uint8_t *p = a->mem + a->offset + a->tree_len;
    double o[3] = { a->f[0], a->f[1], a->f[2] }, d[3] = { a->f[3] - o[0], a->f[4] - o[1], a->f[5] - o[2] };
    double dd = d[0] * d[0] + d[1] * d[1] + d[2] * d[2], r2 = (double)a->f[6] * a->f[6], best = -1, hit[3] = { 0, 0, 0 };
    if (dd <= 0) return -1;
    for (int i = 0; i < a->verticesCount; i++, p += a->indicesCount) {
        double q[3], w[3], t = 0;
        for (int c = 0; c < 3; c++) { int32_t s; memcpy(&s, p + 4 * c, 4); q[c] = (double)a->f[7] * s; w[c] = q[c] - o[c]; t += w[c] * d[c]; }
        t /= dd;
        if (t < 0 || t > 1 || (best >= 0 && t >= best)) continue;
        double e = 0;
        for (int c = 0; c < 3; c++) e += (w[c] - t * d[c]) * (w[c] - t * d[c]);
        if (e > r2) continue;
        best = t; memcpy(hit, q, sizeof hit);
    }
    if (best < 0) return -1;
    for (int c = 0; c < 3; c++) a->f[c] = (float)hit[c];
    return (float)best;
}

/* Closest points (Ericson, Real-Time Collision Detection 5.1.2 and 5.1.5): of triangle abc to point p; of segments
   p1q1 and p2q2 (c1 on the first, c2 on the second). */
static double dot3(const double *u, const double *v) { return u[0] * v[0] + u[1] * v[1] + u[2] * v[2]; }
static void sub3(double *r, const double *u, const double *v) { for (int c = 0; c < 3; c++) r[c] = u[c] - v[c]; }
static void mad3(double *r, const double *u, double s, const double *v) { for (int c = 0; c < 3; c++) r[c] = u[c] + s * v[c]; }
static double clamp01(double x) { return x < 0 ? 0 : x > 1 ? 1 : x; }

static void point_triangle(double *r, const double *p, const double *a, const double *b, const double *c)
{
    double ab[3], ac[3], ap[3], bp[3], cp[3];
    sub3(ab, b, a); sub3(ac, c, a); sub3(ap, p, a);
    double d1 = dot3(ab, ap), d2 = dot3(ac, ap);
    if (d1 <= 0 && d2 <= 0) { memcpy(r, a, 24); return; }
    sub3(bp, p, b);
    double d3 = dot3(ab, bp), d4 = dot3(ac, bp);
    if (d3 >= 0 && d4 <= d3) { memcpy(r, b, 24); return; }
    double vc = d1 * d4 - d3 * d2;
    if (vc <= 0 && d1 >= 0 && d3 <= 0) { mad3(r, a, d1 / (d1 - d3), ab); return; }
    sub3(cp, p, c);
    double d5 = dot3(ab, cp), d6 = dot3(ac, cp);
    if (d6 >= 0 && d5 <= d6) { memcpy(r, c, 24); return; }
    double vb = d5 * d2 - d1 * d6;
    if (vb <= 0 && d2 >= 0 && d6 <= 0) { mad3(r, a, d2 / (d2 - d6), ac); return; }
    double va = d3 * d6 - d5 * d4;
    if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) {
        double bc[3]; sub3(bc, c, b); mad3(r, b, (d4 - d3) / ((d4 - d3) + (d5 - d6)), bc); return;
    }
    double denom = 1 / (va + vb + vc), v = vb * denom, w = vc * denom;
    for (int k = 0; k < 3; k++) r[k] = a[k] + ab[k] * v + ac[k] * w;
}

static void segment_segment(double *c1, double *c2, const double *p1, const double *q1, const double *p2, const double *q2)
{
    double d1[3], d2[3], r[3], s, t;
    sub3(d1, q1, p1); sub3(d2, q2, p2); sub3(r, p1, p2);
    double a = dot3(d1, d1), e = dot3(d2, d2), f = dot3(d2, r);
    if (a <= 1e-12 && e <= 1e-12) s = t = 0;
    else if (a <= 1e-12) { s = 0; t = clamp01(f / e); }
    else {
        double c = dot3(d1, r);
        if (e <= 1e-12) { t = 0; s = clamp01(-c / a); }
        else {
            double b = dot3(d1, d2), denom = a * e - b * b;
            s = denom != 0 ? clamp01((b * f - c * e) / denom) : 0;
            t = (b * s + f) / e;
            if (t < 0) { t = 0; s = clamp01(-c / a); } else if (t > 1) { t = 1; s = clamp01((b - c) / a); }
        }
    }
    mad3(c1, p1, s, d1); mad3(c2, p2, t, d2);
}

/* Where the segment from o along d (0..1) crosses triangle t, to at; 0 when it does not. */
static int segment_crosses(const double *o, const double *d, double t[3][3], double *at)
{
    double e1[3], e2[3], pv[3], tv[3], qv[3];
    sub3(e1, t[1], t[0]); sub3(e2, t[2], t[0]);
    pv[0] = d[1] * e2[2] - d[2] * e2[1]; pv[1] = d[2] * e2[0] - d[0] * e2[2]; pv[2] = d[0] * e2[1] - d[1] * e2[0];
    double det = dot3(e1, pv);
    if (fabs(det) < 1e-12) return 0;
    sub3(tv, o, t[0]);
    qv[0] = tv[1] * e1[2] - tv[2] * e1[1]; qv[1] = tv[2] * e1[0] - tv[0] * e1[2]; qv[2] = tv[0] * e1[1] - tv[1] * e1[0];
    double u = dot3(tv, pv) / det, w = dot3(d, qv) / det, s = dot3(e2, qv) / det;
    if (u < 0 || w < 0 || u + w > 1 || s < 0 || s > 1) return 0;
    mad3(at, o, s, d);
    return 1;
}

/* The fragment's triangles against the segment from f0..f2 (up) to f3..f5 (down): the point of the triangles nearest
   the segment to f0..f2 and the segment's point closest to it to f3..f5 (where the segment crosses a triangle, that
   point both times); true when they lie within f6 of each other. */
int SceneBuilder_NearestFragment(IntersectFragmentArgs *a)
{
    if (a->format != StandardMesh || a->topology != Triangles) return 0;
    const float *vs = vertices(a);
    double up[3] = { a->f[0], a->f[1], a->f[2] }, down[3] = { a->f[3], a->f[4], a->f[5] }, dir[3];
    double best = -1, near[3] = { 0, 0, 0 }, close[3] = { 0, 0, 0 };
    sub3(dir, down, up);
    int n = triangle_count(a);
    for (int t = 0; t < n && best != 0; t++) {
        int v[3];
        if (!triangle(a, t, v)) continue;
        double tri[3][3], pairs[5][2][3], at[3]; /* each pair: on the triangle, on the segment */
        for (int k = 0; k < 3; k++) for (int c = 0; c < 3; c++) tri[k][c] = vs[3 * v[k] + c];
        if (segment_crosses(up, dir, tri, at)) { best = 0; memcpy(near, at, 24); memcpy(close, at, 24); break; }
        point_triangle(pairs[0][0], up, tri[0], tri[1], tri[2]); memcpy(pairs[0][1], up, 24);
        point_triangle(pairs[1][0], down, tri[0], tri[1], tri[2]); memcpy(pairs[1][1], down, 24);
        for (int k = 0; k < 3; k++) segment_segment(pairs[2 + k][1], pairs[2 + k][0], up, down, tri[k], tri[(k + 1) % 3]);
        for (int k = 0; k < 5; k++) {
            double e[3];
            sub3(e, pairs[k][0], pairs[k][1]);
            if (best < 0 || dot3(e, e) < best) { best = dot3(e, e); memcpy(near, pairs[k][0], 24); memcpy(close, pairs[k][1], 24); }
        }
    }
    if (best < 0 || best > (double)a->f[6] * a->f[6]) return 0;
    for (int c = 0; c < 3; c++) { a->f[c] = (float)near[c]; a->f[3 + c] = (float)close[c]; }
    return 1;
}

/* The occlusion test of a box (min x, y, z, max x, y, z) against the depth the renderer rasterised of the occluders
   drawn before it: the plain renderer rasterises none, so no box is hidden (0). */
int SceneBuilder_MOC_TestAABB(const void *args) { (void)args; return 0; }

/* The render thread's callback that GL.IssuePluginEvent hands each frame's event to: the plain renderer draws the scene
   through the engine's meshes and has no native drawing to do. */
static void render_event(int eventId) { (void)eventId; }

void *SceneBuilder_GetRenderEventFunc(void) { return (void *)render_event; }
