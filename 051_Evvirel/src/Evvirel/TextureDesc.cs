using vim;
using vimexp = vim.Vimexp2;

namespace Evvirel
{
	class TextureDesc : vimexp.SceneTexture
	{

		/// <summary>
		/// The Id depends only on the file name, not the folder, so files with the same name in
		/// different folders get the same Id.
		/// </summary>
		public TextureDesc(string _path)
		{
			path = _path;
			Id = vim.Vimexp2.Utils.LongToGUID(Hash.Long(System.IO.Path.GetFileName(path), 0), 0);
		}   

	}
}
