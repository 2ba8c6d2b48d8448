/*
 * Writes the file's opening chunk: four signature characters, one byte each under the saver's
 * UTF-8 writer, then the int format version 2.
 */
using System.IO;
using amazon.lib;
using vimexp;
using System.Text.Json;

namespace vim.Vimexp2 {
    class VIMEXP_header : IVIMEXP_Object {
        public const int CurrentVersion = 2;
        static public readonly char[] Signature = { 'V', 'X', 'P', '2' };

        public VIMEXP_TYPE VIMEXP_object_type => VIMEXP_TYPE.HEADER;

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef) {
            writer.Write(Signature);
            writer.Write(CurrentVersion);

            return true;
        }
    }
}
