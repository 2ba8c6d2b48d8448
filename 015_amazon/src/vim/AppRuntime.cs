// Written for RevisionControl.cs (GetRuntimeString, TryPostReport, stopwatch setup), which tests
// HostApp.runtime against vim.AppRuntime.ViewerFlag.
namespace vim
{
    /// <summary>Bit masks over HostApp.Runtime.</summary>
    public static class AppRuntime
    {
        /// <summary>
        /// The Unity bit: every Unity-based runtime (Unity, Web, Mac, IPad, Android, Linux, iPhone,
        /// AndroidPhone) carries it, and those are the viewer builds; PC (desktop tools) and Cmd do not.
        /// </summary>
        public const HostApp.Runtime ViewerFlag = HostApp.Runtime.Unity;
    }
}
