/*
 * Passes notifier events on to the registered cloud listeners. The constructor subscribes to the
 * notifier's readiness and scheduler-operation events. Readiness is handed to every listener as
 * is. A scheduler operation is dropped unless its device id matches the global device id;
 * otherwise its code is mapped to a task-definition or task-run change callback. Each listener
 * call is wrapped, so a failing listener is logged and the others still run. Listeners live in a
 * HashSet, so registering the same instance twice still gets it called once.
 */
using amazon.lib;
using Notifier.protocol;
using Scheduler.Library.Cloud;

namespace Scheduler.Service.Cloud;

public class CloudObserver : ICloudObserver
{
    private readonly CloudClient _cloudClient;
    private readonly NotifierClient _notifierClient;
    private readonly HashSet<ICloudListener> _cloudListeners = [];

    public CloudObserver(NotifierClient notifierClient, CloudClient cloudClient)
    {
        _notifierClient = notifierClient;
        _cloudClient = cloudClient;

        _notifierClient.OnNotifierReady += ready =>
        {
            foreach (var cl in _cloudListeners)
            {
                try
                {
                    cl.OnNotifierReady(ready);
                }
                catch (Exception e)
                {
                    Log.Write($"Error {cl.GetType().Name} in OnNotifierReady: {e}");
                }
            }
        };

        _notifierClient.OnSchedulerOperation += OnSchedulerOperation;
    }

    public void RegisterListener(ICloudListener listener)
    {
        _cloudListeners.Add(listener);
    }

    private void OnSchedulerOperation(SchedulerOperation op)
    {
        if (op.deviceId != ralveto.Utils.GlobalConfig.DeviceId) return; // Not meant to run here

        // With no listeners the loop below would do nothing anyway, so this return only skips it.
        if (!_cloudListeners.Any())
            return;

        foreach (var listener in _cloudListeners)
        {
            try
            {
                OnSchedulerOperation(op, listener);
            }
            catch (Exception exception)
            {
                Log.Write($"Error {listener.GetType().Name} in OnSchedulerOperation: {exception}");
            }
        }
    }

    private void OnSchedulerOperation(SchedulerOperation op, ICloudListener listener)
    {
        // The raw code is cast to the enum. Any code outside the six listed cases falls through
        // the switch and notifies nothing.
        var code = (SchedulerOperation.Code)op.code;
        switch (code)
        {
            case SchedulerOperation.Code.TaskDefinitionAdd:
            case SchedulerOperation.Code.TaskDefinitionUpdate:
            case SchedulerOperation.Code.TaskDefinitionDelete:
                listener.OnTaskDefinitionsCloudChanged();
                break;
            case SchedulerOperation.Code.TaskRunAdd:
            case SchedulerOperation.Code.TaskRunDelete:
            case SchedulerOperation.Code.TaskRunCancel:
                listener.OnTaskRunsCloudChanged();
                break;
        }
    }
}
