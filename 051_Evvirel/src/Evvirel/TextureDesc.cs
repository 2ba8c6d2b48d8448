/*
 * The texture Id is hashed from the file name alone, ignoring its folder.
 */
using vim;

namespace Evvirel
{
	class TextureDesc : vim.Vimexp2.SceneTexture
	{

		public TextureDesc(string _path)
		{
			path = _path;
			Id = vimexp.Utils.LongToGUID(Hash.Long(System.IO.Path.GetFileName(path), 0), 0);
		}   

	}
}
