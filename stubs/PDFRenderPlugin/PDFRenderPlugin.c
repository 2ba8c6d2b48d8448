/* Stand-in for PDFRenderPlugin.dll, the native PDF/DWF renderer the Tekla plug-in (012, Sheets.cs) asks for the
 * page size of a printed sheet, and the viewer (047) renders with. The document part is here: a PDF is read
 * (uncompressed page objects, as the DPMPrinterCommand stand-in writes them), its pages' MediaBox sizes in points
 * are given back, with each page's label (the catalog's /PageLabels) and text (the strings its uncompressed content
 * stream shows with Tj/TJ, placed by Td/Tm and sized by Tf); a DWF 6 package (its zip unpacked with zlib) gives a
 * page per ePlot section of its manifest, the size of its descriptor's paper, with the text of its W2D stream's Text
 * opcodes; a DWFx (XPS) package a page per FixedPage of its fixed document sequence, its Width and Height, with its
 * Glyphs' text; the document's type is the viewer's DocumentType; pages have no viewports and no segments; nothing is
 * rendered: pictures are white, at the sizes asked (PNG: 8-bit RGB in stored deflate blocks). Markup pages keep their
 * markups' handles in layer order. And the export part (VectorDocumentToPdfExporter):
 * text measured by the standard Helvetica metrics, SVG paths (M/L/H/V/C/Z) read into shapes, a new PDF of blank
 * pages (or pages imported at a read page's size) that the viewer's markups (filled rects, text, SVG shapes) are
 * drawn on, saved uncompressed; images inserted into a page are not drawn. And the share GUI's
 * (042, VectorSheetPreviewGenerator) sheet thumbnail: a blank white PNG of the first page's shape within the preview
 * size given to Lib_Init; fonts are only checked to exist; plot_lib7.dll's page text (built from this file as
 * libplot_lib7.so too): the text read from the page. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <zlib.h>

/* A text the page shows, placed in points from the page's bottom left (the viewer's TextBlockInternal). */
typedef struct { char *text; float left, top, right, bottom; } TextBlock;
typedef struct { float width, height; char *label; int blockCount; TextBlock *blocks; } Page;
typedef struct { int count; Page *pages; int type; } Document;

typedef int (*GetClockTick)(void);
typedef int (*ConvertRTL)(void *src, int *len);
typedef void (*LogFunc)(int error, const char *text);

static LogFunc log_func;

static void log_text(int error, const char *text) { if (log_func) log_func(error, text); }

static int preview_width = 224, preview_height = 175;

int Lib_Init(int previewWidth, int previewHeight, GetClockTick clock, ConvertRTL rtl, LogFunc log)
{
    (void)clock; (void)rtl;
    if (previewWidth > 0 && previewHeight > 0) { preview_width = previewWidth; preview_height = previewHeight; }
    log_func = log;
    return 0;
}

int Lib_Deinit(void) { log_func = NULL; return 0; }

/* The MediaBox of the object text [from, to): 1 and its size when found. */
static int media_box(const char *from, const char *to, Page *page)
{
    const char *p = from;
    while (p && p < to && (p = strstr(p, "/MediaBox")) && p < to) {
        float x0, y0, x1, y1;
        const char *b = strchr(p, '[');
        if (b && b < to && sscanf(b + 1, "%f %f %f %f", &x0, &y0, &x1, &y1) == 4) {
            page->width = x1 - x0;
            page->height = y1 - y0;
            return 1;
        }
        p += 9;
    }
    return 0;
}

/* 1 for "/Type /Page" (or "/Type/Page"), 2 for "/Type /Pages", else 0 */
static int page_type(const char *p)
{
    p += 5;
    while (*p == ' ' || *p == '\r' || *p == '\n') p++;
    if (strncmp(p, "/Page", 5) != 0) return 0;
    return p[5] == 's' ? 2 : 1;
}

static void read_page_text(const char *text, const char *from, const char *to, Page *page);
static void read_labels(const char *text, Page *pages, int count);
static Document *read_package(char *file, size_t size, int *code);

/* The viewer's open codes (VectorDocumentProcessor.OpenResultCode) and document types (its DocumentType). */
enum { OPEN_SUCCESS = 0, OPEN_ERROR_WHILE_OPEN_FILE = 2, OPEN_UNKNOWN_FILE_TYPE = 5 };
enum { DOC_PDF = 1, DOC_DWF = 2, DOC_DWFX = 3, DOC_EXPORT = -1 };

static int close_export_document(void *handle);

static Document *parse(const char *path, int *code)
{
    FILE *f = fopen(path, "rb");
    *code = OPEN_ERROR_WHILE_OPEN_FILE;
    if (!f) return NULL;
    *code = OPEN_UNKNOWN_FILE_TYPE;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(size + 1);
    size_t got = fread(text, 1, size, f);
    fclose(f);
    text[got] = 0;
    if (!strncmp(text, "(DWF V06.00)", 12) || !strncmp(text, "PK\3\4", 4)) return read_package(text, got, code);
    for (size_t i = 0; i < got; i++) if (!text[i]) text[i] = ' ';
    if (strncmp(text, "%PDF-", 5) != 0) { free(text); return NULL; }

    Page inherited = { 612, 792, NULL, 0, NULL };  /* a Pages node's MediaBox, else US Letter */
    Document *doc = calloc(1, sizeof(Document));
    doc->type = DOC_PDF;
    for (const char *p = text; (p = strstr(p, "/Type")); p += 5) {
        const char *start = p, *end = strstr(p, "endobj");
        if (!end) end = text + got;
        while (start > text && strncmp(start, "obj", 3) != 0) start--;
        int type = page_type(p);
        if (type == 2) media_box(start, end, &inherited);
        if (type != 1) continue;
        Page page = inherited;
        media_box(start, end, &page);
        read_page_text(text, start, end, &page);
        doc->pages = realloc(doc->pages, sizeof(Page) * (doc->count + 1));
        doc->pages[doc->count++] = page;
    }
    read_labels(text, doc->pages, doc->count);
    free(text);
    if (doc->count == 0) { free(doc); return NULL; }
    *code = OPEN_SUCCESS;
    return doc;
}

/* 0 and the document's handle, page count and type; -1 when the file is missing or not a PDF, DWF or DWFx with
   pages. */
int Lib_Parse_CStr(const char *path, void **handle, int *pagesCount, int *docType)
{
    int code;
    Document *doc = path ? parse(path, &code) : NULL;
    if (!doc) { log_text(1, "Lib_Parse: not a readable PDF, DWF or DWFx"); return -1; }
    *handle = doc;
    if (pagesCount) *pagesCount = doc->count;
    if (docType) *docType = doc->type;
    return 0;
}

/* The viewer hands its strings as a pinned struct holding the managed byte array (VectorDocumentProcessor.PinnedArray,
   UTF-8 without a terminator): the array's length and bytes lie where Mono keeps them (64-bit: length at 24, data at
   32). A copy ending in 0, or NULL for no array; the caller frees it. */
static char *managed_string(const void *pinned)
{
    const unsigned char *array = pinned ? *(const unsigned char *const *)pinned : NULL;
    if (!array) return NULL;
    size_t length = *(const size_t *)(array + 3 * sizeof(void *));
    char *text = malloc(length + 1);
    memcpy(text, array + 4 * sizeof(void *), length);
    text[length] = 0;
    return text;
}

/* The viewer's open: its OpenResultCode, the handle, page count and DocumentType. */
int Lib_Parse(const void *pathArg, void **handle, int *pagesCount, int *docType)
{
    char *path = managed_string(pathArg);
    int code = OPEN_ERROR_WHILE_OPEN_FILE;
    Document *doc = path ? parse(path, &code) : NULL;
    free(path);
    if (!doc) { log_text(1, "Lib_Parse: not a readable PDF, DWF or DWFx"); return code; }
    *handle = doc;
    if (pagesCount) *pagesCount = doc->count;
    if (docType) *docType = doc->type;
    return OPEN_SUCCESS;
}

