// Written for the build: SMarker.VisualOperationType, names for the stored operation number of a
// visual operation (vim.SearchProto.VisualOperation.op, an int). H is the hide operation, number 1
// in the order the viewer stores appearance operations (None 0, Hide 1, Unhide 2, ...).
namespace vim
{
    public partial class SMarker
    {
        public static class VisualOperationType
        {
            public const int H = 1;
        }
    }
}
