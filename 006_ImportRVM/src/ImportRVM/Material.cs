/*
 * Scene materials: a light grey material named "default", or one built from a color array whose
 * fourth value sets transparency.
 */
using vim;
using vim.Vimexp2;

namespace ImportRVM
{
    public class Material : SceneMaterial
    {
        public Material() : base()
        {
            data.name = "default";
            data.diffuse_color = new vim.Vector3() { x = 0.9f, y = 0.9f, z = 0.9f };
            CalculateId();
        }

        /// <summary>
        /// colors must hold at least four values, read as three color channels and then
        /// transparency; the id is calculated only after all fields are set.
        /// </summary>
        public Material(double[] colors) : base()
        {
            data.diffuse_color = new vim.Vector3() { x = (float)colors[0], y = (float)(colors[1]), z = (float)(colors[2]) };
            data.transparency = (float)colors[3];
            CalculateId();
        }
    }
}