int Lib_OpenPage(void *handle, int pageNumber, void **pageHandle)
{
    Document *doc = handle;
    if (!doc || pageNumber < 0 || pageNumber >= doc->count) return -1;
    *pageHandle = &doc->pages[pageNumber];
    return 0;
}

int Lib_ClosePage(void *pageHandle) { return pageHandle ? 0 : -1; }

static unsigned long crc_table[256];

static unsigned long crc(unsigned long c, const unsigned char *p, size_t n)
{
    if (!crc_table[1])
        for (unsigned long i = 0; i < 256; i++) {
            unsigned long k = i;
            for (int j = 0; j < 8; j++) k = k & 1 ? 0xedb88320UL ^ (k >> 1) : k >> 1;
            crc_table[i] = k;
        }
    c ^= 0xffffffffUL;
    while (n--) c = crc_table[(c ^ *p++) & 0xff] ^ (c >> 8);
    return c ^ 0xffffffffUL;
}

static void put32(unsigned char *p, unsigned long v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }

static void chunk(unsigned char **at, const char *type, const unsigned char *data, size_t n)
{
    unsigned char *p = *at;
    put32(p, n);
    memcpy(p + 4, type, 4);
    if (n) memcpy(p + 8, data, n);
    put32(p + 8 + n, crc(0, p + 4, 4 + n));
    *at = p + 12 + n;
}

/* A PNG (8-bit RGB, zlib stored blocks) of w x h pixels sampled from the BGRA picture src of srcW x srcH (nearest
   pixel; NULL: white): a new buffer and its length. */
static unsigned char *png_from_bgra(const unsigned char *src, int srcW, int srcH, int w, int h, size_t *length)
{
    size_t row = 1 + 3 * (size_t)w, raw = row * h, blocks = raw / 65535 + 1;
    unsigned char *pixels = malloc(raw), *z = malloc(2 + raw + 5 * blocks + 4);
    unsigned char *png = malloc(8 + 25 + 12 + 2 + raw + 5 * blocks + 4 + 12);
    if (!pixels || !z || !png) { free(pixels); free(z); free(png); return NULL; }
    memset(pixels, 0xff, raw);
    for (int y = 0; y < h; y++)
    {
        unsigned char *out = pixels + y * row;
        *out++ = 0; /* filter: none */
        for (int x = 0; src && x < w; x++, out += 3)
        {
            const unsigned char *in = src + 4 * ((size_t)(y * (size_t)srcH / h) * srcW + (size_t)x * srcW / w);
            out[0] = in[2]; out[1] = in[1]; out[2] = in[0];
        }
    }
    size_t at = 0, done = 0;
    z[at++] = 0x78; z[at++] = 0x01;
    do {
        size_t n = raw - done > 65535 ? 65535 : raw - done;
        z[at++] = done + n == raw;
        z[at++] = n & 0xff; z[at++] = n >> 8; z[at++] = ~n & 0xff; z[at++] = (~n >> 8) & 0xff;
        memcpy(z + at, pixels + done, n);
        at += n; done += n;
    } while (done < raw);
    unsigned long a = 1, b = 0;
    for (size_t i = 0; i < raw; i++) { a = (a + pixels[i]) % 65521; b = (b + a) % 65521; }
    put32(z + at, (b << 16) | a);
    at += 4;
    unsigned char ihdr[13] = { 0 }, *end = png + 8;
    put32(ihdr, w); put32(ihdr + 4, h);
    ihdr[8] = 8; ihdr[9] = 2; /* 8-bit RGB */
    memcpy(png, "\x89PNG\r\n\x1a\n", 8);
    chunk(&end, "IHDR", ihdr, 13);
    chunk(&end, "IDAT", z, at);
    chunk(&end, "IEND", NULL, 0);
    free(pixels);
    free(z);
    *length = (size_t)(end - png);
    return png;
}

/* The page's thumbnail: white, the page's width/height ratio fitted in the preview size. */
int Lib_RenderPreview_CStr(void *pageHandle, const char *path)
{
    Page *page = pageHandle;
    if (!page || !path || page->width <= 0 || page->height <= 0) return -1;
    int w = preview_width, h = (int)(preview_width * page->height / page->width + 0.5f);
    if (h > preview_height) { h = preview_height; w = (int)(preview_height * page->width / page->height + 0.5f); }
    if (w < 1) w = 1;
    if (h < 1) h = 1;
    size_t length;
    unsigned char *png = png_from_bgra(NULL, 0, 0, w, h, &length);
    FILE *f = png ? fopen(path, "wb") : NULL;
    int written = f && fwrite(png, 1, length, f) == length;
    if (f && fclose(f) != 0) written = 0;
    free(png);
    if (!written) { log_text(1, "Lib_RenderPreview: cannot write the preview"); return -1; }
    return 0;
}

/* A font for the rendered text: there is none to render, the file only has to be there. */
int Lib_LoadFontFromFile_CStr(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return -1;
    fclose(f);
    return 0;
}

static char *page_text(const Page *page);

/* plot_lib7.dll: a page's text as UTF-8 (with its terminator; the length asked with no buffer). */
int PLOT_GetPageTextUTF8(void *pageHandle, char *text, int bufSize)
{
    char *all = pageHandle ? page_text(pageHandle) : NULL;
    int length = all ? (int)strlen(all) + 1 : 0;
    if (text && bufSize > 0)
    {
        int n = length < bufSize ? length : bufSize;
        if (n) memcpy(text, all, n - 1);
        text[n ? n - 1 : 0] = 0;
    }
    free(all);
    return length;
}

int Lib_GetPageExtents(void *pageHandle, float *width, float *height)
{
    Page *page = pageHandle;
    if (!page) return -1;
    *width = page->width;
    *height = page->height;
    return 0;
}

int Lib_GetPageExtentsByIndex(void *handle, int pageIdx, float *width, float *height)
{
    void *page;
    return Lib_OpenPage(handle, pageIdx, &page) == 0 ? Lib_GetPageExtents(page, width, height) : -1;
}

int Lib_GetViewportsCount(void *pageHandle, int *count)
{
    if (!pageHandle) return -1;
    *count = 0;
    return 0;
}

int Lib_GetViewportData(void *pageHandle, int idx, void *viewport) { (void)pageHandle; (void)idx; (void)viewport; return -1; }

int Lib_CloseDocument(void *handle)
{
    Document *doc = handle;
    if (!doc) return -1;
    if (doc->type == DOC_EXPORT) return close_export_document(handle);
    for (int i = 0; i < doc->count; i++)
    {
        free(doc->pages[i].label);
        for (int j = 0; j < doc->pages[i].blockCount; j++) free(doc->pages[i].blocks[j].text);
        free(doc->pages[i].blocks);
    }
    free(doc->pages);
    free(doc);
    return 0;
}

/* The render-thread callback the engine would call for GL.IssuePluginEvent: there is no GPU renderer here. */
void *GetRenderEventFunc(void) { return NULL; }

/* A markup page: the layer of markups drawn over a document page of the given width/height ratio, its markups'
   handles in layer order (first: the back). */
typedef struct { float ratio; int count; int **markups; } MarkupPage;

int Lib_CreateMarkupPage(float ratio, void **page)
{
    MarkupPage *p = calloc(1, sizeof(MarkupPage));
    if (!p) return -1;
    p->ratio = ratio;
    *page = p;
    return 0;
}

int Lib_DestroyMarkupPage(void *page)
{
    MarkupPage *p = page;
    if (!p) return -1;
    for (int i = 0; i < p->count; i++) free(p->markups[i]);
    free(p->markups);
    free(p);
    return 0;
}

/* A render buffer: the RGBA pixels a page or its markups are drawn into. Nothing is drawn here (no renderer):
   a render sizes the buffer to the region asked for, clears it and is done at once. */
typedef struct { unsigned char *pixels; size_t size; } RenderBuffer;

static int acquire_buffer(void **handle)
{
    RenderBuffer *b = calloc(1, sizeof(RenderBuffer));
    if (!b) return -1;
    *handle = b;
    return 0;
}

int Lib_AcquireMarkupsRenderBuffer(void **handle) { return acquire_buffer(handle); }

