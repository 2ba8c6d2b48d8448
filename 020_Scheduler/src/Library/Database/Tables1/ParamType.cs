namespace Scheduler.Library.Database.Tables1;

/// <summary>
/// Types of calculated parameters
/// </summary>
public enum ParamType
{
    /// <summary>
    /// Values are single bits, so they can be combined as flags.
    /// </summary>
    Format = 0b0_0001,

    SIZE   = 0b10_0000,
}
