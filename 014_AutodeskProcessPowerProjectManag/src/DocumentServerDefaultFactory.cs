/*
 * Factory that returns a new DocumentServerDefault on every call. The project id and file name are
 * ignored, so Load reads nothing from fname.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
    public class DocumentServerDefaultFactory : PnPDocumentServerFactory
    {

        public DocumentServerDefaultFactory() { }

        public DocumentServer CreateInstance()
        {
            return new DocumentServerDefault();
        }

        public DocumentServer CreateInstance(string projectId)
        {
            return new DocumentServerDefault();
        }

        public DocumentServer Load(string fname)
        {
            return new DocumentServerDefault();
        }
    }
}