int Lib_AcquireDocRenderBuffer(void **handle) { return acquire_buffer(handle); }

void *Lib_GetRenderBufferPixelsPtr(void *handle) { return handle ? ((RenderBuffer *)handle)->pixels : NULL; }

typedef struct { void *pageHandle; int left, top, width, height, rotation, flags; } ImageBufferParams;

static int render_into(RenderBuffer *b, const ImageBufferParams *p)
{
    if (!b || !p || p->width < 0 || p->height < 0) return -1;
    size_t size = (size_t)p->width * (size_t)p->height * 4;
    if (size > b->size) { unsigned char *px = realloc(b->pixels, size); if (!px) return -1; b->pixels = px; b->size = size; }
    if (b->pixels) memset(b->pixels, 0, b->size);
    return 0;
}

int Lib_Render(void *handle, ImageBufferParams *p, int *done) { int r = render_into(handle, p); if (done) *done = r == 0; return r; }

int Lib_RenderMarkups(void *handle, ImageBufferParams *p) { return render_into(handle, p); }

/* ---- Export: text metrics, SVG shapes, new documents written as PDF ---- */

/* Widths (1/1000 em) of the printable ASCII characters in Helvetica and Helvetica-Bold, the fonts the written PDF
   names for the viewer's Regular and CondensedBold styles; other characters take 556. */
static const short helvetica[2][95] = {
    {278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,278,278,
     584,584,584,556,1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,667,778,722,667,611,722,667,944,
     667,667,611,278,278,278,469,556,333,556,556,500,556,556,278,556,556,222,222,500,222,833,556,556,556,556,333,500,
     278,556,500,722,500,500,500,334,260,334,584},
    {278,333,474,556,556,889,722,238,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,333,333,
     584,584,584,611,975,722,722,722,722,667,611,778,722,278,556,722,611,833,722,778,667,778,722,667,611,722,667,944,
     667,667,611,333,278,333,584,556,333,556,611,556,611,556,333,611,611,278,278,556,278,889,611,611,611,611,389,556,
     333,611,556,778,556,556,500,389,280,389,584}};
#define LINE_HEIGHT 1.15f
#define ASCENT 0.9f

/* UTF-8 to the single-byte WinAnsi text the PDF's fonts take (Latin-1 kept, the rest '?'). */
static char *to_latin1(const char *s)
{
    char *out = malloc(strlen(s) + 1), *o = out;
    for (const unsigned char *p = (const unsigned char *)s; *p; p++)
    {
        if (*p < 0x80) *o++ = (char)*p;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { int c = ((*p & 0x1F) << 6) | (p[1] & 0x3F); *o++ = c < 256 ? (char)c : '?'; p++; }
        else { *o++ = '?'; while ((p[1] & 0xC0) == 0x80) p++; }
    }
    *o = 0;
    return out;
}

static float text_width(const char *s, int n, float size, int style)
{
    float w = 0;
    for (int i = 0; i < n; i++)
    {
        unsigned char c = (unsigned char)s[i];
        w += c >= 32 && c < 127 ? helvetica[style ? 1 : 0][c - 32] : 556;
    }
    return w * size / 1000;
}

typedef struct { int start, length; } Line;

/* Breaks latin-1 text into lines: at new lines, and at spaces (or anywhere in a word too long) to fit maxWidth when
   wrapping; an unwrapped line that does not fit is cut with "..." when trimming. At most maxLines (0: any). */
static int layout_lines(const char *s, float size, int style, int wrap, float maxWidth, int maxLines, Line *lines, int cap)
{
    int count = 0, len = (int)strlen(s), pos = 0;
    while (pos <= len && count < cap && (!maxLines || count < maxLines))
    {
        int end = pos;
        while (end < len && s[end] != '\n') end++;
        int start = pos;
        do
        {
            int cut = end;
            if (wrap && maxWidth > 0 && text_width(s + start, end - start, size, style) > maxWidth)
            {
                cut = start + 1;
                while (cut < end && text_width(s + start, cut + 1 - start, size, style) <= maxWidth) cut++;
                int space = cut;
                while (space > start && s[space] != ' ') space--;
                if (space > start && cut < end) cut = space;
            }
            lines[count].start = start;
            lines[count++].length = cut - start;
            start = cut;
            while (start < end && s[start] == ' ' && cut < end) start++;
        } while (start < end && count < cap && (!maxLines || count < maxLines));
        pos = end + 1;
    }
    return count;
}

/* The viewer's text measure: in, the wrap width and height allowed (0: none); out, the widest line and the lines'
   height. With trimming a line is measured as cut. */
int Lib_GetTextLineExtents(const void *textArg, float fontSize, int style, int wrapMode, int trimMode, float *width, float *height)
{
    char *utf8 = managed_string(textArg);
    if (!utf8) return -1;
    char *text = to_latin1(utf8);
    free(utf8);
    Line lines[256];
    int maxLines = wrapMode == 1 && *height > 0 ? (int)(*height / (fontSize * LINE_HEIGHT)) : 0;
    int n = layout_lines(text, fontSize, style, wrapMode != 0, *width, maxLines > 0 ? maxLines : 0, lines, 256);
    float w = 0;
    for (int i = 0; i < n; i++)
    {
        float lw = text_width(text + lines[i].start, lines[i].length, fontSize, style);
        if (trimMode && *width > 0 && lw > *width) lw = *width;
        if (lw > w) w = lw;
    }
    *width = w;
    *height = n * fontSize * LINE_HEIGHT;
    free(text);
    return 0;
}

/* A shape read from an SVG document: its paths in SVG units (y down) as PDF path operators, drawn later at a place
   and scale. The viewer's PathObject describes it. */
typedef struct { char *ops; size_t length; float height; } Shape;
typedef struct { Shape *handle; int fillColor, fillRule, strokeColor; float strokeWidth, width, height; } PathObject;

typedef struct { char *data; size_t length, capacity; } Buffer;

static void put(Buffer *b, const char *format, ...)
{
    va_list args;
    for (;;)
    {
        va_start(args, format);
        int n = vsnprintf(b->data ? b->data + b->length : NULL, b->data ? b->capacity - b->length : 0, format, args);
        va_end(args);
        if (b->data && b->length + (size_t)n < b->capacity) { b->length += (size_t)n; return; }
        b->capacity = (b->capacity + (size_t)n + 1) * 2;
        b->data = realloc(b->data, b->capacity);
    }
}

static float attr_float(const char *tag, const char *name, float fallback)
{
    char key[32];
    snprintf(key, sizeof key, " %s=\"", name);
    const char *p = strstr(tag, key);
    return p ? strtof(p + strlen(key), NULL) : fallback;
}

static int color_of(const char *value)
{
    if (!strncmp(value, "black", 5)) return (int)0xFF000000;
    if (!strncmp(value, "white", 5)) return (int)0xFFFFFFFF;
    if (*value == '#') return (int)(0xFF000000 | strtoul(value + 1, NULL, 16));
    return 0; /* none */
}

/* The path data's commands (absolute and relative M, L, H, V, C, Z) as PDF operators "x y m", "x y l", "... c", "h". */
static void path_ops(const char *d, Buffer *out)
{
    float x = 0, y = 0, sx = 0, sy = 0, v[6];
    char command = 0;
    const char *p = d;
    for (;;)
    {
        while (*p == ' ' || *p == ',' || *p == '\n' || *p == '\t' || *p == '\r') p++;
        if (!*p || *p == '"') return;
        if ((*p >= 'A' && *p <= 'Z') || (*p >= 'a' && *p <= 'z')) command = *p++;
        int relative = command >= 'a', count = 0;
        switch (command | 0x20)
        {
        case 'z': put(out, "h\n"); x = sx; y = sy; continue;
        case 'h': case 'v': count = 1; break;
        case 'm': case 'l': count = 2; break;
        case 'c': count = 6; break;
        default: return;
        }
        for (int i = 0; i < count; i++)
        {
            while (*p == ' ' || *p == ',' || *p == '\n') p++;
            char *end;
            v[i] = strtof(p, &end);
            if (end == p) return;
            p = end;
        }
        switch (command | 0x20)
        {
        case 'h': x = relative ? x + v[0] : v[0]; put(out, "%g %g l\n", x, y); break;
        case 'v': y = relative ? y + v[0] : v[0]; put(out, "%g %g l\n", x, y); break;
        case 'm': case 'l':
            x = relative ? x + v[0] : v[0]; y = relative ? y + v[1] : v[1];
            put(out, "%g %g %c\n", x, y, (command | 0x20) == 'm' ? 'm' : 'l');
            if ((command | 0x20) == 'm') { sx = x; sy = y; command = relative ? 'l' : 'L'; }
            break;
        case 'c':
            for (int i = 0; relative && i < 6; i += 2) { v[i] += x; v[i + 1] += y; }
            put(out, "%g %g %g %g %g %g c\n", v[0], v[1], v[2], v[3], v[4], v[5]);
            x = v[4]; y = v[5];
            break;
        }
    }
}

