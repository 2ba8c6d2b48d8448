/*
 * Plain data holder: three public string fields, no behavior or validation.
 */
namespace ImportGLTF
{
    public class jAsset
    {
        public string version;
        public string generator;
        public string copyright;
    }
}
