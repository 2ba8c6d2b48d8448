/* Stand-in for PCNativeDialogs.dll, the viewer's (047, NativeDialogs.cs) native Windows file dialogs. There is no
 * window to show a dialog in: the save dialog is answered at once with the folder the user saves into, given to the
 * process as PCNATIVEDIALOGS_SAVE_FOLDER, and the name it proposes (the default extension added when missing);
 * with no folder given the user cancels. Paths go back as UTF-16, as the dialog's callback takes them. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef void (*ItemSaveSelected)(int state, const uint16_t *path);

static size_t wlen(const uint16_t *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* UTF-8 (BMP) to UTF-16, appended at out[*n]. */
static void append_utf8(uint16_t *out, size_t *n, const char *s)
{
    for (const unsigned char *p = (const unsigned char *)s; *p; p++)
    {
        if (*p < 0x80) out[(*n)++] = *p;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { out[(*n)++] = (uint16_t)(((*p & 0x1F) << 6) | (p[1] & 0x3F)); p++; }
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2]) { out[(*n)++] = (uint16_t)(((*p & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)); p += 2; }
    }
}

void _openSaveFileDialog(ItemSaveSelected callback, const uint16_t *tempName, const uint16_t *filter,
                         const uint16_t *defaultExtension, void *parentWindow)
{
    (void)filter; (void)parentWindow;
    const char *folder = getenv("PCNATIVEDIALOGS_SAVE_FOLDER");
    if (!folder || !*folder) { callback(0, NULL); return; }
    size_t nameLen = wlen(tempName), extLen = wlen(defaultExtension), n = 0;
    uint16_t *path = calloc(strlen(folder) + nameLen + extLen + 4, sizeof(uint16_t));
    append_utf8(path, &n, folder);
    if (n && path[n - 1] != '/') path[n++] = '/';
    memcpy(path + n, tempName, nameLen * sizeof(uint16_t));
    n += nameLen;
    int hasExt = extLen && nameLen > extLen && tempName[nameLen - extLen - 1] == '.' &&
                 !memcmp(tempName + nameLen - extLen, defaultExtension, extLen * sizeof(uint16_t));
    if (extLen && !hasExt)
    {
        path[n++] = '.';
        memcpy(path + n, defaultExtension, extLen * sizeof(uint16_t));
        n += extLen;
    }
    callback(1, path);
    free(path);
}

/* The video save dialog (NativeDialogs.ShowSaveVideoDialog): the path answered as the save dialog's above (the
 * extension asked added), with the quality proposed (quality[selectedQualityID]) kept; cancelled with neither. */
typedef void (*VideoSelected)(int state, const uint16_t *path, const uint16_t *quality);
static VideoSelected videoSelected;
static const uint16_t *videoQuality;

static void video_path_selected(int state, const uint16_t *path) { videoSelected(state, path, state ? videoQuality : NULL); }

void _openSaveVideoDialog(VideoSelected callback, const uint16_t *tempName, const uint16_t *filter, int selectedQualityID,
                          void *parentWindow, const uint16_t *selectedExtension, const uint16_t **quality,
                          int qualityCount, const uint16_t **localizations)
{
    (void)localizations;
    videoSelected = callback;
    videoQuality = selectedQualityID >= 0 && selectedQualityID < qualityCount ? quality[selectedQualityID] : NULL;
    _openSaveFileDialog(video_path_selected, tempName, filter, selectedExtension, parentWindow);
}

/* The viewer's other dialogs, answered at once as the save dialog is. A save dialog (PC_ShowSaveFileDialog, the issue
 * export's, the IFC export's, the export to a standalone viewer's) answers with the folder given as
 * PCNATIVEDIALOGS_SAVE_FOLDER and the proposed name with the extension of the file type chosen: the one of the dialog's
 * filter ("desc|*.ext|...||") named by PCNATIVEDIALOGS_SAVE_TYPE, else the dialog's default; with the chosen type's
 * index and, as the dialog opened with them, the BCF version, the federated flag, the issues exported. A folder dialog
 * answers with that folder; the open dialog with the files given as PCNATIVEDIALOGS_OPEN_FILES (':' between them, the
 * first alone when one is asked for); the colour picker with the colour given as PCNATIVEDIALOGS_COLOR (RRGGBB),
 * opaque, as r + (g << 8) + (b << 16) + (a << 24). With nothing given the user cancels; the log callback is told. */
