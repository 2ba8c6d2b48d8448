using System.Threading.Tasks;

/// <summary>
/// The file sync-and-share side of a sheet's CDE: its user info can be had only while that CDE's
/// integration is active.
/// </summary>
public static class EFSSHelper
{
    public static Task<bool> UpdateUserInfo(ICde cde) => Task.FromResult(cde.IsIntegrationActive());
}
