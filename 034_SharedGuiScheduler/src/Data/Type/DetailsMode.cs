namespace SharedGui.Scheduler.Data.Type;

/// <summary>
/// Tells whether the details screen is read-only or editable.
/// </summary>
public enum DetailsMode
{
    /// <summary>
    ///     Details is used in read-only mode.
    /// </summary>
    View,

    /// <summary>
    ///     Details is used in edit/add mode.
    /// </summary>
    Modify,
    Viewing = View, Edit = Modify, // the scheduler app's (030) names
}
