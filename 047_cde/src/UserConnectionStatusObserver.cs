/*
 * An evented boolean that mirrors whether all services are available. It stays false until Awake,
 * then refreshes on connection changes and loaded-project changes.
 */
using aux;
public class UserConnectionStatusObserver : EventedPropertyGet<bool>
{
    public UserConnectionStatusObserver() : base(false) { }

    public void Awake()
    {
        aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += _ => Refresh();
        ConnectionStatusMonitor.Instance.OnConnectionChanged += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        Value = ConnectionStatusMonitor.sAreAllServicesAvailable;
    }
}
