// The share GUI the hub starts (LaunchServiceGUI: the LocationGUI value under ...\Beldelin\Service, as the installer
// writes it) for a plug-in's export, night, link and preview requests: 042's own program, BribeRo.exe, the copy next to
// the tests, where the WPF stand-ins are (stubs/PresentationFrameworkOnMono runs its App: OnStartup on the dispatcher);
// under Mono the hub's start runs it as `mono BribeRo.exe`. It joins the hub as the share GUI (AppShareGUIMaster) and
// leaves as its App leaves: inactive after 30 s, or when the CAD it serves leaves or closes it.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Program.Tests.Hub
{
    static class ShareGui
    {
        const string Service = @"Software\Evvirel SA\Beldelin\Service";
        static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BribeRo.exe");

        /// <summary>The hub's record of each start of the share GUI whose program then joined it (its launch counter
        /// matched), as the hub logs it.</summary>
        public static string[] Joined() =>
            amazon.lib.Log.GetLog().Where(l => l.Contains("Launched " + Exe + ", counter: ")).ToArray();

        /// <summary>Installs 042's BribeRo.exe as the share GUI the hub starts (under the machine's key, which each test
        /// run has of its own: Setup/TestRunFolder.cs) until disposed, when the earlier value comes back.</summary>
        public static IDisposable Installed()
        {
            string previous;
            using (var service = Registry.LocalMachine.CreateSubKey(Service))
            {
                previous = service.GetValue("LocationGUI") as string;
                service.SetValue("LocationGUI", Exe);
            }
            return new Restore(previous);
        }

        sealed class Restore : IDisposable
        {
            readonly string previous;
            public Restore(string previous) { this.previous = previous; }
            public void Dispose()
            {
                using var service = Registry.LocalMachine.CreateSubKey(Service);
                if (previous == null) service.DeleteValue("LocationGUI", false); else service.SetValue("LocationGUI", previous);
            }
        }
    }
}
