/*
 * Extends the tree node with one user name string, tagged Hidden.
 */
namespace vim
{
    public class MergeLinkNode : VimedTreeNode
    {
        [ralveto.scene.Hidden]
        public string UserName { get; set; }
    }
}
