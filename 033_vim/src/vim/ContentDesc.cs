// Written for the build: the content type numbers of imported source files (FBX, SAT, JT, DGN, PRT,
// SKP) that Project.CloudToLocal keeps in the Content table. Nothing else in the tree declares
// them; the numbers are chosen past the end of ralveto.db.ContentType so they name no scene,
// settings or thumb content.
namespace vim
{
    public static class ContentDesc
    {
        public const int TypeFBX_fbx = 101;
        public const int TypeSAT_sat = 102;
        public const int TypeJT_jt = 103;
        public const int TypeDGN_dgn = 104;
        public const int TypePrt_prt = 105;
        public const int TypeSkp_skp = 106;
    }
}
