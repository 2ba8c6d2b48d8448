/*
 * Scene texture whose Id is a GUID built from a hash of the file name alone, ignoring the folder.
 */
using Autodesk.AutoCAD.GraphicsInterface;
using vim.Vimexp2;

namespace Evvirel
{
    public class TextureDesc : SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = _path;
            Id = vimexp.Utils.LongToGUID(vim.Hash.Long(System.IO.Path.GetFileName(path)));
        }
    }
}
