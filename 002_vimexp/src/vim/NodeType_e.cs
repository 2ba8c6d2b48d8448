// Written for the build: vim.NodeType_e, the kind of a scene node as vimexp stores it in the
// "evvirel_node_type" attribute (EntityExport writes Mesh for model and element nodes;
// CommonPropertiesGenerator looks instances up by 2).
namespace vim
{
    public enum NodeType_e
    {
        Unknown = 0,
        Group = 1,
        Instance = 2,
        Mesh = 3,
    }
}
