// Written from its callers: an adapter that binds one info field to the views InfoElements6 holds
// (AssemblyInfo and MultiIssueInfoContainer refresh each field's adapter with the elements).
namespace info
{
    public static partial class InfoElementsAdapters
    {
        public interface IAdapter : IRefreshableBy<InfoElements6>
        {
        }
    }
}
