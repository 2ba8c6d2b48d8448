/*
 * Writes a texture image into a scene's binary stream and registers its TextureDesc in the scene
 * definition. Save records the stream position as the texture's storage offset. If a .jpg with the
 * same base name sits in the same folder, Save uses that file instead. It then writes the file
 * length followed by the raw file bytes in 64 KB chunks. Failures other than IO return false,
 * while IO exceptions reach the caller.
 */
using System;
using System.IO;
using vimexp;

namespace vim.Vimexp2
{
    public class SceneTexture: IVIMEXP_Object
    {
        public readonly vimexp.TextureDesc data = new vimexp.TextureDesc();
        public vimexp.Guid Id
        {
            get { return data.id; }
            protected set { data.id = value; }
        }

        public string path
        {
            get { return data.file_name; }
            protected set { data.file_name = value; }
        }

        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.TEXTURE; }
        }

        public ushort VIMEXP_object_version
        {
            get { return 1; }
        }

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            try
            {
                sceneDef.textures = sceneDef.textures ?? new System.Collections.Generic.List<vimexp.TextureDesc>();
                // The offset is taken before the length prefix, so it points at the 8-byte long
                // written below, not at the image bytes.
                data.storage = new StorageDef();                                                
                data.storage.offset = writer.BaseStream.Position;

                FileStream fs = null;
                // try to locate first .jpg version of material 
                string testPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".jpg");
                if (File.Exists(testPath))
                {
                    // The path setter writes data.file_name, so the substituted .jpg name is what
                    // the scene records.
                    path = testPath;
                }

                try
                {
                    fs = File.OpenRead(path);
                    bool repeat = true;
                    byte[] buffer = new byte[64*1024];
                    writer.Write(fs.Length);//probably now usefull but we should have a chance to skip some parts in future

                    while (repeat)
                    {
                        int bytesRead = 0;
                        ralveto.Utils.TryIO(() =>
                        {
                            bytesRead = fs.Read(buffer, 0, buffer.Length);
                        }, "readTexure", true);

                        // A read of zero bytes means end of file; the writer is flushed once and
                        // the loop stops.
                        if (bytesRead > 0)
                        {
                            writer.Write(buffer, 0, bytesRead);
                        }
                        else
                        {
                            writer.Flush();
                            repeat = false;
                        }
                    }
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs.Dispose();
                    }

                    // This runs in finally, so the descriptor is registered even when reading
                    // throws; Contains keeps a repeated Save from adding it twice.
                    if (!sceneDef.textures.Contains(data))
                    {
                        sceneDef.textures.Add(data);
                    }
                }
            }
            catch (Exception e)
            {
                // An IOException, such as a missing file reported by OpenRead, is rethrown; any
                // other exception becomes a false result.
                if (e is IOException)
                {
                    throw;
                }
                return false;
            }

            return true;
        }
    }
}
