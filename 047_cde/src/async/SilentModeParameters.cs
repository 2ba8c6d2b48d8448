// Written from its callers (ProjectOpener, ProgressHelperShared, SilentReporterImpl, TaskProgressMiddle): the answer a
// prompt gets when it runs without a user (silent mode); callers copy it with `with { Decision = ... }`.
namespace async
{
    public struct SilentModeParameters
    {
        public UserDecisionEnum Decision;
    }
}
