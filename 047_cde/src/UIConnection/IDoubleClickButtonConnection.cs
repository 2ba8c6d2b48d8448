namespace UIConnection;

/// UI widgets must support both: click and double click
/// and provide unified interface for both.
public interface IDoubleClickButtonConnection
{
    /// <summary>
    /// The widget reads these evented values and follows their changes.
    /// </summary>
    IGetEventedProperty<bool> interactable { get; }
    IGetEventedProperty<bool> visible { get; }
    void Click();
    void DoubleClick();
}
