using System.Text.Json.Serialization;

namespace Scheduler.Library.Tasks;

/// <summary>
///     JSON wrapper for <see cref="UserNotificationsView" />.
/// </summary>
public record JsonUserNotifications
{
    /// <summary>
    ///     Default json notifications.
    /// </summary>
    public static JsonUserNotifications Default => new(UserNotificationsView.Default);

    /// <summary>
    ///     Default constructor.
    /// </summary>
    public JsonUserNotifications()
    {
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="JsonUserNotifications" /> class.
    /// </summary>
    /// <param name="view"> User notifications. </param>
    public JsonUserNotifications(UserNotificationsView view)
    {
        // Records built from a view always carry the latest version, so written files never keep
        // an older version number.
        Version = Constants.LastUserNotificationsVersion.Value;
        Enabled = view.Enabled;
        // The list is assigned, not copied, so the record and the view share one Emails list.
        Emails = view.Emails;
        CompleteNotificationEnabled = view.CompleteNotificationEnabled;
        FailNotificationEnabled = view.FailNotificationEnabled;
        SkipNotificationEnabled = view.SkipNotificationEnabled;
    }

    /// <summary>
    ///     Schema version. In the future, this can be used to display deprecation notices in Json files if
    ///     JsonUserNotifications will be changed.
    /// </summary>
    [JsonPropertyName("$schema")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Schema { get; init; }

    /// <summary>
    ///     Version of the file. In the future, it can be used to determine if we should show a
    ///     upgrade if schedulers json are out of date.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = Constants.LastUserNotificationsVersion.Value;

    /// <summary>
    ///     Are the notifications enabled?
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>
    ///     Email addresses to which notifications will be sent.
    /// </summary>
    [JsonPropertyName("emails")]
    public List<string> Emails { get; init; } = [];

    /// <summary>
    ///     Is the complete notification enabled?
    /// </summary>
    [JsonPropertyName("onComplete")]
    public bool CompleteNotificationEnabled { get; init; }

    /// <summary>
    ///     Is the fail notification enabled?
    /// </summary>
    [JsonPropertyName("onFail")]
    public bool FailNotificationEnabled { get; init; }

    /// <summary>
    ///     Is the skip notification enabled?
    /// </summary>
    [JsonPropertyName("onSkip")]
    public bool SkipNotificationEnabled { get; init; }
}
