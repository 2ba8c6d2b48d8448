// Written from its callers: a field of the clash test settings panel (ClashTestSingleEditItem binds
// each to the panel view, refreshes it when the test or the locale changes and releases it).
namespace ClashDetection.TestPanel
{
    public interface IFieldController
    {
        void SetView(ClashTestSettingsPanel view);
        void ReleaseView();
        void RefreshView();
        void RefreshLocale();
    }

    /// <summary>A field that can be expanded; the item remembers the expanded ones between views.</summary>
    public interface IExpandableFieldController : IFieldController
    {
        bool IsExpanded { get; set; }
    }
}
