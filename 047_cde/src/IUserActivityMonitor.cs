// Written from its callers: whether the user is active in the application (UserActivityMonitorBase).
public interface IUserActivityMonitor
{
    bool IsApplicationActive { get; }
    bool DoesMouseActivityPresent { get; }
}
