/*
 * Fills the settings panel when no test is selected. Its only field is a selected-tests counter
 * fixed at 0, it reports itself inactive, and it ignores test changes and hotkey input.
 */
using input2;
using input2.tools;
using ClashDetection.TestPanel.Info;

namespace ClashDetection.TestPanel
{
    public class ClashTestEmptyEditItem : IEditItem
    {
        public bool IsActive => false;

        private SelectedTestsFieldController infoField = new SelectedTestsFieldController(0);

        public void RefreshLocale()
        {
            infoField.RefreshLocale();
        }

        /// <summary>
        /// No test is tied to this item, so there is nothing to refresh.
        /// </summary>
        public void ProcessTestChanged(ClashTestDataWrapper clashTest) { }

        public void SetView(ClashTestSettingsPanel view)
        {
            infoField.SetView(view);
        }

        public void ReleaseView()
        {
            infoField.ReleaseView();
        }

        public void Consume(IReusableData inputData) { }
        public void Fill(Input2Log log) { }
    }
}
