/* Stand-in for the native Spaceware plugin the viewer (044, InputSpaceWare.cs) calls for a six-axis 3D mouse: a
 * device, not rebuilt. No 3D mouse is attached here: it does not exist, has no events, and its motion reads as zero;
 * the log callbacks are kept and told so on Init. */

typedef void (*LogCallback)(const char *message);
static LogCallback log_callback;

void SpaceWare_SetLogCallback(LogCallback callback) { log_callback = callback; }
void SpaceWare_SetErrorCallback(LogCallback callback) { (void)callback; }
void SpaceWare_Init(void *hWnd, const char *applicationId)
{
    (void)hWnd; (void)applicationId;
    if (log_callback) log_callback("no 3D mouse attached");
}
int SpaceWare_Exist(void) { return 0; }
int SpaceWare_DoesEventPresent(void) { return 0; }
void SpaceWare_Get(float *mx, float *my, float *mz, float *rx, float *ry, float *rz, int *buttons)
{
    *mx = *my = *mz = *rx = *ry = *rz = 0; *buttons = 0;
}
void SpaceWare_ShowPropertyDialog(void) {}
void SpaceWare_ResetCache(void) {}
void SpaceWare_SetSensitivity(float sensitivity) { (void)sensitivity; }
void SpaceWare_Close(void) { log_callback = 0; }
