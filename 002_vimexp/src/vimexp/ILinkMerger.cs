using vim;

namespace vimexp
{
    /// <summary>
    /// Gives a linked model the same identity on every export, from the merge data kept from the
    /// previous one (written for the build from the callers: Project, LinkMergerBase, the plug-ins' factories).
    /// </summary>
    public interface ILinkMerger
    {
        void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId);
    }

    /// <summary>
    /// Creates the link merger a project uses; each host plug-in supplies its own.
    /// </summary>
    public interface ILinkMergerFactory
    {
        ILinkMerger CreateLinkMerger(CadMergeData data);
    }

    /// <summary>
    /// Decides from a model's stored data whether its export can be skipped this time.
    /// </summary>
    public interface IModelExportCanBeSkipped
    {
        bool CanBeSkipped(ModelPersistentData modelPersistentData);
    }
}
