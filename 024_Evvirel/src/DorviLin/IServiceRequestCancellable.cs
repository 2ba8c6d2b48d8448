namespace DorviLin
{
    // Written for the build: a host whose running service request (an export, a clash pass, a
    // switchback) can be cancelled from the service.
    public interface IServiceRequestCancellable
    {
        void Cancel();
    }
}
