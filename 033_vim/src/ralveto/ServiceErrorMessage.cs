/*
 * Declares constant keys for service failures, each ServiceError. followed by a name; because they
 * are const, their values compile into callers.
 */
namespace ralveto;

public static class ServiceErrorMessage
{
    public const string LocationNotFound = "ServiceError.LocationNotFound";
    public const string StartupError = "ServiceError.StartupError";
    public const string ServiceEndedPermaturely = "ServiceError.EndedPermaturely";
    public const string ConnectionTimeout = "ServiceError.ConnectionTimeout";
    public const string NotConnected = "ServiceError.NotConnected";
}
