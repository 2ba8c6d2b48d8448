// Written for the build: the switchback interfaces the CAD plug-ins implement (their AppCadMasterClient
// casts the host application to them and hands it the From3d/FromIssue/FromClash/From2d requests).
namespace vim.Switchback
{
    public interface ISwitchbackSupporter
    {
        PlainResponse From3d(From3d_Request request);
        PlainResponse FromIssue(From3d_Request request);
        PlainResponse FromClash(FromClash_Request request);
        PlainResponse From2d(From2d_Request request);
    }

    // Hosts that hand the hub their positioning transform (AppCadMasterClient's TransformProvider request).
    public interface ITransformProviderSupporter
    {
        GetTransform_Response GetTransformForPositioning(GetTransform_Request request);
    }
}

namespace DorviLin
{
    // Hosts that can drop a running switchback when a new one arrives.
    public interface ISwitchbackCancellable
    {
        void Cancel();
    }
}
