/*
 * Turns FBX material data into scene materials. It resolves diffuse and bump texture files
 * relative to the loaded FBX file and registers any found texture with the scene. Each material's
 * Id is calculated only after all of its fields are set.
 */
using amazon.lib;
using System;
using System.IO;
using FbxWrapper;
using vim;
using vim.Vimexp2;
using vimexp;
using Vector2 = vim.Vector2;
using Vector3 = vim.Vector3;

namespace ImportFBX
{
    public class FBX_Material : SceneMaterial
    {
        public FBX_Material(MaterialWrap fmat, FBX_Scene scene)
        {
            // The 0.8 grey set next is always replaced below: by white when a diffuse texture
            // resolves, and by the FBX diffuse color otherwise.
            data.name = fmat.Name;
            data.diffuse_color = new Vector3() { x = 0.8f, y = 0.8f, z = 0.8f };
            bool diffuseTextureFound = false;
            if (!string.IsNullOrEmpty(fmat.DiffuseTexture))
            {
                var tex = new TextureDesc(fmat.DiffuseTexture);
                if (tex.Id != System.Guid.Empty)
                {
                    Log.WriteOnce($"Diffuse texture path changed: '{fmat.DiffuseTexture}'->'{tex.path}'");
                    data.diffuse_map_id = tex.Id;
                    data.scale = new Vector2() { x = (float)fmat.Scale.X, y = (float)fmat.Scale.Y };
                    scene.Add(tex);
                    // With a resolved texture, the diffuse color becomes white instead of the
                    // material's own color.
                    data.diffuse_color = new Vector3() { x = 1, y = 1, z = 1 };
                    diffuseTextureFound = true;
                }
            }
            if (!diffuseTextureFound) {
                if (!string.IsNullOrEmpty(fmat.DiffuseTexture))
                    Log.WriteOnce(5, "Can't find diffuse texture file: '{0}'", fmat.DiffuseTexture);
                data.diffuse_color = new Vector3() { x = (float)fmat.Diffuse.X, y = (float)fmat.Diffuse.Y, z = (float)fmat.Diffuse.Z };
            }

            // Bump textures use the same path resolution. When both maps resolve, the bump scale
            // overwrites the diffuse scale.
            if (!string.IsNullOrEmpty(fmat.BumpTexture))
            {
                var tex = new TextureDesc(fmat.BumpTexture);
                if (tex.Id != System.Guid.Empty)
                {
                    Log.Write("Bump texture file: '{0}'", fmat.BumpTexture.Substring(0,5));
                    data.bump_map_id = tex.Id;
                    data.bumpamount = (float)fmat.BumpAmount;
                    data.scale = new Vector2() { x = (float)fmat.Scale.X, y = (float)fmat.Scale.Y };
                    scene.Add(tex);
                    data.normalmap_type = fmat.isNormalMap ? MaterialDesc.NormalMapType.Common : MaterialDesc.NormalMapType.Bump;
                }
            }

            data.transparency = (float)fmat.Transparent;

            // Called last so that it sees every field set above.
            CalculateId();
        }

        public FBX_Material()
        {
            data.name = "Default material";
            data.diffuse_color = new Vector3() { x = 0.7f, y = 0.7f, z = 0.7f };
            CalculateId();
        }
    }

    public class TextureDesc : SceneTexture
    {
        /// <summary>
        /// Tries the path as given, then relative to the FBX file's directory, then only the file
        /// name in that directory. For "tex/wood.png" next to "models/a.fbx" it checks
        /// "tex/wood.png", "models/tex/wood.png" and "models/wood.png". If nothing matches, path is
        /// null and Id is Guid.Empty, which FBX_Material treats as not found.
        /// </summary>
        public TextureDesc(string _path)
        {
            path = null;

            if (File.Exists(_path))
            {
                path = _path;
            }
            else
            {
                _path = Path.Combine(Path.GetDirectoryName(vizFBX_Loader.m_fbx_path), _path);
                if (File.Exists(_path))
                {
                    path = _path;
                }
                else
                {
                    _path = Path.Combine(Path.GetDirectoryName(vizFBX_Loader.m_fbx_path), Path.GetFileName(_path));
                    if (File.Exists(_path))
                    {
                        path = _path;
                    }
                }
            }

            if (!string.IsNullOrEmpty(this.path))
            {
                // The Id comes from the hash of the resolved path, so within one run textures
                // resolving to the same path get the same Id.
                Id = vimexp.Utils.IntToGUID(path.GetHashCode());
            }
            else
            {
                Id = System.Guid.Empty;
            }
        }
    }
}
