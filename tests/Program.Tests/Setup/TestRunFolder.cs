// Each test run has a working folder of its own (ralveto.Utils.GlobalConfig's VIM_WORKING_FOLDER): the hub's pipe
// name and the local projects follow it, so test runs of other checkouts on the same machine neither reach this
// run's hub nor share its projects; the viewer's data too (the Unity stand-in's VIEWER_DATA: the viewer's cache, where
// a test's cloud server writes its region list, custom-regions.json, for the viewer to sign in to). Set once per
// process, before any test reads it; the application domains the tests make and the programs the hub starts inherit it.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Program.Tests
{
    static class TestRunFolder
    {
        [ModuleInitializer]
        internal static void Set()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VIM_WORKING_FOLDER")))
                Environment.SetEnvironmentVariable("VIM_WORKING_FOLDER",
                    Path.Combine(Path.GetTempPath(), "vim_tests_" + System.Diagnostics.Process.GetCurrentProcess().Id));
            // The registry's machine part too (Mono keeps it under MONO_REGISTRY_PATH): a key a test installs there
            // reaches this run's programs only.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                    Path.Combine(Environment.GetEnvironmentVariable("VIM_WORKING_FOLDER"), "registry"));
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VIEWER_DATA")))
                Environment.SetEnvironmentVariable("VIEWER_DATA", Path.Combine(Environment.GetEnvironmentVariable("VIM_WORKING_FOLDER"), "viewer"));
        }
    }
}
