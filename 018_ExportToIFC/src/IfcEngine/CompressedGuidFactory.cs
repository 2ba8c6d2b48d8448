using System.Text;

namespace ExportToIFC.IfcEngine
{
    /// <summary>
    /// Builds 22-character IFC GlobalIds from a new random GUID.
    /// </summary>
    public class CompressedGuidFactory
    {
        // Conversion table of a number and its BASE64 representation in ASCII
        private const string CONVERSION_TABLE_64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$"; // size = 64


        //  IfcGloballyUniqueIds can be inconsequent GUIDs or consequent GUIDs.
        //  - inconsequent GUIDs give redundancy of the information
        //  - consequent GUIDs enable self description of the information
        private const bool UseConsequentGuids = false;

        private static uint a0, a1, a2, a3, a4, a5;

        public static byte[] New()
        {
            // The string is returned as UTF-16 bytes, two bytes per character.
            return Encoding.Unicode.GetBytes(Build());
        }

        public static string Build()
        {
           var number = new uint[6];

            // The 16 bytes are read from last to first: one byte, then five groups of three bytes
            // each.
            var guid = System.Guid.NewGuid().ToByteArray();

            // a[0]: 1 byte
            number[0] = guid[15];

            // a[1]: 3 bytes
            uint twoBytes1 = guid[14];
            uint twoBytes2 = guid[13];

            number[1] = (twoBytes1 << 16) + (twoBytes2 << 8) + guid[12];

            // a[2]: 3 bytes
            twoBytes1 = guid[11];
            twoBytes2 = guid[10];

            number[2] = (twoBytes1 << 16) + (twoBytes2 << 8) + guid[9];

            // a[3]: 3 bytes
            twoBytes1 = guid[8];
            twoBytes2 = guid[7];

            number[3] = (twoBytes1 << 16) + (twoBytes2 << 8) + guid[6];

            // a[4]: 3 bytes
            twoBytes1 = guid[5];
            twoBytes2 = guid[4];

            number[4] = (twoBytes1 << 16) + (twoBytes2 << 8) + guid[3];

            // a[5]: 3 bytes
            twoBytes1 = guid[2];
            twoBytes2 = guid[1];

            number[5] = (twoBytes1 << 16) + (twoBytes2 << 8) + guid[0];

            string result = string.Empty;
            // The first block has a len of 3, giving 2 characters for the single byte (max 255 <
            // 64²). The other blocks use 4 characters for 24 bits (64⁴ = 2²⁴). That totals 2 + 5×4
            // = 22 characters.
            int iLen = 3;
            for (var i = 0; i < 6; ++i)
            {
                if (!Encode(number[i], out var block, 5, iLen))
                    return string.Empty;
                result += block;
                iLen = 5;
            }

            return result;
        }

        //  The number is BASE64 encoded to a string of (len - 1) characters,
        //  with the most significant digit leftmost.
        private static bool Encode(uint number/*input*/, out string code/*output*/, int numberOfElements, int len)
        {
            code = string.Empty;
            // code2 holds at most 4 characters, so len above 5 is rejected.
            if (len > 5)
                return false;

            // modifiable copy
            uint uiTmp = number;

            int iIndex = len - 1;
            char[] code2 = new char[5];

            for (var iTmp = 0; iTmp < iIndex; iTmp++)
            {
                code2[iIndex - iTmp - 1] = CONVERSION_TABLE_64[(int)(uiTmp % 64)];
                uiTmp /= 64;
            }

            if (uiTmp != 0) // data error (number does not fit into the requested length)
                return false;

            code = new string(code2, 0, len - 1);

            return true;
        }
    }
}
