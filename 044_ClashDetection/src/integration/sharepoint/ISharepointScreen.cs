/*
 * SharePoint screen entered and exited, with its visibility exposed as an observable property.
 */
namespace integration.sharepoint
{
    public interface ISharepointScreen
    {
        void Enter();
        void Exit();
        IGetEventedProperty<bool> IsVisible { get; }
    }
}
