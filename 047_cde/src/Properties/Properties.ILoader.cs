// Written from its callers: a properties panel loader (LoadSingleProps, LoadCommonProps) that the
// panel's modes start on Tick and stop when replaced.
namespace Properties
{
    public interface ILoader
    {
        bool InProgress { get; }

        void TryStart();

        void StopLoad();
    }
}
