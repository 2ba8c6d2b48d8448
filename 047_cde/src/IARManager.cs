#nullable enable

/// <summary>
/// All active AR devices must have one instance of AR device manager, that provides base info about AR session and so on
/// </summary>
public interface IARManager
{
    /// <summary>
    /// True if any AR device is used (does not mean that this device is active right now)
    /// </summary>
    bool ARActive { get; }
    
    
    /// <summary>
    /// True if user can rotate head (some AR devices does not give ability to rotate head, like Quest 3)
    /// </summary>
    bool CanRotateHead { get; }
}
