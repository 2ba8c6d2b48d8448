/*
 * Builds export scene materials from a Rhino layer, an object, a render material, or a Material
 * paired with its object. Each constructor fills the inherited data record with a name, colours
 * scaled from 0–255 bytes to 0–1 floats, gloss and texture links, then sets the Id. Most
 * constructors hash the filled fields into the Id, so sources with the same description share one;
 * the render-material constructor uses the base CalculateId instead. Textures found on disk become
 * TextureDesc objects added to the export scene.
 */
using System;
using System.Linq;
using System.Text;
using vim;
using Rhino;
using Rhino.DocObjects;

namespace Evvirel
{
	partial class MaterialDesc : vim.Vimexp2.SceneMaterial
	{
		/// <summary>
		/// Read by the Material constructor right after ApplyRenderMaterial; while it is false, the
		/// Material's own diffuse, specular, transparency and shine values are written.
		/// </summary>
		public bool b_diffuse_found = false;

		public MaterialDesc(Rhino.DocObjects.Layer layer)
		{
			this.data.name = $"Color of layer {layer.Name}";
			// A layer with a render material takes its colour from that Material;
			// otherwise the layer colour is used.
			if (layer.RenderMaterialIndex != -1)
			{
				Rhino.DocObjects.Material rhinoMaterial = RhinoDoc.ActiveDoc.Materials[layer.RenderMaterialIndex];
				// Each byte channel is divided by 255, so a red of 128 becomes about 0.502.
				this.data.diffuse_color = new vim.Vector3() { x = rhinoMaterial.DiffuseColor.R / 255.0f, y = rhinoMaterial.DiffuseColor.G / 255.0f, z = rhinoMaterial.DiffuseColor.B / 255.0f };
			}
			else
			{
				this.data.diffuse_color = new vim.Vector3() { x = layer.Color.R / 255.0f, y = layer.Color.G / 255.0f, z = layer.Color.B / 255.0f };
			}
			this.data.glossness = 0.9f;
			GuidCalculate();
		}

