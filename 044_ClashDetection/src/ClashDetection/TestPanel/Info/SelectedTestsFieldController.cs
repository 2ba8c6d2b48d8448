/*
 * Shows the number of selected clash tests. The number is fixed at construction, and the panel is
 * visible only while this controller holds the view.
 */
namespace ClashDetection.TestPanel.Info
{
    public class SelectedTestsFieldController : BaseFieldController<int, SelectedTestsInfo>
    {
        protected override bool HasLocalizableViewData => false;
        
        private int count;
        
        public SelectedTestsFieldController(int count)
        {
            this.count = count;
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);

            // The panel stays visible only while this controller holds the view.
            this.view.Visible = true;
        }

        public override void ReleaseView()
        {
            // Hides the panel while the view reference is still held; the null check covers a
            // release with no earlier SetView.
            if (view != null)
            {
                view.Visible = false;
            }
            
            base.ReleaseView();
        }

        protected override SelectedTestsInfo GetView(ClashTestSettingsPanel view)
        {
            return view.selectedTestsInfo;
        }

        protected override int GetViewData()
        {
            return count;
        }
    }
}
