// Issue 12 with the hub (HubFixture): the AutoCAD plug-in joins the hub through the core's ServiceClient as
// AutoCAD starts it (Initialize), in an AppDomain of its own (ServiceClient and HostApp are one per process);
// the commands that go to the hub (EvvirelExport5, NightSchedule5) get their answer, and the hub's export
// request (rpcExport, as the share app sends it to the CAD) writes the drawing through 002.
extern alias acad;
using System;
using System.Linq;
using System.Threading;
using DorviLin;
using Program.Tests.Hub;
using Xunit;
using AutocadToBeldelin = acad::Evvirel.AutocadToBeldelin;

namespace Program.Tests.Acad
{
    /// <summary>AutoCAD with the plug-in loaded, in its own AppDomain.</summary>
    public class AcadInDomain : MarshalByRefObject
    {
        public string Dwg => AcadSession.Dwg;

        public bool Start()
        {
            AcadSession.Start();
            // Initialize starts the connection (ServiceClient.Begin, 30 s).
            for (int i = 0; i < 1500 && !ServiceClient.Singleton.IsConnected; i++)
                Thread.Sleep(20);
            return ServiceClient.Singleton.IsConnected;
        }

        public void Run(string command) => AcadSession.OnUi(() => AcadSession.Host.Run(command));

        public bool CommandBusy => ((acad::DorviLin.AppCadMasterClient)AutocadToBeldelin.Instance.appMaster).isCmdBusy;

        public void Stop() => ServiceClient.Singleton.End();
    }

    [Collection("Hub")]
    public class AutoCADHubTests
    {
        static AppServer WaitForAutoCAD()
        {
            for (int i = 0; i < 500; i++)
            {
                var app = ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config?.type == AppType.Autocad);
                if (app != null) return app;
                Thread.Sleep(20);
            }
            return null;
        }

        [Fact]
        public void Job4_ExportAndNightCommandsGoToTheHub_AndTheHubsExportWritesTheDrawing()
        {
            var domain = AppDomain.CreateDomain("AutoCAD" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var acadApp = (AcadInDomain)domain.CreateInstanceAndUnwrap(typeof(AcadInDomain).Assembly.FullName, typeof(AcadInDomain).FullName);
                Assert.True(acadApp.Start(), "the plug-in did not join the hub");
                var cad = WaitForAutoCAD();
                Assert.NotNull(cad);

                foreach (var command in new[] { "EvvirelExport5", "NightSchedule5" })
                {
                    acadApp.Run(command);
                    // The command asks the hub for the share app's export dialog; the hub answers (here without a
                    // share GUI to start), and the plug-in takes commands again.
                    for (int i = 0; i < 1500 && acadApp.CommandBusy; i++)
                        Thread.Sleep(20);
                    Assert.False(acadApp.CommandBusy, command + " got no answer from the hub");
                }

                using var prj = new Program.Tests.Importers.ImporterProject(acadApp.Dwg);
                var reply = new TaskCompletionSourceLike();
                cad.rpc.task("rpcExport", vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), (res, data) => reply.Set(res, data), new ralveto.ProgressAsyncBase());
                Assert.True(reply.Wait(90000), "no answer to the hub's export");
                Assert.Equal(RPC.Result.Ok, reply.Result);
                var args = vim.ExportArgs.Deserialize(reply.Data);
                Assert.True(args.res == 0, args.error_message);
                Program.Tests.Importers.ImporterProject.AssertSceneWritten(prj);
                acadApp.Stop();
            }
            finally
            {
                // The domain stays: the plug-in's error reporter (Sentry) starts in it once its log is set up, and
                // unloading a domain while it does crashed Mono (the whole test run aborted).
                GC.KeepAlive(domain);
            }
        }

        sealed class TaskCompletionSourceLike
        {
            readonly ManualResetEventSlim done = new ManualResetEventSlim();
            public RPC.Result Result;
            public byte[] Data;
            public void Set(RPC.Result r, byte[] d) { Result = r; Data = d; done.Set(); }
            public bool Wait(int ms) => done.Wait(ms);
        }
    }
}
