// Written for the build: the material kinds an exported material's material_type holds (037 MaterialDesc
// picks one from Revit's material class or asset name, counting down from Fabric, and indexes its bump,
// glossiness and roughness tables, 18 entries, with it).
namespace vim.Vimexp2
{
    public enum MaterialType
    {
        Generic = 0,
        Ceramic,
        Concrete,
        Plastic,
        Glass,
        Wood,
        Masonry,
        Metal,
        Mirror,
        Aluminum,
        Water,
        Stone,
        Paint,
        Liquid,
        Earth,
        Plaster,
        Gas,
        Fabric,
    }
}
