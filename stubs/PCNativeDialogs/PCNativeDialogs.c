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
