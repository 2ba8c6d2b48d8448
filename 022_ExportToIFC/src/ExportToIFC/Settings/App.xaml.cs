/*
 * On startup, captures the UI synchronization context and registers this process with
 * ServiceClient as an ExportIFC master, using the default mirror factory.
 */
using System.Threading;
using DorviLin;

namespace ExportToIFC.Settings;

public partial class App
{
    public SynchronizationContext SynchronizationContextUI { get; set; }
    
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        SynchronizationContextUI = SynchronizationContext.Current;
        var config = new AppConfig("ExportIFC")
        {
            type = AppType.ExportIFC
        };
        ServiceClient.Singleton.Init(new DorviLinMaster(config), ServiceClient.NewAppMirror);        
    }
}