/* An SVG document's size and its <path> elements as one shape, filled with the first path's colour and rule. */
int Lib_CreatePDFPathFromSVG(const void *contentArg, PathObject *object)
{
    char *svg = managed_string(contentArg);
    if (!svg) return -1;
    const char *root = strstr(svg, "<svg");
    if (!root) { free(svg); return -1; }
    Buffer ops = {0};
    memset(object, 0, sizeof *object);
    object->width = attr_float(root, "width", 0);
    object->height = attr_float(root, "height", 0);
    int first = 1;
    for (const char *tag = strstr(root, "<path"); tag; tag = strstr(tag + 5, "<path"))
    {
        const char *end = strchr(tag, '>'), *fill = strstr(tag, " fill=\""), *d = strstr(tag, " d=\"");
        if (first && fill && fill < end) object->fillColor = color_of(fill + 7);
        if (first && strstr(tag, "fill-rule=\"evenodd\"") && strstr(tag, "fill-rule=\"evenodd\"") < end) object->fillRule = 1;
        if (d && d < end) path_ops(d + 4, &ops);
        first = 0;
    }
    free(svg);
    Shape *shape = malloc(sizeof(Shape));
    shape->ops = ops.data;
    shape->length = ops.length;
    shape->height = object->height;
    object->handle = shape;
    return 0;
}

int Lib_DestroyPDFPath(void *handle)
{
    Shape *shape = handle;
    if (!shape) return -1;
    free(shape->ops);
    free(shape);
    return 0;
}

/* A new document: pages of a size in points, each with its content stream. */
typedef struct { float width, height; Buffer content; } ExportPage;
typedef struct { int count; ExportPage **pages; int type; } ExportDocument; /* type as a Document's: DOC_EXPORT */

int Lib_CreateDocument(void **handle)
{
    ExportDocument *doc = calloc(1, sizeof(ExportDocument));
    if (doc) doc->type = DOC_EXPORT;
    *handle = doc;
    return doc ? 0 : -1;
}

static int close_export_document(void *handle)
{
    ExportDocument *doc = handle;
    for (int i = 0; i < doc->count; i++) { free(doc->pages[i]->content.data); free(doc->pages[i]); }
    free(doc->pages);
    free(doc);
    return 0;
}

int Lib_CreatePage(void *handle, int idx, float width, float height, void **pageHandle)
{
    ExportDocument *doc = handle;
    if (!doc || idx < 0 || idx > doc->count) return -1;
    doc->pages = realloc(doc->pages, (size_t)(doc->count + 1) * sizeof(ExportPage *));
    memmove(doc->pages + idx + 1, doc->pages + idx, (size_t)(doc->count - idx) * sizeof(ExportPage *));
    ExportPage *page = calloc(1, sizeof(ExportPage));
    page->width = width;
    page->height = height;
    doc->pages[idx] = page;
    doc->count++;
    *pageHandle = page;
    return 0;
}

int Lib_CloseExportPage(void *pageHandle) { return pageHandle ? 0 : -1; }

/* VectorDocumentProcessor.MarkupData as Mono lays out the managed struct (fields in order). */
typedef struct
{
    void *textString, *points, *handle;
    int markupType;
    float left, top, width, height, rotation;
    int fillColor, fillRule;
    float strokeThickness;
    int strokeColor, strokeType, startType, endType;
    float arrowSize, startX, startY, endX, endY, calloutX, calloutY;
    unsigned char calloutHasBorder;
    int textColor, textAlignment;
    float textSize, textMargins;
    int textStyle, textWrap, textTrim;
    float rounding;
} MarkupData;

enum { MARKUP_RECT = 2, MARKUP_TEXT = 6, MARKUP_PDF_PATH = 9 };