typedef void (*LogCallback)(const uint16_t *message);
typedef void (*FileSelected)(int approved, const uint16_t *path, uint32_t index);
typedef void (*ExportIssuesSelected)(int approved, const uint16_t *path, uint32_t index, uint32_t version);
typedef void (*IfcSelected)(int approved, const uint16_t *path, uint32_t index, int federated);
typedef void (*ExportToExeSelected)(int state, const uint16_t *path, int exportIssues);
typedef void (*FolderSelected)(int state, const uint16_t *path);
typedef void (*FilesSelected)(int count, const uint16_t **paths, int state);
typedef void (*ColorSelected)(int approved, int color);

static LogCallback log_callback;

static int lower(int c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

void SetLogCallback(LogCallback callback) { log_callback = callback; }

/* The setting given to the process; the log callback told when the user cancels for want of it. */
static const char *given(const char *name)
{
    const char *value = getenv(name);
    if (value && *value) return value;
    if (log_callback)
    {
        uint16_t message[128];
        size_t n = 0;
        append_utf8(message, &n, "PCNativeDialogs: cancelled, no ");
        append_utf8(message, &n, name);
        message[n] = 0;
        log_callback(message);
    }
    return NULL;
}

static uint16_t *utf16(const char *s)
{
    size_t n = 0;
    uint16_t *out = calloc(strlen(s) + 1, sizeof(uint16_t));
    append_utf8(out, &n, s);
    return out;
}

/* Field i of a '|'-separated filter, its length in *len. */
static const uint16_t *filter_field(const uint16_t *filter, int i, size_t *len)
{
    for (const uint16_t *p = filter; p && *p; i--)
    {
        const uint16_t *end = p;
        while (*end && *end != '|') end++;
        if (end == p) break; /* the closing "||" */
        if (i == 0) { *len = (size_t)(end - p); return p; }
        p = *end ? end + 1 : end;
    }
    return NULL;
}

/* The extension of file type i (its pattern's first "*.ext"), or NULL. */
static const uint16_t *filter_ext(const uint16_t *filter, uint32_t i, size_t *len)
{
    size_t n = 0;
    const uint16_t *pattern = filter_field(filter, (int)(2 * i + 1), &n);
    if (!pattern || n < 3 || pattern[0] != '*' || pattern[1] != '.') return NULL;
    *len = 0;
    while (*len < n - 2 && pattern[2 + *len] != ';') (*len)++;
    return pattern + 2;
}

/* The index of the file type PCNATIVEDIALOGS_SAVE_TYPE names, else the default. */
static uint32_t chosen_type(const uint16_t *filter, uint32_t index)
{
    const char *type = getenv("PCNATIVEDIALOGS_SAVE_TYPE");
    size_t len;
    const uint16_t *ext;
    for (uint32_t i = 0; type && (ext = filter_ext(filter, i, &len)); i++)
    {
        size_t k = 0;
        while (k < len && type[k] && lower(type[k]) == lower(ext[k])) k++;
        if (k == len && !type[k]) return i;
    }
    return index;
}

/* folder/name, the extension added when the name does not end with it; NULL when no folder is given. */
static uint16_t *save_path(const uint16_t *name, const uint16_t *ext, size_t extLen)
{
    const char *folder = given("PCNATIVEDIALOGS_SAVE_FOLDER");
    if (!folder) return NULL;
    size_t nameLen = wlen(name), n = 0;
    uint16_t *path = calloc(strlen(folder) + nameLen + extLen + 4, sizeof(uint16_t));
    append_utf8(path, &n, folder);
    if (n && path[n - 1] != '/') path[n++] = '/';
    memcpy(path + n, name, nameLen * sizeof(uint16_t));
    n += nameLen;
    if (extLen && !(nameLen > extLen && name[nameLen - extLen - 1] == '.' && !memcmp(name + nameLen - extLen, ext, extLen * sizeof(uint16_t))))
    {
        path[n++] = '.';
        memcpy(path + n, ext, extLen * sizeof(uint16_t));
    }
    return path;
}

static uint16_t *typed_save_path(const uint16_t *name, const uint16_t *filter, uint32_t *index)
{
    size_t len = 0;
    *index = chosen_type(filter, *index);
    const uint16_t *ext = filter_ext(filter, *index, &len);
    return save_path(name, ext, ext ? len : 0);
}

void PC_ShowSaveFileDialog(FileSelected callback, const uint16_t *title, const uint16_t *defaultFileName,
                           const uint16_t *filter, uint32_t defaultFilterIndex, void *parentWindow)
{
    (void)title; (void)parentWindow;
    uint16_t *path = typed_save_path(defaultFileName, filter, &defaultFilterIndex);
    callback(path != NULL, path, defaultFilterIndex);
    free(path);
}

void PC_ShowExportIssuesDialog(ExportIssuesSelected callback, const uint16_t *title, const uint16_t *defaultFileName,
                               const uint16_t *filter, uint32_t defaultFilterIndex, uint32_t versionIndex,
                               void *parentWindow, const uint16_t **localizations)
{
    (void)title; (void)parentWindow; (void)localizations;
    uint16_t *path = typed_save_path(defaultFileName, filter, &defaultFilterIndex);
    callback(path != NULL, path, defaultFilterIndex, versionIndex);
    free(path);
}

void PC_ShowSaveIfcDialog(IfcSelected callback, const uint16_t *title, const uint16_t *defaultFileName,
                          uint32_t defaultFilterIndex, int defaultIsFederated, void *parentWindow,
                          const uint16_t **localizations)
{
    (void)title; (void)parentWindow; (void)localizations;
    static const uint16_t ifc[] = { 'i', 'f', 'c' };
    uint16_t *path = save_path(defaultFileName, ifc, 3);
    callback(path != NULL, path, defaultFilterIndex, defaultIsFederated);
    free(path);
}

void _openExportToExeDialog(ExportToExeSelected callback, const uint16_t *tempName, const uint16_t *filter,
                            int exportIssuesPicked, void *parentWindow, const uint16_t *selectedExtension,
                            const uint16_t **localizations)
{
    (void)filter; (void)parentWindow; (void)localizations;
    uint16_t *path = save_path(tempName, selectedExtension, wlen(selectedExtension));
    callback(path != NULL, path, exportIssuesPicked);
    free(path);
}

void _openSelectFolderDialog(FolderSelected callback, void *parentWindow, const uint16_t *defaultFolder)
{
    (void)parentWindow; (void)defaultFolder;
    const char *folder = given("PCNATIVEDIALOGS_SAVE_FOLDER");
    uint16_t *path = folder ? utf16(folder) : NULL;
    callback(path != NULL, path);
    free(path);
}

void _openSelectMacAppFolderDialog(ExportToExeSelected callback, void *parentWindow, const uint16_t *defaultFolder,
                                   int exportIssues)
{
    (void)parentWindow; (void)defaultFolder;
    const char *folder = given("PCNATIVEDIALOGS_SAVE_FOLDER");
    uint16_t *path = folder ? utf16(folder) : NULL;
    callback(path != NULL, path, exportIssues);
    free(path);
}

void _openSelectFileDialog(FilesSelected callback, const uint16_t *filePath, const uint16_t **filterNames,
                           const uint16_t **filterValues, int filterCount, int allowMultiSelect, void *parentWindow)
{
    (void)filePath; (void)filterNames; (void)filterValues; (void)filterCount; (void)parentWindow;
    const char *files = given("PCNATIVEDIALOGS_OPEN_FILES");
    if (!files) { callback(0, NULL, 0); return; }
    char *list = strdup(files), *save = NULL;
    const uint16_t *paths[64];
    int count = 0;
    for (char *f = strtok_r(list, ":", &save); f && count < 64 && (allowMultiSelect || count < 1); f = strtok_r(NULL, ":", &save))
        paths[count++] = utf16(f);
    callback(count, paths, count > 0);
    while (count > 0) free((void *)paths[--count]);
    free(list);
}

void _openSystemColorPicker(ColorSelected callback, void *parentWindow)
{
    (void)parentWindow;
    const char *color = given("PCNATIVEDIALOGS_COLOR");
    unsigned long rgb = color ? strtoul(color[0] == '#' ? color + 1 : color, NULL, 16) : 0;
    callback(color != NULL, color ? (int)(((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16) | 0xFF000000u) : 0);
}
