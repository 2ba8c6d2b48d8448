// Written from its callers (the MaterialDesc constructors): the part of MaterialDesc that reads a render material.
namespace Evvirel
{
	partial class MaterialDesc
	{
		/// <summary>
		/// Takes the colours, transparency and shine of the plain material the render material simulates
		/// (channels scaled from 0-255 to 0-1, shine from 0-255 to 0-1) and marks the diffuse colour as
		/// found, so the constructors keep it instead of the plain Rhino material's.
		/// </summary>
		void ApplyRenderMaterial(Rhino.Render.RenderMaterial rmat)
		{
			Rhino.DocObjects.Material simulated = null;
			rmat.SimulateMaterial(ref simulated, true);
			if (simulated == null)
				return;
			this.data.diffuse_color = new vim.Vector3() { x = simulated.DiffuseColor.R / 255.0f, y = simulated.DiffuseColor.G / 255.0f, z = simulated.DiffuseColor.B / 255.0f };
			this.data.specular_color = new vim.Vector3() { x = simulated.SpecularColor.R / 255.0f, y = simulated.SpecularColor.G / 255.0f, z = simulated.SpecularColor.B / 255.0f };
			this.data.transparency = (float)simulated.Transparency;
			this.data.glossness = (float)(simulated.Shine / 255.0d);
			b_diffuse_found = true;
		}
	}
}
