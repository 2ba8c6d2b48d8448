/// <summary>
/// Contract for components that accept a DatePickerColorScheme and apply it to themselves.
/// </summary>
public interface IDatePickerColorSchemeConsumer
{
    void ApplyColorScheme(DatePickerColorScheme scheme);
}
