// Written from its callers: what preparing visual operations for saving (to an issue or an appearance set) returns.
using amazon.lib;

public sealed partial class SceneBuilder
{
    public class VisualOperationsPrepareForSaveResult
    {
        public ResultInfo resInfo;
        public vim.SMarker.VisualOperations visual_operations;
        public vim.AppearSet.Refs refs;
    }
}
