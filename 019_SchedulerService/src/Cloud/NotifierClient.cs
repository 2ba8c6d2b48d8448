/*
 * Holds the notifier connection back until this device is registered in revision control with the
 * current time zone. Update lets the base client run only once the state is Ok. From Init, with a
 * logged-in user and web connected, it moves to Check and starts a background loop that retries
 * SetupDevice with growing delays. SetupDevice looks up the device by the global id, then updates
 * its time zone if it differs or adds the device if absent, and sets Ok on success. Time zone
 * changes rerun SetupDevice, and connection events take or cancel a host-connection lock.
 */
using Scheduler.Library.Wrappers;

namespace Scheduler.Service.Cloud;

using vim;
using ralveto;
using amazon;
using amazon.lib;
using static ralveto.Utils;
using AppOp = vim.AppOp;
using Web = amazon.lib.Web;

public class NotifierClient : amazon.lib.Notifier.NetworkBaseClient
{
    /// <summary>
    /// In the shown code the state only moves forward: Update sets Check, and SetupDevice sets Ok.
    /// </summary>
    private enum DeviceState { Init, Check, Ok }
    private DeviceState _deviceState;
    private ProgressAsyncInterface? _webShareOnlineConnectionLockProgress;

    public event Action<bool>? OnNotifierReady;

    protected override bool IsConnectionEnable => _deviceState == DeviceState.Ok;

    public override void OnStateChanged(amazon.lib.Notifier.ClientState from,
        amazon.lib.Notifier.ClientState to)
    {
        base.OnStateChanged(from, to);
        // Readiness is raised as true on entering InMultipleLogOut and as false on leaving it.
        // Transitions that don't touch that state raise nothing.
        if (from == amazon.lib.Notifier.ClientState.InMultipleLogOut ||
            to == amazon.lib.Notifier.ClientState.InMultipleLogOut)
        {
            OnNotifierReady?.Invoke(to == amazon.lib.Notifier.ClientState.InMultipleLogOut);
        }
    }

    public bool IsNotifierReady() =>
        _deviceState == DeviceState.Ok && State == amazon.lib.Notifier.ClientState.InMultipleLogOut;

    public NotifierClient()
    {
        // Общий RPC клиента сервиса держит лок соединения с Notifier'ом.
        amazon.lib.Notifier.NetworkBaseClient.Instance.OnConnectEstablished += () =>
            {
                // The handle is kept so that OnConnectLost can cancel it. It stays null when
                // appMaster or appShare is missing.
                _webShareOnlineConnectionLockProgress = DorviLin.ServiceClient.Singleton.appMaster?.appShare?.rpc
                    .requestLock("rpcLockHostConnection", (byte[]?)null, _ => {});
            };
        amazon.lib.Notifier.NetworkBaseClient.Instance.OnConnectLost += () =>
            {
                if (_webShareOnlineConnectionLockProgress is not null)
                {
                    _webShareOnlineConnectionLockProgress.CancelRequest();
                    _webShareOnlineConnectionLockProgress = null;
                }
            };

        // The task is not awaited, and unlike DeviceCheck this path does not retry on failure.
        TimeZoneHelper.Instance.TimeZoneChanged += () => { SetupDevice(AppOp.ResourceGuard.App.NewContext("TimeZoneChanged")).ConfigureAwait(false); };
    }

    public override void Update()
    {
        if (IsConnectionEnable)
        {
            base.Update();
            return;
        }

        // Only Init starts a check. While in Check, Update neither calls the base client nor
        // starts another loop, so only one check loop runs at a time.
        if ((_deviceState == DeviceState.Init) && UserInfo.IsLogin && Web.IsConnected == true)
        {
#pragma warning disable 4014
            _deviceState = DeviceState.Check;

            Task.Run(DeviceCheck);
#pragma warning restore 4014
        }
    }

    private Task DeviceCheck() =>
        AppOp.Exec.App("DeviceCheck", DeviceCheckImplement, RevisionControl.ProcessAsyncExceptionInfo);

    private async Task<ResultInfo> DeviceCheckImplement(AppOp.Context ctx)
    {
        var initDelay = TimeSpan.FromSeconds(3);
        var delay = initDelay;
        var maxDelay = TimeSpan.FromHours(2);

        while (!ctx.CancellationToken.IsCancellationRequested)
        {
            if (UserInfo.IsLogin && Web.IsConnected == true && await SetupDevice(ctx))
            {
                // Settings are done, break until the next Notifier reconnection
                break;
            }

            // Cancellation during the wait makes Task.Delay throw instead of leaving the loop
            // normally.
            await Task.Delay(delay, ctx.CancellationToken);

            // Increase the delay time after each attempt and limit it at 2 hours
            delay = TimeSpan.FromTicks(delay.Ticks * 2);
            // The waits run 3 s, 6 s, 12 s and on up to 6144 s. The next doubling, 12288 s, is
            // capped, so every later wait is 7200 s.
            if (delay > maxDelay)
                delay = maxDelay;
        }

        return ResultInfo.Ok;
    }

    private async Task<bool> SetupDevice(AppOp.Context ctx)
    {
        var currentIanaId = TimeZoneHelper.Instance.GetCurrentIanaId();

        var deviceId = GlobalConfig.DeviceId;
        var (resultInfo, devicesList) = await RevisionControl.RequestDevicesListAsync(ctx);
        if (!resultInfo.IsOk)
        {
            Log.Write($"RequestDevicesListAsync result: {resultInfo}");
            return false;
        }

        var device = devicesList.Find(dev => dev.deviceId == deviceId);
        if (device != null)
        {
            // String.Equals is ordinal and case-sensitive, and two nulls count as equal.
            if (String.Equals(device.timezone, currentIanaId)) {
                _deviceState = DeviceState.Ok;
                return true; // Device is already set
            }

            // The fetched device object is changed in place and then sent back as the update.
            device.timezone = currentIanaId;
            var (resultInfoUpdate, _) = await RevisionControl.RequestDeviceUpdateAsync(ctx, device);
            if (resultInfoUpdate.IsOk)
            {
                _deviceState = DeviceState.Ok;
                return true;
            }
            Log.Write($"RequestDeviceUpdateAsync result: {resultInfoUpdate}");
            return false;
        }

        // Device is not registered, so register it
        var deviceName = "Unknown";
        try
        {
            // If MachineName throws, the name stays "Unknown" and registration still goes ahead.
            deviceName = Environment.MachineName;
        }
        catch { }
        
        device = new RevisionControl.Device
        {
            deviceId = deviceId,
            name = deviceName,
            timezone = currentIanaId
        };
        var (resultInfoAdd, _) = await RevisionControl.RequestDeviceAddAsync(ctx, device);
        if (resultInfoAdd.IsOk)
        {
            _deviceState = DeviceState.Ok;
            return true;
        }
        Log.Write($"RequestDeviceAddAsync result: {resultInfoAdd}");
        return false;
    }
}
