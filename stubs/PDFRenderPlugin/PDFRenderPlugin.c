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

static Document *parse(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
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
    return doc;
}

/* 0 and the document's handle and page count; -1 when the file is missing or not a PDF with pages. */
int Lib_Parse_CStr(const char *path, void **handle, int *pagesCount, int *docType)
{
    Document *doc = path ? parse(path) : NULL;
    if (!doc) { log_text(1, "Lib_Parse: not a readable PDF"); return -1; }
    *handle = doc;
    if (pagesCount) *pagesCount = doc->count;
    if (docType) *docType = 0; /* PDF */
    return 0;
}

int Lib_Parse(const char *path, void **handle, int *pagesCount, int *docType)
{
    return Lib_Parse_CStr(path, handle, pagesCount, docType);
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
