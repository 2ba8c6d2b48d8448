/// <summary>
/// Icon button model with observable interactable and visible flags and a Click action.
/// </summary>
public interface IIconButtonConnection
{
    IGetEventedProperty<bool> interactable { get; }
    IGetEventedProperty<bool> visible { get; }

    void Click();
}
