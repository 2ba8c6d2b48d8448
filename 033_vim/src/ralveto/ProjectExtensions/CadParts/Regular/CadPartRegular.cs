/*
 * Decodes a standard mesh fragment from a storage blob. It seeks past the fragment's tree bytes
 * and picks the default material. It then reads float positions through the coordinate-system
 * transform and 16-bit triangle indices, swapping the winding for right-handed systems. Optional
 * per-vertex blocks follow, and their presence is set by flags in the fragment definition: RGB
 * colors, two UV sets, and normals and tangents packed as two-byte spherical angles decoded
 * through shared sine and cosine tables.
 */
using System;
using System.IO;
using ralveto.ProjectExtensions.Fragments;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.Utility;
using vim;
using static ralveto.Project;

namespace ralveto.ProjectExtensions.CadParts.Regular
{
    public class CadPartRegular : CadPart<RegularFragment, Fragment3Def>
    {
        public CadPartRegular(Cad projectCad, Project.CadPart projectCadPart, FolderStorage3 storage)
            : base(projectCad, projectCadPart, storage) { }

        protected override RegularFragment LoadFragment(int id
            , Fragment3Def fragmentDef
            , CoordinatesSystem coordinatesSystem
            , Matrix4 rotation
            , ModelScale modelScale)
        {
            Transform_d trf = new Transform_d(coordinatesSystem.Matrix, true, true);
            string blobPath = GetBlobPath(fragmentDef.storage.blob_index);
            using (Stream stream = Storage.OpenEntry(blobPath))
            using (BinaryReader br = new BinaryReader(stream))
            {
                // Skips the fragment's tree bytes so reading starts at the vertex block.
                stream.Position = fragmentDef.storage.offset + fragmentDef.tree_len;

                Material material = Materials[fragmentDef.material_index]; //default
                RegularFragment fragment = new RegularFragment(id, material, (Scene3Fragment3Def.Topology)fragmentDef.topology);
                // Other formats return a fragment that carries only its id, material and topology.
                if (fragmentDef.storage.format != (byte)FragmentFormat.StandardMesh)
                    return fragment;

                int verticesCount = fragmentDef.verticesCount;
                // Vertices are checked at 12 bytes each and indices at 2 bytes each, each count
                // against the bytes left from the current position.
                EnsureRemaining(stream, fragmentDef.verticesCount, 12);
                EnsureRemaining(stream, fragmentDef.indicesCount, 2);
                fragment.Vertices = new Vector3d[fragmentDef.verticesCount];
                fragment.Indices = new int[fragmentDef.indicesCount];

                for (int j = 0; j < fragmentDef.verticesCount; j++)
                {
                    Vector3d vertex = new Vector3d(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    Vector3d vert = trf.TransformPointInv(vertex);
                    fragment.Vertices[j] = new Vector3d(vert.x, vert.y, vert.z);
                }

                // Right-handed systems reverse each triangle's winding: stored indices a, b, c are
                // placed as a, c, b.
                if (coordinatesSystem.IsRightHanded)
                {
                    for (int j = 0; j < fragmentDef.indicesCount / 3; j++)
                    {
                        fragment.Indices[j * 3 + 0] = br.ReadUInt16();
                        fragment.Indices[j * 3 + 2] = br.ReadUInt16();
                        fragment.Indices[j * 3 + 1] = br.ReadUInt16();
                    }
                }
                else
                {
                    for (int j = 0; j < fragmentDef.indicesCount; j++)
                    {
                        fragment.Indices[j] = br.ReadUInt16();
                    }
                }
                // The optional blocks follow in a fixed order (colors, UV1, UV2, normals,
                // tangents), so each flag decides where every later block starts. Colors take 3
                // bytes per vertex, with alpha set to 255.
                if (fragmentDef.exist_colors)
                {
                    fragment.Colors = new Color32[fragmentDef.verticesCount];
                    for (int j = 0; j < fragmentDef.verticesCount; j++)
                        fragment.Colors[j] = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), 255);
                }
                if (fragmentDef.exist_uv1)
                {
                    fragment.Uvs1 = new vim.Vector2[verticesCount];
                    for (int j = 0; j < verticesCount; j++)
                        fragment.Uvs1[j] = new vim.Vector2(br.ReadSingle(), br.ReadSingle());
                }
                if (fragmentDef.exist_uv2)
                {
                    fragment.Uvs2 = new vim.Vector2[verticesCount];
                    for (int j = 0; j < verticesCount; j++)
                        fragment.Uvs2[j] = new vim.Vector2(br.ReadSingle(), br.ReadSingle());
                }
                if (fragmentDef.exist_normals)
                {
                    // Called before the sin256 and cos256 tables are read below.
                    GeometryHelper.initSinCos256();
                    fragment.Normals = new Vector3[verticesCount];
                    for (int j = 0; j < verticesCount; j++)
                    {
                        // Each normal is two bytes. The low byte indexes the polar angle p and the
                        // high byte the azimuth fi, giving the unit vector (sin p cos fi, sin p
                        // sin fi, cos p).
                        UInt16 val = br.ReadUInt16();
                        int p = val & 255;
                        int fi = (val >> 8) & 255;
                        vim.Vector3 n = new vim.Vector3(GeometryHelper.sin256[p] * GeometryHelper.cos256[fi],
                            GeometryHelper.sin256[p] * GeometryHelper.sin256[fi],
                            GeometryHelper.cos256[p]);
                        n = trf.TransformNormalInv(n);
                        fragment.Normals[j] = new Vector3(n.x, n.y, n.z);
                    }
                }
                if (fragmentDef.exist_tangents)
                {
                    GeometryHelper.initSinCos256();
                    fragment.Tangents = new vim.Vector4[verticesCount];
                    for (int j = 0; j < verticesCount; j++)
                    {
                        UInt16 val = br.ReadUInt16();
                        int p = val & 255;
                        // Tangents keep only 7 bits of azimuth, read at even table entries through
                        // fi * 2. Bit 15 sets the fourth component to -1 when set and 1 otherwise.
                        int fi = (val >> 8) & 127;
                        fragment.Tangents[j] = new vim.Vector4(GeometryHelper.sin256[p] * GeometryHelper.cos256[fi * 2],
                            GeometryHelper.sin256[p] * GeometryHelper.sin256[fi * 2],
                            GeometryHelper.cos256[p],
                            (val & 32768) != 0
                            ? -1
                            : 1);
                    }
                }
                return fragment;
            }
        }

        protected override void OnFragmentLoaded(ProgressWrapper progress)
        {
            progress.OnFragment();
        }

        private static void EnsureRemaining(Stream stream, long count, int bytesPerItem)
        {
            if (count < 0 || (bytesPerItem > 0 && count * bytesPerItem > stream.Length - stream.Position))
                throw new InvalidDataException("Fragment element count exceeds the blob data size.");
        }
    }
}