static void set_fill(Buffer *b, int argb)
{
    put(b, "%.3f %.3f %.3f rg\n", ((argb >> 16) & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, (argb & 0xFF) / 255.0);
}

static int visible(int argb) { return ((unsigned)argb >> 24) != 0; }

static char *array_string(void *array)
{
    if (!array) return NULL;
    void *pinned = &array;
    return managed_string(pinned);
}

/* A text markup: its lines from the box's top, aligned in it, in the style's font; a line too long cut with "..."
   when trimming. */
static void draw_text(Buffer *b, const MarkupData *m, float scale)
{
    char *utf8 = array_string(m->textString);
    if (!utf8) return;
    char *text = to_latin1(utf8);
    free(utf8);
    float size = m->textSize * scale, margin = m->textMargins * scale;
    float left = m->left * scale + margin, boxWidth = m->width * scale - 2 * margin, top = (m->top + m->height) * scale - margin;
    Line lines[256];
    /* wrapping within the box's height keeps the lines that fit in it, as measured */
    int maxLines = m->textWrap == 1 ? (int)(m->height * scale / (size * LINE_HEIGHT) + 0.01f) : 0;
    int n = layout_lines(text, size, m->textStyle, m->textWrap != 0, boxWidth, maxLines > 0 ? maxLines : 0, lines, 256);
    set_fill(b, m->textColor);
    for (int i = 0; i < n; i++)
    {
        int length = lines[i].length, ellipsis = 0;
        float lw = text_width(text + lines[i].start, length, size, m->textStyle);
        if (m->textTrim && lw > boxWidth)
        {
            ellipsis = 1;
            while (length > 0 && text_width(text + lines[i].start, length, size, m->textStyle) + text_width("...", 3, size, m->textStyle) > boxWidth) length--;
            lw = text_width(text + lines[i].start, length, size, m->textStyle) + text_width("...", 3, size, m->textStyle);
        }
        float x = m->textAlignment == 1 ? left + (boxWidth - lw) / 2 : m->textAlignment == 2 ? left + boxWidth - lw : left;
        put(b, "BT /F%d %g Tf %g %g Td (", m->textStyle ? 2 : 1, size, x, top - size * ASCENT - i * size * LINE_HEIGHT);
        for (int c = lines[i].start; c < lines[i].start + length; c++)
            put(b, text[c] == '(' || text[c] == ')' || text[c] == '\\' ? "\\%c" : "%c", text[c]);
        put(b, "%s) Tj ET\n", ellipsis ? "..." : "");
    }
    free(text);
}

/* Draws the viewer's markups on a page: positions in parts of the page width from its bottom left (SVG shapes: in
   points, the scale in width). */
int Lib_ImportMarkups(void *handle, int pageIdx, float aspect, const void *markupsArg)
{
    ExportDocument *doc = handle;
    const unsigned char *array = markupsArg ? *(const unsigned char *const *)markupsArg : NULL;
    if (!doc || pageIdx < 0 || pageIdx >= doc->count || !array || aspect <= 0) return -1;
    ExportPage *page = doc->pages[pageIdx];
    Buffer *b = &page->content;
    size_t count = *(const size_t *)(array + 3 * sizeof(void *));
    const MarkupData *markups = (const MarkupData *)(array + 4 * sizeof(void *));
    float scale = page->width;
    for (size_t i = 0; i < count; i++)
    {
        const MarkupData *m = &markups[i];
        if (m->markupType == MARKUP_RECT && visible(m->fillColor))
        {
            set_fill(b, m->fillColor);
            put(b, "%g %g %g %g re f\n", m->left * scale, m->top * scale, m->width * scale, m->height * scale);
        }
        else if (m->markupType == MARKUP_TEXT)
            draw_text(b, m, scale);
        else if (m->markupType == MARKUP_PDF_PATH && m->handle && visible(m->fillColor))
        {
            Shape *shape = m->handle;
            /* placed by its bottom left; SVG's y runs down */
            set_fill(b, m->fillColor);
            put(b, "q %g 0 0 %g %g %g cm\n", m->width, -m->height, m->left, m->top + shape->height * m->height);
            b->data = realloc(b->data, b->length + shape->length + 1);
            b->capacity = b->length + shape->length + 1;
            memcpy(b->data + b->length, shape->ops, shape->length);
            b->length += shape->length;
            put(b, "%s Q\n", m->fillRule ? "f*" : "f");
        }
    }
    return 0;
}

/* Writes the document as an uncompressed PDF: catalog, page tree, each page with its content, the two fonts. */
static int save_document(ExportDocument *doc, const char *path)
{
    FILE *f = doc && path ? fopen(path, "wb") : NULL;
    if (!f) return -1;
    int objects = 4 + 2 * doc->count;
    long *offsets = calloc((size_t)objects + 1, sizeof(long));
    fprintf(f, "%%PDF-1.4\n");
    offsets[1] = ftell(f);
    fprintf(f, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
    offsets[2] = ftell(f);
    fprintf(f, "2 0 obj\n<< /Type /Pages /Count %d /Kids [", doc->count);
    for (int i = 0; i < doc->count; i++) fprintf(f, " %d 0 R", 5 + 2 * i);
    fprintf(f, " ] >>\nendobj\n");
    offsets[3] = ftell(f);
    fprintf(f, "3 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
    offsets[4] = ftell(f);
    fprintf(f, "4 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");
    for (int i = 0; i < doc->count; i++)
    {
        ExportPage *page = doc->pages[i];
        offsets[5 + 2 * i] = ftell(f);
        fprintf(f, "%d 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 %g %g] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents %d 0 R >>\nendobj\n",
                5 + 2 * i, page->width, page->height, 6 + 2 * i);
        offsets[6 + 2 * i] = ftell(f);
        fprintf(f, "%d 0 obj\n<< /Length %zu >>\nstream\n", 6 + 2 * i, page->content.length);
        if (page->content.length) fwrite(page->content.data, 1, page->content.length, f);
        fprintf(f, "\nendstream\nendobj\n");
    }
    long xref = ftell(f);
    fprintf(f, "xref\n0 %d\n0000000000 65535 f \n", objects + 1);
    for (int i = 1; i <= objects; i++) fprintf(f, "%010ld 00000 n \n", offsets[i]);
    fprintf(f, "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%ld\n%%%%EOF\n", objects + 1, xref);
    free(offsets);
    return fclose(f) == 0 ? 0 : -1;
}

int Lib_SaveDocument(void *handle, const void *fileNameArg)
{
    char *path = managed_string(fileNameArg);
    int result = save_document(handle, path);
    free(path);
    return result;
}

/* ---- The viewer's fonts, markups, pictures, page import, page label and text; the share GUI's PDF ---- */

/* A managed array as Mono lays it out (64-bit: length at 24, data at 32): its data and length, or NULL. */
static unsigned char *array_bytes(void *array, size_t *length)
{
    if (!array) { *length = 0; return NULL; }
    *length = *(const size_t *)((unsigned char *)array + 3 * sizeof(void *));
    return (unsigned char *)array + 4 * sizeof(void *);
}

/* The array a pinned VectorDocumentProcessor.PinnedArray holds. */
static unsigned char *pinned_bytes(const void *pinned, size_t *length)
{
    return array_bytes(pinned ? *(void *const *)pinned : NULL, length);
}

/* Fonts: there is no text to render; the font's bytes, or its file, only have to be there. */
int Lib_LoadFont(int style, const void *dataArg)
{
    size_t length;
    (void)style;
    return pinned_bytes(dataArg, &length) && length > 0 ? 0 : -1;
}

int Lib_LoadFontFromFile(int style, const void *fileNameArg)
{
    char *path = managed_string(fileNameArg);
    int result = Lib_LoadFontFromFile_CStr(path);
    (void)style;
    free(path);
    return result;
}

/* Markups on a markup page: a handle each, in the page's layer order. */
static int markup_index(MarkupPage *page, void *handle)
{
    for (int i = 0; page && i < page->count; i++)
        if (page->markups[i] == handle) return i;
    return -1;
}

int Lib_CreateMarkup(void *page, int markupType, void **handle)
{
    MarkupPage *p = page;
    int *markup = p ? malloc(sizeof(int)) : NULL;
    if (!markup) return -1;
    *markup = markupType;
    p->markups = realloc(p->markups, (size_t)(p->count + 1) * sizeof(int *));
    p->markups[p->count++] = markup;
    *handle = markup;
    return 0;
}

int Lib_UpdateMarkup(void *page, void *handle, const MarkupData *data)
{
    return data && markup_index(page, handle) >= 0 ? 0 : -1;
}

/* The markup moves to layer pos (beyond the last: the front). */
int Lib_ChangeMarkupOrder(void *page, void *handle, int pos)
{
    MarkupPage *p = page;
    int at = markup_index(p, handle);
    if (at < 0 || pos < 0) return -1;
    if (pos >= p->count) pos = p->count - 1;
    int *markup = p->markups[at];
    if (pos > at) memmove(p->markups + at, p->markups + at + 1, (size_t)(pos - at) * sizeof(int *));
    else memmove(p->markups + pos + 1, p->markups + pos, (size_t)(at - pos) * sizeof(int *));
    p->markups[pos] = markup;
    return 0;
}

int Lib_ClearMarkup(void *page, void *handle)
{
    MarkupPage *p = page;
    int at = markup_index(p, handle);
    if (at < 0) return -1;
    free(p->markups[at]);
    memmove(p->markups + at, p->markups + at + 1, (size_t)(p->count - at - 1) * sizeof(int *));
    p->count--;
    return 0;
}

/* The box a text markup's text needs: its lines as drawn (wrapped at the box's width less the margins), with the
   margins around them. */
int Lib_GetTextExtents(void *page, const MarkupData *m, float *width, float *height)
{
    char *utf8 = m ? array_string(m->textString) : NULL;
    (void)page;
    if (!utf8) return -1;
    char *text = to_latin1(utf8);
    free(utf8);
    float size = m->textSize, margin = m->textMargins, boxWidth = m->width - 2 * margin;
    Line lines[256];
    int maxLines = m->textWrap == 1 ? (int)(m->height / (size * LINE_HEIGHT) + 0.01f) : 0;
    int n = layout_lines(text, size, m->textStyle, m->textWrap != 0, boxWidth, maxLines > 0 ? maxLines : 0, lines, 256);
    float w = 0;
    for (int i = 0; i < n; i++)
    {
        float lw = text_width(text + lines[i].start, lines[i].length, size, m->textStyle);
        if (m->textTrim && lw > boxWidth) lw = boxWidth;
        if (lw > w) w = lw;
    }
    *width = w + 2 * margin;
    *height = n * size * LINE_HEIGHT + 2 * margin;
    free(text);
    return 0;
}

/* VectorDocumentProcessor.RenderToPngParams (sequential): the page, the view, the markups, the picture's and its
   preview's sizes, and the arrays the PNGs are written into. */
typedef struct
{
    void *page;
    int x, y;
    float zoom;
    int rotation;
    void *markups;
    int imageWidth, imageHeight, previewWidth, previewHeight;
    void *buffer, *previewBuffer;
} RenderToPngParams;

/* The PNG of w x h pixels sampled from src (see png_from_bgra) written into the managed array: 0 and its length, or
   -1 (length 0) when it does not fit. */
static int encode_into(void *array, const unsigned char *src, int srcW, int srcH, int w, int h, int *length)
{
    size_t capacity, n = 0;
    unsigned char *out = array_bytes(array, &capacity);
    unsigned char *png = w > 0 && h > 0 ? png_from_bgra(src, srcW, srcH, w, h, &n) : NULL;
    int fits = out && png && n <= capacity;
    if (fits) memcpy(out, png, n);
    free(png);
    *length = fits ? (int)n : 0;
    return fits ? 0 : -1;
}

/* A sheet's picture (the sheet stamps mode's screenshot) and its preview: white, nothing drawn. */
int Lib_RenderToPngWithPreview(RenderToPngParams *p, int *resultLength, int *resultPreviewLength)
{
    if (!p || !p->page) return -1;
    int image = encode_into(p->buffer, NULL, 0, 0, p->imageWidth, p->imageHeight, resultLength);
    int preview = encode_into(p->previewBuffer, NULL, 0, 0, p->previewWidth, p->previewHeight, resultPreviewLength);
    return image || preview ? -1 : 0;
}

/* The markups drawn over a picture of a legacy sheet's tiles (none drawn here); its RGBA pixels turned to BGRA when
   asked. */
int Lib_RenderMarkupsToBuffer(RenderToPngParams *p, float pageWidth, float pageHeight, int convertRGBA2BGRA)
{
    size_t length;
    unsigned char *pixels = p ? array_bytes(p->buffer, &length) : NULL;
    (void)pageWidth; (void)pageHeight;
    if (!pixels) return -1;
    size_t count = (size_t)p->imageWidth * p->imageHeight;
    for (size_t i = 0; convertRGBA2BGRA && i < count && 4 * i + 3 < length; i++)
    {
        unsigned char r = pixels[4 * i];
        pixels[4 * i] = pixels[4 * i + 2];
        pixels[4 * i + 2] = r;
    }
    return 0;
}

/* The picture's BGRA pixels in the buffer encoded there as PNG, and its preview (the picture scaled to the preview
   size) into the preview buffer. */
int Lib_MakePreviewAndEncodeToPNG(RenderToPngParams *p, int *resultLength, int *resultPreviewLength)
{
    size_t length;
    unsigned char *pixels = p ? array_bytes(p->buffer, &length) : NULL;
    if (!pixels || length < (size_t)p->imageWidth * p->imageHeight * 4) return -1;
    int preview = encode_into(p->previewBuffer, pixels, p->imageWidth, p->imageHeight, p->previewWidth, p->previewHeight, resultPreviewLength);
    int image = encode_into(p->buffer, pixels, p->imageWidth, p->imageHeight, p->imageWidth, p->imageHeight, resultLength);
    return image || preview ? -1 : 0;
}

/* A page's thumbnail and its preview for OCR, as Lib_RenderPreview_CStr's thumbnail of the page turned by rotation
   (quarter turns); 2 when a PNG cannot be written. */
int Lib_RenderPreviewAndOCR(void *pageHandle, int rotation, const void *thumbPathArg, const void *previewPathArg, const void *sheetNameArg)
{
    Page *page = pageHandle;
    (void)sheetNameArg;
    if (!page) return -1;
    Page turned = *page;
    if (rotation & 1) { turned.width = page->height; turned.height = page->width; }
    char *thumb = managed_string(thumbPathArg), *preview = managed_string(previewPathArg);
    int result = (thumb && Lib_RenderPreview_CStr(&turned, thumb) != 0) || (preview && Lib_RenderPreview_CStr(&turned, preview) != 0) ? 2 : 0;
    free(thumb);
    free(preview);
    return result;
}

/* A read page (its handle, else the document's page) imported into a new document at dstPageIdx: a page of its size
   (turned by rotation), nothing drawn on it. */
int Lib_ImportPage(void *handleDst, int dstPageIdx, void *handleSrcDoc, void *handleSrcPage, const void *srcPath, int srcPageIdx, int rotation, int *pageIdx)
{
    Document *src = handleSrcDoc;
    Page *page = handleSrcPage ? handleSrcPage : src && srcPageIdx >= 0 && srcPageIdx < src->count ? &src->pages[srcPageIdx] : NULL;
    void *created;
    (void)srcPath;
    if (!page || Lib_CreatePage(handleDst, dstPageIdx, rotation & 1 ? page->height : page->width,
                                rotation & 1 ? page->width : page->height, &created) != 0) return -1;
    *pageIdx = dstPageIdx;
    return 0;
}

/* The share GUI's forms: the paths as C strings. */
int Lib_ImportPage_CStr(void *handleDst, int dstPageIdx, void *handleSrcDoc, void *handleSrcPage, const char *srcPath, int srcPageIdx, int rotation, int *pageIdx)
{
    return Lib_ImportPage(handleDst, dstPageIdx, handleSrcDoc, handleSrcPage, srcPath, srcPageIdx, rotation, pageIdx);
}

int Lib_SaveDocument_CStr(void *handle, const char *fileName) { return save_document(handle, fileName); }

/* A tile's image placed on a legacy sheet's page: not drawn; the page and the image's bytes have to be there. */
int Lib_InsertImageIntoPage(void *pageHandle, float left, float top, float width, float height, const void *dataArg)
{
    size_t length;
    (void)left; (void)top; (void)width; (void)height;
    return pageHandle && pinned_bytes(dataArg, &length) && length > 0 ? 0 : -1;
}

/* The page's label into the pinned array (UTF-8 ending in 0; "" when the document labels none). */
int Lib_GetPageLabel(void *pageHandle, const void *labelArg)
{
    Page *page = pageHandle;
    size_t capacity;
    unsigned char *out = pinned_bytes(labelArg, &capacity);
    if (!page || !out || capacity == 0) return -1;
    size_t n = page->label ? strlen(page->label) : 0;
    if (n >= capacity) n = capacity - 1;
    memcpy(out, page->label ? page->label : "", n);
    out[n] = 0;
    return 0;
}

/* The page's text blocks joined by spaces, UTF-8. */
static char *page_text(const Page *page)
{
    Buffer b = {0};
    put(&b, "%s", "");
    for (int i = 0; i < page->blockCount; i++) put(&b, i ? " %s" : "%s", page->blocks[i].text);
    return b.data;
}

/* The page's text with its terminator into the pinned array; with none, the size it needs. */
int Lib_GetPageTextUtf8(void *pageHandle, const void *textArg, int *bufSize)
{
    if (!pageHandle) return -1;
    char *text = page_text(pageHandle);
    size_t length = strlen(text) + 1, capacity;
    unsigned char *out = pinned_bytes(textArg, &capacity);
    if (out)
    {
        size_t n = length < capacity ? length : capacity;
        if ((size_t)*bufSize < n) n = *bufSize;
        memcpy(out, text, n);
    }
    else
        *bufSize = (int)length;
    free(text);
    return 0;
}

typedef void (*TextBlockCallback)(TextBlock *block, void *ctx);

int EnumeratePageTextBlocks(void *pageHandle, TextBlockCallback callback, void *ctx)
{
    Page *page = pageHandle;
    if (!page || !callback) return -1;
    for (int i = 0; i < page->blockCount; i++) callback(&page->blocks[i], ctx);
    return 0;
}

/* The page's line segments: none are read. */
int Lib_DumpPageSegments(void *pageHandle, void *points, int *count)
{
    (void)points;
    if (!pageHandle) return -1;
    *count = 0;
    return 0;
}

/* A PDF string "(...)" from just past its "(": its bytes (escapes read) appended to out; where it ends. */
static const char *read_string(const char *s, const char *end, Buffer *out)
{
    for (int depth = 0; s < end; s++)
    {
        char c = *s;
        if (c == ')' && depth-- == 0) return s + 1;
        if (c == '(') depth++;
        if (c == '\\' && s + 1 < end)
        {
            c = *++s;
            if (c >= '0' && c <= '7')
            {
                int v = 0;
                for (int k = 0; k < 3 && s < end && *s >= '0' && *s <= '7'; k++) v = v * 8 + *s++ - '0';
                s--;
                c = (char)v;
            }
            else if (c == 'n') c = '\n';
            else if (c == 'r') c = '\r';
            else if (c == 't') c = '\t';
            else if (c == '\n' || c == '\r') continue;
        }
        put(out, "%c", c);
    }
    return end;
}

/* Latin-1 (the WinAnsi text of the standard fonts) as UTF-8. */
static char *latin1_to_utf8(const char *s, size_t n)
{
    char *out = malloc(2 * n + 1), *o = out;
    for (size_t i = 0; i < n; i++)
    {
        unsigned char c = (unsigned char)s[i];
        if (c < 0x80) *o++ = (char)c;
        else { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

/* The texts the page object [from, to) shows in its content stream (one "/Contents n 0 R", uncompressed): each string
   of Tj, TJ, ' and " where the text position (BT, Td, TD, T*, Tm) puts it, its height the font size (Tf). */
static void read_page_text(const char *text, const char *from, const char *to, Page *page)
{
    const char *p = strstr(from, "/Contents");
    int number;
    if (!p || p >= to || sscanf(p + 9, " %d 0 R", &number) != 1) return;
    char key[32];
    int keyLength = snprintf(key, sizeof key, "%d 0 obj", number);
    const char *obj = text;
    while ((obj = strstr(obj, key)) && obj > text && obj[-1] != '\n' && obj[-1] != '\r' && obj[-1] != ' ') obj += keyLength;
    const char *s = obj ? strstr(obj, "stream") : NULL, *end = s ? strstr(s, "endstream") : NULL;
    if (!end) return;
    s += 6;
    float num[6] = {0}, size = 12, x = 0, y = 0, lineX = 0, lineY = 0;
    Buffer shown = {0};
    while (s < end)
    {
        char c = *s;
        if (c == '(') { s = read_string(s + 1, end, &shown); continue; }
        if ((c >= '0' && c <= '9') || c == '-' || c == '+' || c == '.')
        {
            char *after;
            float v = strtof(s, &after);
            if (after == s) { s++; continue; }
            memmove(num, num + 1, 5 * sizeof(float));
            num[5] = v;
            s = after;
            continue;
        }
        if (c == '/') { for (s++; s < end && !strchr(" \t\r\n/[]()<>{}%", *s); s++); continue; }
        if (c == '%') { while (s < end && *s != '\n' && *s != '\r') s++; continue; }
        if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '\'' || c == '"')) { s++; continue; }
        const char *op = s;
        while (s < end && ((*s >= 'A' && *s <= 'Z') || (*s >= 'a' && *s <= 'z') || *s == '*' || *s == '\'' || *s == '"')) s++;
        size_t n = (size_t)(s - op);
        if (n == 2 && !strncmp(op, "BT", 2)) x = y = lineX = lineY = 0;
        else if (n == 2 && !strncmp(op, "Tf", 2)) size = num[5];
        else if (n == 2 && (!strncmp(op, "Td", 2) || !strncmp(op, "TD", 2))) { x = lineX += num[4]; y = lineY += num[5]; }
        else if (n == 2 && !strncmp(op, "Tm", 2)) { x = lineX = num[4]; y = lineY = num[5]; }
        else if ((n == 2 && !strncmp(op, "T*", 2)) || *op == '\'' || *op == '"') { x = lineX; y = lineY -= size * LINE_HEIGHT; }
        if (shown.length && ((n == 2 && (!strncmp(op, "Tj", 2) || !strncmp(op, "TJ", 2))) || *op == '\'' || *op == '"'))
        {
            float width = text_width(shown.data, (int)shown.length, size, 0);
            page->blocks = realloc(page->blocks, (size_t)(page->blockCount + 1) * sizeof(TextBlock));
            page->blocks[page->blockCount++] = (TextBlock){ latin1_to_utf8(shown.data, shown.length), x, y + size, x + width, y };
            x += width;
        }
        shown.length = 0;
    }
    free(shown.data);
}

/* A dictionary's value for the key name in [d, end): just past the name, or NULL. */
static const char *dict_value(const char *d, const char *end, const char *name)
{
    size_t n = strlen(name);
    for (const char *p = d; (p = strchr(p, '/')) && p < end; p++)
        if (!strncmp(p + 1, name, n) && !((p[1 + n] >= 'A' && p[1 + n] <= 'Z') || (p[1 + n] >= 'a' && p[1 + n] <= 'z')))
        {
            p += 1 + n;
            while (*p == ' ' || *p == '\r' || *p == '\n') p++;
            return p;
        }
    return NULL;
}

/* The pages' labels from the catalog's /PageLabels number tree (one /Nums array of direct dictionaries): from each
   range's first page, its prefix /P and its number in the style /S (D decimal, R/r roman, A/a letters) from /St. */
static void read_labels(const char *text, Page *pages, int count)
{
    const char *p = strstr(text, "/PageLabels"), *nums = p ? strstr(p, "/Nums") : NULL;
    const char *s = nums ? strchr(nums, '[') : NULL, *close = s ? strchr(s, ']') : NULL;
    while (s && close && ++s < close)
    {
        char *after;
        long first = strtol(s, &after, 10);
        const char *d = strstr(after, "<<"), *e = d ? strstr(d, ">>") : NULL, *v;
        if (after == s || !e || e > close) return;
        Buffer prefix = {0};
        put(&prefix, "%s", "");
        if ((v = dict_value(d, e, "P")) && *v == '(') read_string(v + 1, e, &prefix);
        char style = (v = dict_value(d, e, "S")) && *v == '/' ? v[1] : 0;
        long start = (v = dict_value(d, e, "St")) ? strtol(v, NULL, 10) : 1;
        for (long i = first; i >= 0 && i < count; i++)
        {
            Buffer label = {0};
            long number = start + i - first;
            put(&label, "%s", prefix.data);
            if (style == 'D') put(&label, "%ld", number);
            else if ((style == 'R' || style == 'r') && number > 0 && number < 4000)
            {
                static const char *const roman[] = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
                static const int values[] = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
                size_t from = label.length;
                for (int k = 0; k < 13; k++)
                    for (; number >= values[k]; number -= values[k]) put(&label, "%s", roman[k]);
                for (size_t k = from; style == 'r' && k < label.length; k++) label.data[k] += 'a' - 'A';
            }
            else if ((style == 'A' || style == 'a') && number > 0)
                for (long k = 0; k <= (number - 1) / 26; k++) put(&label, "%c", style + (int)((number - 1) % 26));
            free(pages[i].label);
            pages[i].label = latin1_to_utf8(label.data, label.length);
            free(label.data);
        }
        free(prefix.data);
        s = e + 1;
    }
}

/* ---- DWF 6 and DWFx: the pages of their zip packages ---- */

static unsigned long le(const unsigned char *p, int n)
{
    unsigned long v = 0;
    while (n--) v = v << 8 | p[n];
    return v;
}

/* The zip entry named name ('\\' taken as '/'), stored or deflated, its offsets counted from the file's start (as the
   DWF 6 package counts them past its header): its bytes ending in 0 (a new buffer), or NULL. */
static char *zip_entry(const unsigned char *file, size_t size, const char *name)
{
    const unsigned char *end = NULL, *p;
    for (size_t i = size < 22 ? 0 : size - 21; !end && i-- > 0;) if (le(file + i, 4) == 0x06054b50) end = file + i;
    if (!end || le(end + 16, 4) > size) return NULL;
    p = file + le(end + 16, 4);
    for (unsigned long n = le(end + 10, 2); n-- && p + 46 <= end && le(p, 4) == 0x02014b50; p += 46 + le(p + 28, 2) + le(p + 30, 2) + le(p + 32, 2))
    {
        size_t length = le(p + 28, 2), i = 0;
        for (; i < length && name[i] && (p[46 + i] == '\\' ? '/' : p[46 + i]) == (name[i] == '\\' ? '/' : name[i]); i++);
        if (i != length || name[i]) continue;
        const unsigned char *local = file + le(p + 42, 4), *data = local + 30 + le(local + 26, 2) + le(local + 28, 2);
        unsigned long packed = le(p + 20, 4), unpacked = le(p + 24, 4), method = le(p + 10, 2);
        if (data + packed > file + size) return NULL;
        char *out = malloc(unpacked + 1);
        z_stream z = {0};
        z.next_in = (Bytef *)data; z.avail_in = packed;
        z.next_out = (Bytef *)out; z.avail_out = unpacked;
        int read = method == 0 && packed == unpacked ? (memcpy(out, data, unpacked), 1)
            : method == 8 && inflateInit2(&z, -MAX_WBITS) == Z_OK && inflate(&z, Z_FINISH) == Z_STREAM_END;
        inflateEnd(&z);
        if (!read) { free(out); return NULL; }
        out[unpacked] = 0;
        return out;
    }
    return NULL;
}

/* Where the value of the tag's attribute name starts (within the tag), or NULL. */
static const char *xml_attr(const char *tag, const char *name)
{
    const char *end = strchr(tag, '>');
    size_t n = strlen(name);
    for (const char *p = tag; (p = strstr(p + 1, name)) && p < end; )
        if (strchr(" \t\r\n", p[-1]) && p[n] == '=' && (p[n + 1] == '"' || p[n + 1] == '\'')) return p + n + 2;
    return NULL;
}

/* The attribute's text with XML's five entities read (a new string), or NULL. */
static char *xml_text(const char *tag, const char *name)
{
    static const char *const entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    const char *v = xml_attr(tag, name);
    if (!v) return NULL;
    Buffer b = {0};
    put(&b, "%s", "");
    for (char quote = v[-1]; *v && *v != quote; v++)
    {
        int k = 0;
        while (k < 5 && strncmp(v, entities[k][0], strlen(entities[k][0]))) k++;
        put(&b, "%s", k < 5 ? entities[k][1] : (char[]){ *v, 0 });
        if (k < 5) v += strlen(entities[k][0]) - 1;
    }
    return b.data;
}

/* A text the page shows (UTF-8, a new string kept by the page), its baseline's left at x, y in points. */
static void add_text(Page *page, char *text, float x, float y, float size)
{
    float width = text_width(text, (int)strlen(text), size, 0);
    page->blocks = realloc(page->blocks, (size_t)(page->blockCount + 1) * sizeof(TextBlock));
    page->blocks[page->blockCount++] = (TextBlock){ text, x, y + size, x + width, y };
}

static void add_page(Document *doc, Page page)
{
    doc->pages = realloc(doc->pages, sizeof(Page) * (doc->count + 1));
    doc->pages[doc->count++] = page;
}

/* The part a reference names from the part base: absolute ("/..."), or from base's folder. */
static char *part_name(const char *base, const char *ref)
{
    const char *slash = *ref == '/' ? NULL : strrchr(base, '/');
    size_t n = slash ? (size_t)(slash - base + 1) : 0;
    char *name = malloc(n + strlen(ref) + 1);
    memcpy(name, base, n);
    strcpy(name + n, ref + (*ref == '/'));
    return name;
}

/* Each part that the attribute of an element tag (e.g. "<PageContent") in xml names (from the part base) read by
   read. */
static void each_part(const unsigned char *file, size_t size, const char *xml, const char *base, const char *tag, const char *attr,
                      void (*read)(const unsigned char *, size_t, const char *, const char *, Document *), Document *doc)
{
    for (const char *t = xml; t && (t = strstr(t, tag)); t++)
    {
        char *ref = xml_text(t, attr), *name = ref ? part_name(base, ref) : NULL, *part = name ? zip_entry(file, size, name) : NULL;
        if (part) read(file, size, name, part, doc);
        free(ref);
        free(name);
        free(part);
    }
}

/* A FixedPage: its size (1/96 inch) in points, each Glyphs' UnicodeString at its origin (y down from the top). */
static void read_fixed_page(const unsigned char *file, size_t size, const char *name, const char *xml, Document *doc)
{
    const char *fixed = strstr(xml, "<FixedPage"), *v;
    (void)file; (void)size; (void)name;
    if (!fixed) return;
    Page page = { (v = xml_attr(fixed, "Width")) ? strtof(v, NULL) * 0.75f : 0, (v = xml_attr(fixed, "Height")) ? strtof(v, NULL) * 0.75f : 0, NULL, 0, NULL };
    for (const char *g = fixed; (g = strstr(g + 1, "<Glyphs")); )
    {
        char *text = xml_text(g, "UnicodeString");
        float x = (v = xml_attr(g, "OriginX")) ? strtof(v, NULL) : 0, y = (v = xml_attr(g, "OriginY")) ? strtof(v, NULL) : 0;
        float em = (v = xml_attr(g, "FontRenderingEmSize")) ? strtof(v, NULL) : 16;
        if (text) add_text(&page, text, x * 0.75f, page.height - y * 0.75f, em * 0.75f);
    }
    add_page(doc, page);
}

static void read_fixed_document(const unsigned char *file, size_t size, const char *name, const char *xml, Document *doc)
{
    each_part(file, size, xml, name, "<PageContent", "Source", read_fixed_page, doc);
}

/* A part the package's relationships name: its pages when it is the fixed document sequence. */
static void read_fixed_sequence(const unsigned char *file, size_t size, const char *name, const char *xml, Document *doc)
{
    if (strstr(xml, "<FixedDocumentSequence")) each_part(file, size, xml, name, "<DocumentReference", "Source", read_fixed_document, doc);
}

/* A resource the DWF manifest names: a page when it is an ePlot section's descriptor, its paper's size (mm or in) in
   points, with the texts of its W2D stream's Text opcodes, "(Text x,y 'text')", placed by the stream's transform to
   the paper's units (size 12). */
static void read_eplot_page(const unsigned char *file, size_t size, const char *name, const char *xml, Document *doc)
{
    const char *paper = strstr(xml, "<ePlot:Paper"), *v, *graphics = strstr(xml, "<ePlot:GraphicResource");
    (void)name;
    if (!paper) return;
    float k = (v = xml_attr(paper, "units")) && !strncmp(v, "in", 2) ? 72 : 72 / 25.4f;
    Page page = { (v = xml_attr(paper, "width")) ? strtof(v, NULL) * k : 0, (v = xml_attr(paper, "height")) ? strtof(v, NULL) * k : 0, NULL, 0, NULL };
    char *href = graphics ? xml_text(graphics, "href") : NULL, *w2d = href ? zip_entry(file, size, href) : NULL;
    float scale = graphics && (v = xml_attr(graphics, "transform")) ? strtof(v, NULL) * k : 1;
    for (const char *t = w2d; t && !strncmp(w2d, "(W2D V", 6) && (t = strstr(t, "(Text ")); t++)
    {
        float x, y;
        const char *q = strpbrk(t + 6, "'\""), *end = q ? strchr(q + 1, *q) : NULL;
        if (sscanf(t + 6, "%f,%f", &x, &y) != 2 || !end) continue;
        char *text = malloc((size_t)(end - q));
        memcpy(text, q + 1, (size_t)(end - q - 1));
        text[end - q - 1] = 0;
        add_text(&page, text, x * scale, y * scale, 12);
    }
    free(href);
    free(w2d);
    add_page(doc, page);
}

/* A DWF 6 package (the resources its manifest names) or a DWFx one (the parts its relationships name); takes the
   file's bytes. */
static Document *read_package(char *file, size_t size, int *code)
{
    const unsigned char *bytes = (const unsigned char *)file;
    Document *doc = calloc(1, sizeof(Document));
    doc->type = *file == '(' ? DOC_DWF : DOC_DWFX;
    char *xml = zip_entry(bytes, size, doc->type == DOC_DWF ? "manifest.xml" : "_rels/.rels");
    if (doc->type == DOC_DWF) each_part(bytes, size, xml, "", "<dwf:Resource ", "href", read_eplot_page, doc);
    else each_part(bytes, size, xml, "", "<Relationship ", "Target", read_fixed_sequence, doc);
    free(xml);
    free(file);
    *code = OPEN_UNKNOWN_FILE_TYPE;
    if (doc->count == 0) { free(doc); return NULL; }
    *code = OPEN_SUCCESS;
    return doc;
}
