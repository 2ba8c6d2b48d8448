// Written from its callers: what ClashTestSettingsPanel edits (no test, one test, several tests);
// it binds to the panel's view and takes input while active.
using input2;

namespace ClashDetection.TestPanel
{
    public interface IEditItem : IToggleConsumer
    {
        void RefreshLocale();

        void ProcessTestChanged(ClashTestDataWrapper clashTest);

        void SetView(ClashTestSettingsPanel view);

        void ReleaseView();
    }
}
