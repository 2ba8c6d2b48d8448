/*
 * Turns glTF material records into scene materials. The constructor fills the data fields from the
 * alpha mode, the PBR base colour and the textures, and CreateTexture writes any embedded image to
 * a temporary file. Bump, gloss and roughness then come from per-type tables before CalculateId is
 * called. Everything here reads shared parser state (current scene part, export parameters, binary
 * buffer), so Parser.CurrentScenePart must be set.
 */
using System;
using System.Linq;
using vim;
using vimexp;
using Vimexp2 = vim.Vimexp2;

namespace ImportGLTF
{
    public class Material : Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Fallback material named "default" with a 0.8 grey diffuse; the bump, gloss and roughness
        /// tables are not applied here.
        /// </summary>
        public Material()
        {
            data.name = "default";
            data.diffuse_color = new Vector3() { x = (float)0.8, y = (float)0.8, z = (float)0.8 };
            CalculateId();
        }

        public Material(jMaterial mat)
        {
            data.name = mat.name;
            data.scale = new Vector2() { x = 1, y = 1 };

            if (mat.alphaMode is not null && mat.alphaMode == "MASK")
            {
                data.alpha_test = true;
                // An absent cutoff reads as 0 and falls back to 0.5; a cutoff of 0.3 stays 0.3.
                data.alpha_test_value = mat.alphaCutoff == 0 ? (float)0.5 : (float)mat.alphaCutoff;
            }
            else if (mat.alphaMode is not null && mat.alphaMode == "BLEND")
            {
                // BLEND gives half transparency, but a baseColorFactor below replaces it with 1
                // minus alpha.
                data.transparency = (float)0.5;
            }

            if (mat.pbrMetallicRoughness is not null)
            {
                if (mat.pbrMetallicRoughness.baseColorFactor is not null)
                {
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)mat.pbrMetallicRoughness.baseColorFactor[0],
                        y = (float)mat.pbrMetallicRoughness.baseColorFactor[1],
                        z = (float)mat.pbrMetallicRoughness.baseColorFactor[2]
                    };
                    // The factor needs four entries; an alpha of 0.25 gives transparency 0.75 and
                    // an opaque alpha of 1 gives 0.
                    data.transparency = 1 - (float)mat.pbrMetallicRoughness.baseColorFactor[3];
                }
                else
                {
                    data.diffuse_color = new Vector3() { x = (float)0.8, y = (float)0.8, z = (float)0.8 };
                }