		public MaterialDesc(Rhino.DocObjects.RhinoObject robj)
		{
			this.data.name = $"Color of object {robj.Attributes.Name}";
			this.data.diffuse_color = new vim.Vector3() { x = robj.Attributes.ObjectColor.R / 255.0f, y = robj.Attributes.ObjectColor.G / 255.0f, z = robj.Attributes.ObjectColor.B / 255.0f };
			this.data.glossness = 0.9f;
			GuidCalculate();
		}
        public MaterialDesc(Rhino.Render.RenderMaterial rmat)
        {
			if (rmat != null)
			{
				this.data.name = rmat.Name;
				ApplyRenderMaterial(rmat);
			}

			base.CalculateId();
		}
		public MaterialDesc(Rhino.DocObjects.Material rmat, Rhino.DocObjects.RhinoObject robj)
		{
			if (rmat != null)
			{
				this.data.name = rmat.Name;
				if (rmat.RenderMaterial != null)
				{
					ApplyRenderMaterial(rmat.RenderMaterial);
				}
				if (!b_diffuse_found)
				{
					this.data.diffuse_color = new vim.Vector3() { x = rmat.DiffuseColor.R / 255.0f, y = rmat.DiffuseColor.G / 255.0f, z = rmat.DiffuseColor.B / 255.0f };
					this.data.specular_color = new vim.Vector3() { x = rmat.SpecularColor.R / 255.0f, y = rmat.SpecularColor.G / 255.0f, z = rmat.SpecularColor.B / 255.0f };
					this.data.transparency = (float)rmat.Transparency;
					// Shine is scaled like a byte colour: a Shine of 51 gives a glossness of 0.2.
					this.data.glossness = (float)((double)rmat.Shine / 255.0d);
				}


				bool bFoundDiffuse = false;
				Rhino.DocObjects.Texture texture = rmat.GetBitmapTexture();
				if (texture != null)
				{
					String strName = texture.FileName;
					// A texture path that no longer exists is retried by its bare file name
					// through the document's file search; if that also fails, the texture is
					// skipped.
					if (!System.IO.File.Exists(strName))
					{
						strName = RhinoDoc.ActiveDoc.FindFile(System.IO.Path.GetFileName(strName));
					}

					if (System.IO.File.Exists(strName))
					{
						// The lengths of the first two rows of the UVW transform give the u and v
						// repeat: a transform scaling u by 2 and v by 3 yields scale (2, 3).
						Rhino.Geometry.Vector3d uDirection = new Rhino.Geometry.Vector3d(texture.UvwTransform.M00, texture.UvwTransform.M01, texture.UvwTransform.M02);
						Rhino.Geometry.Vector3d vDirection = new Rhino.Geometry.Vector3d(texture.UvwTransform.M10, texture.UvwTransform.M11, texture.UvwTransform.M12);


						TextureDesc tex = new TextureDesc(strName);
						this.data.diffuse_map_id = tex.Id;
						this.data.scale = new vim.Vector2() { x = (float)uDirection.Length, y = (float)vDirection.Length };
						robj.GetTextureChannels();
						this.data.diffuse_color = new vim.Vector3() { x = 1.0f, y = 1.0f, z = 1.0f };

						Export.GetScene().Add(tex);
					}
				}


				texture = rmat.GetBumpTexture();
				if (texture != null)
				{
					String strName = texture.FileName;
					if (!System.IO.File.Exists(strName))
					{
						strName = RhinoDoc.ActiveDoc.FindFile(System.IO.Path.GetFileName(strName));
					}

					if (System.IO.File.Exists(strName))
					{
						TextureDesc tex = new TextureDesc(strName);
						this.data.bump_map_id = tex.Id;
						int[] texCoord = robj.GetTextureChannels();
						if (texCoord?.Length > 0 && !bFoundDiffuse)
						{
							// Bump scale and offset come from the object's mapping on its first
							// texture channel, not from the bitmap's transform; the u scale is
							// stored negated and the offset is the translation column (M03, M13).
							Rhino.Render.TextureMapping texMap = robj.GetTextureMapping(texCoord[0]);
							if (texMap != null)
							{
								Rhino.Geometry.Vector3d uDirection = new Rhino.Geometry.Vector3d(texMap.UvwTransform.M00, texMap.UvwTransform.M01, texMap.UvwTransform.M02);
								Rhino.Geometry.Vector3d vDirection = new Rhino.Geometry.Vector3d(texMap.UvwTransform.M10, texMap.UvwTransform.M11, texMap.UvwTransform.M12);
								this.data.scale = new vim.Vector2() { x = (float)(-uDirection.Length), y = (float)vDirection.Length };
								this.data.offset = new vim.Vector2() { x = (float)texMap.UvwTransform.M03, y = (float)texMap.UvwTransform.M13 };
							}
						}

						this.data.bumpamount = 0.9f;
					}
				}
			}
			GuidCalculate();
		}

		void GuidCalculate()
        {
			// The hashed string joins name, diffuse colour, diffuse map Id, scale, glossness,
			// transparency and bump map Id; specular colour, offset and bump amount are left out,
			// so materials differing only in those share an Id.
			StringBuilder sb = new StringBuilder();
			sb.Append(data.name);
			sb.Append(data.diffuse_color.x);
			sb.Append(data.diffuse_color.y);
			sb.Append(data.diffuse_color.z);
			sb.Append(data.diffuse_map_id);
			sb.Append(data.scale.x);
			sb.Append(data.scale.y);
			sb.Append(data.glossness);
			sb.Append(data.transparency);
			sb.Append(data.bump_map_id);

			base.Id = vimexp.Utils.IntToGUID(Hash.Int(sb.ToString(), 0));
		}

    }
}
