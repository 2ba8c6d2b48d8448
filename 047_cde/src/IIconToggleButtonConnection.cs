/// <summary>
/// Icon toggle model: observable interactable, visible and state flags plus Click.
/// </summary>
public interface IIconToggleButtonConnection
{
    IGetEventedProperty<bool> interactable { get; }
    IGetEventedProperty<bool> visible { get; }
    IGetEventedProperty<bool> state { get; }

    void Click();
}
