/*
 * Builds scene material records either from fixed defaults or from a model object's display
 * colour, and gives each one an Id hashed from its fields. GuidCalculate concatenates the name,
 * colour, map ids, scale, gloss and transparency, hashes that string with vim.Hash.Int and turns
 * the integer into a GUID. Materials with equal fields therefore share one Id.
 */
using System.Security.Cryptography;
using System.Text;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Catalogs = Tekla.Structures.Catalogs;
using vim;
using vimexp;

namespace Evvirel
{
    class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        public MaterialDesc()
        {
            data.name = string.Format("test material");
            data.diffuse_color = new Vector3() { x = 1, y = 1, z = 1 };
            data.glossness = 0.9f;
            GuidCalculate();
        }
        public MaterialDesc(ModelObject mo)
        {
            Tekla.Structures.Model.UI.Color c = new Tekla.Structures.Model.UI.Color();
            // Fields and Id are filled only when the object's representation colour can be read;
            // otherwise the fields stay as the base class left them and no Id is computed.
            if (ModelObjectVisualization.GetRepresentation(mo, ref c))
            {
                Part part = (mo as Part);
                if (part != null)
                {
                    data.name = part.Material.MaterialString;
                }

                data.diffuse_color = new Vector3() { x = (float)c.Red, y = (float)c.Green, z = (float)c.Blue};
                // Stored transparency is one minus the colour's transparency value; for example,
                // 0.25 becomes 0.75.
                data.transparency = 1.0f - (float)c.Transparency;
                
                GuidCalculate();
                
            }
        }
        public MaterialDesc(Catalogs.CatalogHandler CatalogHandler, Material m)
        {
            if (CatalogHandler.GetConnectionStatus())
            {
                CatalogHandler.GetMaterialItems().Current.Select(m.MaterialString);
            }
        }
        private void GuidCalculate()
        {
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
            Id = vimexp.Utils.IntToGUID(vim.Hash.Int(sb.ToString(), 0));
        }
    }
}
