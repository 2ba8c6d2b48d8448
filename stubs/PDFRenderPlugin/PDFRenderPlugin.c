/* Stand-in for PDFRenderPlugin.dll, the native PDF/DWF renderer the Tekla plug-in (012, Sheets.cs) asks for the
 * page size of a printed sheet, and the viewer (047) renders with. Only the document part is here: a PDF is read
 * (uncompressed page objects, as the DPMPrinterCommand stand-in writes them), its pages' MediaBox sizes in points
 * are given back; pages have no viewports; nothing is rendered. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { float width, height; } Page;
typedef struct { int count; Page *pages; } Document;

typedef int (*GetClockTick)(void);
typedef int (*ConvertRTL)(void *src, int *len);
typedef void (*LogFunc)(int error, const char *text);

static LogFunc log_func;

static void log_text(int error, const char *text) { if (log_func) log_func(error, text); }

int Lib_Init(int previewWidth, int previewHeight, GetClockTick clock, ConvertRTL rtl, LogFunc log)
{
    (void)previewWidth; (void)previewHeight; (void)clock; (void)rtl;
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

/* The viewer's open codes (VectorDocumentProcessor.OpenResultCode) and document types (its DocumentType). */
enum { OPEN_SUCCESS = 0, OPEN_ERROR_WHILE_OPEN_FILE = 2, OPEN_UNKNOWN_FILE_TYPE = 5 };
enum { DOC_PDF = 1 };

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
    for (size_t i = 0; i < got; i++) if (!text[i]) text[i] = ' ';
    if (strncmp(text, "%PDF-", 5) != 0) { free(text); return NULL; }

    Page inherited = { 612, 792 };  /* a Pages node's MediaBox, else US Letter */
    Document *doc = calloc(1, sizeof(Document));
    for (const char *p = text; (p = strstr(p, "/Type")); p += 5) {
        const char *start = p, *end = strstr(p, "endobj");
        if (!end) end = text + got;
        while (start > text && strncmp(start, "obj", 3) != 0) start--;
        int type = page_type(p);
        if (type == 2) media_box(start, end, &inherited);
        if (type != 1) continue;
        Page page = inherited;
        media_box(start, end, &page);
        doc->pages = realloc(doc->pages, sizeof(Page) * (doc->count + 1));
        doc->pages[doc->count++] = page;
    }
    free(text);
    if (doc->count == 0) { free(doc); return NULL; }
    *code = OPEN_SUCCESS;
    return doc;
}

/* 0 and the document's handle and page count; -1 when the file is missing or not a PDF with pages. */
int Lib_Parse_CStr(const char *path, void **handle, int *pagesCount, int *docType)
{
    int code;
    Document *doc = path ? parse(path, &code) : NULL;
    if (!doc) { log_text(1, "Lib_Parse: not a readable PDF"); return -1; }
    *handle = doc;
    if (pagesCount) *pagesCount = doc->count;
    if (docType) *docType = 0; /* PDF */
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
    if (!doc) { log_text(1, "Lib_Parse: not a readable PDF"); return code; }
    *handle = doc;
    if (pagesCount) *pagesCount = doc->count;
    if (docType) *docType = DOC_PDF;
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
    free(doc->pages);
    free(doc);
    return 0;
}

/* The render-thread callback the engine would call for GL.IssuePluginEvent: there is no GPU renderer here. */
void *GetRenderEventFunc(void) { return NULL; }

/* A markup page: the layer of markups drawn over a document page of the given width/height ratio. */
typedef struct { float ratio; } MarkupPage;

int Lib_CreateMarkupPage(float ratio, void **page)
{
    MarkupPage *p = calloc(1, sizeof(MarkupPage));
    if (!p) return -1;
    p->ratio = ratio;
    *page = p;
    return 0;
}

int Lib_DestroyMarkupPage(void *page) { if (!page) return -1; free(page); return 0; }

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
