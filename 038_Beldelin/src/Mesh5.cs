/*
 * Builds the scene objects the exporter writes: textures, materials and triangle meshes. A
 * MaterialDesc is built from SketchUp material data or from an image name, creating a TextureDesc
 * and adding it to Export.CurrentScenePart when the image file exists in the temp folder. Each
 * material's Id is a hash of its defining fields, so equal materials share an Id. A Mesh collects
 * triangles, UVs and surface ranges through AddFace, then gets its Id in Close. StoreMaterials
 * publishes the materials gathered for a mesh as one material linker.
 */
namespace Beldelin
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using vim;
	using vimexp;

    internal class TextureDesc : vim.Vimexp2.SceneTexture
    {
        /// <summary>
        /// Looks for the texture file directly in the system temp folder. If it exists, the Id is a
        /// hash of the bare file name; otherwise Id stays Guid.Empty, which callers check before
        /// linking the texture.
        /// </summary>
        public TextureDesc(string texture_name)
        {
            Id = vimexp.Guid.Empty;
            string file_name = System.IO.Path.GetTempPath() + texture_name;
            if (System.IO.File.Exists(file_name))
            {
                path = file_name;
                Id = Utils.IntToGUID((uint)System.IO.Path.GetFileName(path).GetHashCode());
            }
        }

    }
    #region Materials
    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Fallback material: mid-grey diffuse colour with the fixed name used elsewhere for
        /// default materials.
        /// </summary>
        public MaterialDesc()
        {
            data.name = "Evvirel_Default";
            data.diffuse_color = new Vector3() { x = 0.7f, y = 0.7f, z = 0.7f };
            SetId();
        }

        /// <summary>
        /// constructor for image material
        /// </summary>
        public MaterialDesc(string image_name)
        {
            data.name = "image_" + image_name;
            data.diffuse_color = new Vector3() { x = 1, y = 1, z = 1 };
            TextureDesc td = new TextureDesc(image_name);

            // The texture is linked and added to the scene part only when its file was found.
            if (td.Id != vimexp.Guid.Empty)
            {
                data.diffuse_map_id = td.Id;
                Export.CurrentScenePart.Add(td);
            }
            // The check is case-sensitive here, so "photo.PNG" does not turn on alpha testing.
            if (image_name.Contains(".png"))
                data.alpha_test = true;
            data.scale = new Vector2() { x = 1, y = 1 };

            SetId();
        }

        /// <summary>
        /// constructor for material
        /// </summary>
        public MaterialDesc(Object obj_material)
        {
            data.name = "Evvirel_Default";
            Array arr = obj_material as Array;

            if (arr == null)
                return;

            data.name = arr.GetValue(0) as string;
            string img_name = arr.GetValue(1) as string;
            data.diffuse_color = new Vector3();
            // Scales 0–255 channels to 0–1, for example 255 gives 1.0 and 128 gives about 0.502.
            data.diffuse_color.x = ((int)arr.GetValue(2)) / 255.0f;
            data.diffuse_color.y = ((int)arr.GetValue(3)) / 255.0f;
            data.diffuse_color.z = ((int)arr.GetValue(4)) / 255.0f;

            if (img_name != null)
            {
                TextureDesc td = new TextureDesc(img_name);
                if (td.Id != vimexp.Guid.Empty)
                {
                    data.diffuse_map_id = td.Id;
                    Export.CurrentScenePart.Add(td);
                    // A found texture resets the diffuse colour to white so the texture is not
                    // tinted by the material colour.
                    data.diffuse_color = new Vector3() { x = 1, y = 1, z = 1 };
                }
            }
            data.transparency = (float)(double)arr.GetValue(6);

            // Only values strictly between 0.01 and 0.99 count as transparent. For example 0.5
            // gives a Transparent glossy material, while 0.0 or 1.0 gives Standard.
            if (data.transparency > 0.01f && data.transparency < 0.99f)
            {
                data.material_type = (int)SceneMaterialTypes.Transparent;
                data.specular_color = new Vector3() { x = 1, y = 1, z = 1 };
                data.roughness = 0.0f;
                data.glossness = 1.0f;
            }
            else
            {
                data.material_type = (int)SceneMaterialTypes.Standard;
                data.roughness = 0.0f;
                data.glossness = 0.0f;
            }

            // Opaque PNG textures get alpha testing with cutoff 0.35. Here the extension check
            // ignores case.
            if (img_name != null && img_name.ToLower().Contains(".png") && data.transparency == 0.0f)
            {
                data.alpha_test_value = 0.35f;
                data.alpha_test = true;
            }

            data.scale = new Vector2() { x = 1, y = 1 }; //in sketchup I cant apply scale
            SetId();
        }

        /// <summary>
        /// Concatenates name, diffuse colour, texture and bump ids, roughness, transparency and
        /// offset, and hashes the text into the Id. Two materials that match in all these fields
        /// get the same Id, while fields left out (such as glossiness or alpha test) do not change
        /// it. Call it after every field is set.
        /// </summary>
        public void SetId()
        {
            var str = new StringBuilder();

            if (!String.IsNullOrEmpty(data.name))
                str.Append(data.name);
            str.Append(data.diffuse_color.x);
            str.Append(data.diffuse_color.y);
            str.Append(data.diffuse_color.z);
            str.Append(data.diffuse_map_id);
            str.Append(data.bump_map_id);
            str.Append(data.roughness);
            str.Append(data.transparency);
            str.Append(data.offset.x);
            str.Append(data.offset.y);

            Id = Utils.IntToGUID((uint)str.ToString().GetHashCode());
        }
    }
    #endregion

    internal class Mesh : vim.Vimexp2.vMesh
    {
        public vim.Vimexp2.vMaterialLinker m_mLinker = null;
        /// <summary>
        /// Set by AddFace from the component definition guid. Close turns it into the mesh Id.
        /// </summary>
        public String sk_guid = String.Empty; // SketchUP mesh guid (temporary for checking of mesh equality)
        public readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();

        public Mesh() { }

        /// <summary>
        /// sets current materials and clears material list
        /// </summary>
        /// <returns>id of material linker</returns>
        public int StoreMaterials()
        {
            vim.Vimexp2.vMaterialLinker ml = new vim.Vimexp2.vMaterialLinker();
            foreach (MaterialDesc md in _skinMaterials)
            {
                Export.CurrentScenePart.Add(md);
            }
            ml.SetMaterials(_skinMaterials);
            Int32 idx = Export.CurrentScenePart.Add(ml);
            _skinMaterials.Clear();
            return idx;
        }

        /// <summary>
        /// creates image mesh
        /// </summary>
        public Mesh(System.Array img_arr, double maxFarSceneDistSq)
        {
            sk_guid = String.Empty;
            _skinMaterials = new List<MaterialDesc>();
            Double x = (Double)img_arr.GetValue(0); //width
            Double y = (Double)img_arr.GetValue(1);//height
            Vector3 n = new Vector3();
            n.x = (Single)(Double)img_arr.GetValue(2);
            n.y = (Single)(Double)img_arr.GetValue(3);
            n.z = (Single)(Double)img_arr.GetValue(4);

            // SurfaceDef one
            SurfaceDef sk_surf = new SurfaceDef();
            sk_surf.first_face = 0;
            sk_surf.face_count = 4;
            data.surfaces.Add(sk_surf);
            // face one
            UV0.Add(1.0);
            UV0.Add(0.0);
            AddPoint(0.0, 0.0, 0.0, true);

            UV0.Add(1.0);
            UV0.Add(1.0);
            AddPoint(0.0, y, 0.0, true);

            UV0.Add(0.0);
            UV0.Add(1.0);
            AddPoint(x, y, 0.0, true);

            UV0.Add(0.0);
            UV0.Add(1.0);
            AddPoint(x, y, 0.0, true);

            UV0.Add(0.0);
            UV0.Add(0.0);
            AddPoint(x, 0.0, 0.0, true);

            UV0.Add(1.0);
            UV0.Add(0.0);
            AddPoint(0.0, 0.0, 0.0, true);

            // Indices 0,2,1 and 3,5,4 reverse the vertex order for this side.
            Indexes.Add(0);
            Indexes.Add(2);
            Indexes.Add(1);
            Indexes.Add(3);
            Indexes.Add(5);
            Indexes.Add(4);

            // face two
            UV0.Add(0.0);
            UV0.Add(0.0);
            AddPoint(0.0, 0.0, 0.0, true);

            UV0.Add(0.0);
            UV0.Add(1.0);
            AddPoint(0.0, y, 0.0, true);

            UV0.Add(1.0);
            UV0.Add(1.0);
            AddPoint(x, y, 0.0, true);

            UV0.Add(1.0);
            UV0.Add(1.0);
            AddPoint(x, y, 0.0, true);

            UV0.Add(1.0);
            UV0.Add(0.0);
            AddPoint(x, 0.0, 0.0, true);

            UV0.Add(0.0);
            UV0.Add(0.0);
            AddPoint(0.0, 0.0, 0.0, true);

            Indexes.Add(6);
            Indexes.Add(7);
            Indexes.Add(8);
            Indexes.Add(9);
            Indexes.Add(10);
            Indexes.Add(11);

            // A new image mesh gets its Id from CalculateGuid, not from sk_guid, which stays
            // empty.
            CheckFarMesh(maxFarSceneDistSq);
            CalculateGuid();
        }

        /// <summary>
        /// obj_face holds 5 doubles per vertex (x, y, z, u, v) and 3 vertices per triangle. So
        /// polygon_count 2 reads 30 values. When the material matches the previous call, the last
        /// surface is extended; otherwise a new surface starts at NumPoints/3, taken before the new
        /// points are added.
        /// </summary>
        public void AddFace(Int32 polygon_count, Object obj_face, string def_guid, bool isMaterialTheSame)
        {
            Array faces = obj_face as Array;

            if (isMaterialTheSame)
            {
                //add face to exsisting surface definition. We use here a pointer on the element of the list
                SurfaceDef res = data.surfaces.Last();
                res.face_count += polygon_count;
            }
            else
            {
                //add SurfaceDef
                SurfaceDef sk_surf = new SurfaceDef();
                sk_surf.first_face = NumPoints / 3; //if we have UV's for each ponit
                sk_surf.face_count = polygon_count;
                data.surfaces.Add(sk_surf);
            }

            for (int i = 0; i < polygon_count * 3; i++)
            {
                AddPoint((Double)faces.GetValue(i * 5), (Double)faces.GetValue(i * 5 + 1), (Double)faces.GetValue(i * 5 + 2), true);
                UV0.Add((Double)faces.GetValue(i * 5 + 3));
                UV0.Add((Double)faces.GetValue(i * 5 + 4));
                // Each vertex gets its own sequential index, so vertices are never shared between
                // triangles.
                Indexes.Add((uint)Indexes.Count);
            }
            // remember guid of the mesh component
            sk_guid = def_guid;
        }

        /// <summary>
        /// Classifies by bounding-box volume. For example a 2×3×10 box (60) is a Mesh, while a
        /// 1×1×1 box, or any flat box with one side of 0, is GenericMeshOptimized.
        /// </summary>
        public ObjectDesc.ObjectType GetTypeOfMesh()
        {
            Double dx = bbox.maxPt.x - bbox.minPt.x;
            Double dy = bbox.maxPt.y - bbox.minPt.y;
            Double dz = bbox.maxPt.z - bbox.minPt.z;
            if (dx * dy * dz > 40)
                return ObjectDesc.ObjectType.Mesh;
            else
                return ObjectDesc.ObjectType.GenericMeshOptimized;
        }

        /// <summary>
        /// Meshes that came from the same component definition get the same Id from the hash of
        /// sk_guid. Others get one from CalculateGuid. The method always reports true.
        /// </summary>
        public override bool Close(double maxFarSceneDistSq)
        {
            CheckFarMesh(maxFarSceneDistSq);

            if (!String.IsNullOrEmpty(sk_guid))
                Id = Utils.IntToGUID((uint)sk_guid.GetHashCode());
            else
                CalculateGuid();

            return true;
        }
    }
}
