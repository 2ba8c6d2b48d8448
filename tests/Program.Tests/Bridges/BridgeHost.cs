// Each host (Archicad, Vectorworks, SketchUp, Inventor, Rhino) runs its bridge or plug-in in its own
// process, with one hub link (ServiceClient) per process: here each test's host runs in its own AppDomain, and the
// hub of the Hub fixture is up, so the host's start-up (ServiceClient.Begin) links to it at once.
using System;
using System.Linq;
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

        /// <summary>Whether the host's hub link came up (the master connected to the hub and sees the hub's share app,
        /// which the preview requests go to) within the time.</summary>
        public bool LinkedToHub(int ms = 15000)
        {
            static bool linked() => ServiceClient.Singleton.IsConnected && ServiceClient.Singleton.appMaster?.appShare != null;
            for (int i = 0; i < ms / 20 && !linked(); i++)
                Thread.Sleep(20);
            return linked();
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

        /// <summary>Runs one of the host's test methods here; a failure comes back as its text (xunit's
        /// assertion exceptions don't cross AppDomains).</summary>
        public void Run(string testMethod)
        {
            var log = new System.IO.StringWriter();
            Console.SetOut(log);
            try { GetType().GetMethod(testMethod).Invoke(this, null); }
            catch (System.Reflection.TargetInvocationException e)
            {
                var text = string.Join("\n", log.ToString().Split('\n').Where(l => !l.TrimStart().StartsWith("at ")));
                throw new Exception(e.InnerException + "\nThe host's log:\n" + text.Substring(Math.Max(0, text.Length - 6000)));
            }
        }
    }

    public abstract class BridgeTests<THost> where THost : BridgeHost
    {
        protected readonly HubFixture hub;
        protected BridgeTests(HubFixture hub = null) { this.hub = hub; }

        /// <summary>Starts the host in a process of its own (an AppDomain), runs the test there, then ends it.</summary>
        protected static void InHost(string testMethod)
        {
            var domain = AppDomain.CreateDomain(typeof(THost).Name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            THost host = null;
            try
            {
                host = (THost)domain.CreateInstanceAndUnwrap(typeof(THost).Assembly.FullName, typeof(THost).FullName);
                host.Run(testMethod);
            }
            finally
            {
                // The host's link is closed; its domain stays (unloading it while the error reporter's background
                // threads run crashed Mono).
                try { host?.Stop(); } catch (Exception) { }
            }
        }
    }
}
