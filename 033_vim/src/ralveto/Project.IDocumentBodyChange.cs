// Written for the build: Project.IDocumentBodyChange, the marker for what changed in a document's
// body (SheetBodyChange is one), carried in DocumentChange.change to the cache listeners.
namespace ralveto
{
    public partial class Project
    {
        public interface IDocumentBodyChange
        {
        }
    }
}
