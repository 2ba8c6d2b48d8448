// Written for the build: the device requests the scheduler GUI (034's TopBarViewModel and GlobalSettingsViewModel)
// makes to register this computer on the server and rename it; no file of the tree declares them. They are the
// Request...Async forms (context first) of FetchDevices, CreateDevice and EditDevice (RevisionControl.2.2).
using System.Collections.Generic;
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        public static Task<(ResultInfo, List<Device>)> RequestDevicesListAsync(Context ctx) => FetchDevices(ctx);

        public static Task<(ResultInfo, Device)> RequestDeviceAddAsync(Context ctx, Device device) => CreateDevice(device, ctx);

        public static Task<(ResultInfo, Device)> RequestDeviceUpdateAsync(Context ctx, Device device) => EditDevice(device, ctx);
    }
}
