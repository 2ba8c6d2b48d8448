/// <summary>
/// Three checkbox states stored as int, with Nothing as the zero default.
/// </summary>
public enum CheckboxState : int
{
    Nothing,
    Everything,
    Something
}
