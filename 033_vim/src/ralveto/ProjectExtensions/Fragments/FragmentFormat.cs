// Written for the build: the storage format byte of a fragment (Storage3Def.format) that the CAD
// part loaders check before reading a blob. Values as the scene readers use them: regular meshes
// in format 1 hold float positions and 16-bit indices; point-cloud fragments are stored as 1.
namespace ralveto.ProjectExtensions.Fragments
{
    public enum FragmentFormat : byte
    {
        StandardMesh = 1,
        Vim4_PointCloud = 1,
    }
}
