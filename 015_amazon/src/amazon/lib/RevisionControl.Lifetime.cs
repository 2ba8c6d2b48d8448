// Written from its callers: RevisionControl.BuildNumber (the running build, which the apps set at
// start and send with crash reports: 029's ServiceApp, 040, 042, 047) and RevisionControl.Terminate
// (called once as the process ends: 029's App.OnExit, 026, 047). No file of the tree declares them.
using System;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>The build number of the running app, as its start set it (null until then).</summary>
        public static string BuildNumber;

        /// <summary>The source revision hash of the running build, as the viewer's start sets it.</summary>
        public static string BuildHash;

        /// <summary>
        /// The process is ending: the periodic connection checks stop reporting, so no check
        /// result reaches handlers of an app that has gone.
        /// </summary>
        public static void Terminate()
        {
            Log.Write("RevisionControl: terminate");
            Web.CheckConnectUpdateStop();
        }
    }
}
