/*
 * Creates a new EvvirelConnector on each call. It pairs the app master's RPC, reached through its
 * AppCommon cast, with its app share.
 */
namespace Scheduler.Library.Tasks.RunContext;

public static class ServiceClientExtensions
{
    public static IEvvirelConnector GetConnector(this DorviLin.ServiceClient instance)
    {
        return instance.appMaster.GetConnector();
    }

    public static IEvvirelConnector GetConnector(this DorviLin.AppMasterClient appMaster)
    {
        var evvirelClient = (DorviLin.AppCommon)appMaster;
        var connector = new EvvirelConnector(evvirelClient.rpc, appMaster.appShare);

        return connector;
    }
}
