/*
 * Holds a product version string together with vim scene statistics.
 */
namespace amazon.lib
{
    public struct RevisionDesc4
    {
        public string productVersion { get; set; }
        public vim.SceneStats sceneStats { get; set; }
    }
}
