// Issue 15: each host (Archicad, Vectorworks, SketchUp, Inventor, Rhino) runs its bridge or plug-in in its own
// process, with one hub link (ServiceClient) per process: here each test's host runs in its own AppDomain, and the
// hub of the Hub fixture is up, so the host's start-up (ServiceClient.Begin) links to it at once.
using System;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using Program.Tests.Hub;
using Xunit;

namespace Program.Tests.Bridges
{
    /// <summary>A host process: made in a new AppDomain, its test code runs there.</summary>
    public abstract class BridgeHost : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        /// <summary>Whether the host's hub link came up (the master connected to the hub) within the time.</summary>
        public bool LinkedToHub(int ms = 15000)
        {
            for (int i = 0; i < ms / 20 && !ServiceClient.Singleton.IsConnected; i++)
                Thread.Sleep(20);
            return ServiceClient.Singleton.IsConnected;
        }

        /// <summary>Runs this thread's dispatcher (the host's UI loop) until done() or the time is up.</summary>
        public static bool PumpUntil(Func<bool> done, int ms = 60000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done() && DateTime.UtcNow < end)
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                if (!done()) Thread.Sleep(10);
            }
            return done();
        }

        public void Stop() => ServiceClient.Singleton.End();
    }

    public abstract class BridgeTests<THost> where THost : BridgeHost
    {
        protected readonly HubFixture hub;
        protected BridgeTests(HubFixture hub) { this.hub = hub; }

        /// <summary>Starts the host in a process of its own (an AppDomain), runs the test there, then ends it.</summary>
        protected static void InHost(Action<THost> test)
        {
            var domain = AppDomain.CreateDomain(typeof(THost).Name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            THost host = null;
            try
            {
                host = (THost)domain.CreateInstanceAndUnwrap(typeof(THost).Assembly.FullName, typeof(THost).FullName);
                test(host);
            }
            finally
            {
                try { host?.Stop(); } catch (Exception) { }
                try { AppDomain.Unload(domain); } catch (CannotUnloadAppDomainException) { }
            }
        }
    }
}
