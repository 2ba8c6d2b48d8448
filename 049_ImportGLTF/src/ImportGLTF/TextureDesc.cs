/*
 * Builds a scene texture whose id hashes the texture name, or is Guid.Empty when the file is
 * missing.
 */
using vim;
using vimexp;
using Vimexp2 = vim.Vimexp2;

namespace ImportGLTF
{
    public class TextureDesc : Vimexp2.SceneTexture
    {
        public TextureDesc(string textureName)
        {
            // Rooted names such as temp files pass through Path.Combine unchanged; relative ones
            // resolve against the model file's folder.
            path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Program.m_path), textureName);
            if (System.IO.File.Exists(path))
            {
                var sceneTexture_code = vim.Hash.Long(textureName);
                Id = vimexp.Utils.LongToGUID(sceneTexture_code);
            }
            else
            {
                DorviLin.SLog.Write("Texture file not found: {0}", path);
                Id = vimexp.Guid.Empty;
            }
        }
    }
}
