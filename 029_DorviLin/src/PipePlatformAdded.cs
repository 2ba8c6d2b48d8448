// Pipe ACLs (the PipeSecurity constructor) and WindowsIdentity.User are Windows-only;
// Mono throws PlatformNotSupportedException / NotImplementedException on them. On Windows the
// router keeps its ACLs (Authenticated Users on the main pipe, the service's own user on each
// client's pipes) and SID check; elsewhere pipes get no ACL and the same-user check compares
// user names. WaitForPipeDrain, which Mono lacks, runs on Windows only.
using System;
using System.IO.Pipes;
using System.Security.Principal;

namespace DorviLin
{
  internal static class PipePlatform
  {
    public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>The ACL to create a pipe with: <paramref name="sa"/> on Windows, none elsewhere.</summary>
    public static PipeSecurity Acl(PipeSecurity sa) => IsWindows ? sa : null;

    /// <summary>The current (or, inside RunAsClient, the impersonated) user: SID on Windows, name elsewhere.</summary>
    public static string CurrentUser() => IsWindows ? WindowsIdentity.GetCurrent().User.Value : Environment.UserName;

    /// <summary>Waits until the client has read what was written: on Windows; elsewhere (Mono has no
    /// WaitForPipeDrain) the socket keeps the written bytes for the client after the disconnect.</summary>
    public static void WaitForPipeDrain(PipeStream pipe) { if (IsWindows) pipe.WaitForPipeDrain(); else pipe.Flush(); }
  }
}