                // A base texture is used only when the scene part has textures and render
                // appearance is on; the diffuse colour is then reset to white, replacing the
                // factor colour.
                if (Parser.CurrentScenePart.hasTexture && Parser.export_args.export_params.render_appearance &&
                    mat.pbrMetallicRoughness.baseColorTexture is not null)
                {
                    data.diffuse_map_id = CreateTexture(mat.pbrMetallicRoughness.baseColorTexture.index);
                    data.diffuse_color = new Vector3() { x = 1, y = 1, z = 1 };
                }
                // material_type is assigned only here and must be set before the table lookups
                // that index by it; without a PBR block it keeps whatever value data already
                // holds.
                data.material_type = (int)vimexp.MaterialDesc.MaterialType.METAL;
            }

            // The normal texture goes into the bump map slot.
            if (mat.normalTexture is not null && Parser.export_args.export_params.render_appearance)
            {
                data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NMT_NORMALMAP;
                data.bump_map_id = CreateTexture(mat.normalTexture.index);
            }

            SetBumpAmount();
            SetGlossiness();
            SetRoughness();
            CalculateId();
        }

        /// <summary>
        /// Maps a texture index to an image through jtextsources. GLB images are read from the
        /// binary buffer through their bufferView, base64 data URIs are decoded, and any other uri
        /// is passed on as a path. Written files go to the temp folder, named by the hash of
        /// Program.m_path plus the texture index, so different textures of one model get different
        /// names.
        /// </summary>
        private vimexp.Guid CreateTexture(int i)
        {
            int image_index = Parser.CurrentScenePart.jtextsources[i].source;
            string texPath = "";

            if (Parser.fileType == ChunkType.GLB)
            {
                // The file gets a .png extension when the MIME type contains "png", and .jpg
                // otherwise.
                var isPng = Parser.CurrentScenePart.jimages[image_index].mimeType.ToLower().Contains("png");
                var byteOffset = Parser.CurrentScenePart.bufferViews[Parser.CurrentScenePart.jimages[image_index].bufferView].byteOffset;
                var byteLength = Parser.CurrentScenePart.bufferViews[Parser.CurrentScenePart.jimages[image_index].bufferView].byteLength;

                using (var stream = new System.IO.MemoryStream(Parser.binaryBuffer))
                {
                    stream.Seek(byteOffset, System.IO.SeekOrigin.Begin);
                    var textureData = new byte[byteLength];

                    using var reader = new System.IO.BinaryReader(stream);
                    textureData = reader.ReadBytes((int)byteLength);
                    texPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), (Program.m_path.GetHashCode() + i).ToString() + (isPng ? ".png" : ".jpg"));

                    using var writer = new System.IO.BinaryWriter(System.IO.File.OpenWrite(texPath));
                    writer.Write(textureData);
                }
            }
            else
            {
                if (Parser.CurrentScenePart.jimages[image_index].uri.StartsWith("data:image/jpeg;base64,"))
                {
                    var textureData = Convert.FromBase64String(Parser.CurrentScenePart.jimages[image_index].uri["data:image/jpeg;base64,".Length..]);
                    texPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), (Program.m_path.GetHashCode() + i).ToString() + ".jpg");

                    using var writer = new System.IO.BinaryWriter(System.IO.File.OpenWrite(texPath));
                    writer.Write(textureData);
                }
                else if (Parser.CurrentScenePart.jimages[image_index].uri.StartsWith("data:image/png;base64,"))
                {
                    var textureData = Convert.FromBase64String(Parser.CurrentScenePart.jimages[image_index].uri["data:image/png;base64,".Length..]);
                    texPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), (Program.m_path.GetHashCode() + i).ToString() + ".png");

                    using var writer = new System.IO.BinaryWriter(System.IO.File.OpenWrite(texPath));
                    writer.Write(textureData);
                }
                else
                {
                    // A plain uri is left as it is; TextureDesc resolves it against the model's
                    // folder.
                    texPath = Parser.CurrentScenePart.jimages[image_index].uri;
                }
            }

            // The id is Guid.Empty when the file is missing. Only non-empty ids are added to the
            // scene part, but the caller still stores whatever id is returned.
            var texDesc = new TextureDesc(texPath);
            if (texDesc.Id != vimexp.Guid.Empty)
                Parser.CurrentScenePart.Add(texDesc);
            return texDesc.Id;
        }

        /// <summary>
        /// Each of the three tables has 18 entries indexed by material_type; a type outside 0 to 17
        /// throws IndexOutOfRangeException.
        /// </summary>
        private void SetBumpAmount()
        {
            float[] arr = new float[] {
                1 , 1 , 1 , 1 , 0.2f , 0.5f , 1 , 0.5f , 1 , 1 , 0.5f , 1 , 0.6f , 1 , 0.5f , 1 , 1 , 1
            };
            data.bumpamount = arr[data.material_type];
        }

        private void SetGlossiness()
        {
            float[] arr = new float[] {
                0.1f, 1.0f, 0.0f, 0.2f, 1.0f, 0.2f, 0.1f, 0.8f, 1.0f, 0.6f, 1.0f, 0.2f, 0.3f, 1.0f, 0.1f, 0.2f, 0.2f, 0.2f
            };
            data.glossness = arr[data.material_type];
        }

        private void SetRoughness()
        {
            float[] arr = new float[] {
                1.0f, 0.7f, 1.0f, 0.9f, 0.0f, 0.8f, 0.7f, 0.1f, 0.0f, 0.4f, 0.0f, 0.7f, 0.8f, 0.0f, 1.0f, 1.0f, 1.0f, 1.0f
            };
            data.roughness = arr[data.material_type];
        }
    }
}
