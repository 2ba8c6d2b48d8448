// Written from its caller (019's NotifierClient): the scheduler service's names of the device calls
// (list, update, add), which are RevisionControl's FetchDevices / EditDevice / CreateDevice.
using System.Collections.Generic;
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        public static Task<(ResultInfo, List<Device>)> RequestDevicesListAsync(Context ctx) => FetchDevices(ctx);
        public static Task<(ResultInfo, Device)> RequestDeviceUpdateAsync(Context ctx, Device device) => EditDevice(device, ctx);
        public static Task<(ResultInfo, Device)> RequestDeviceAddAsync(Context ctx, Device device) => CreateDevice(device, ctx);
    }
}
