// Written for the build: Ifc.IfcGuid (the callers' "cs_lib/Ifc/IfcGuid.cs"), the 22-character
// compressed IFC GlobalId of a Guid and back: the 128 bits of the Guid, in its text order, as one
// 2-bit and 21 6-bit digits of the IFC base-64 alphabet.
using System;
using System.Text;

namespace Ifc
{
    public static class IfcGuid
    {
        const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>The 22-character IFC form of <paramref name="guid"/>.</summary>
        public static string ToIfcGuid(Guid guid)
        {
            var bytes = TextOrderBytes(guid);
            var sb = new StringBuilder(22);
            int bit = 0;
            for (int i = 0; i < 22; i++)
            {
                int width = i == 0 ? 2 : 6, value = 0;
                for (int k = 0; k < width; k++, bit++)
                    value = (value << 1) | ((bytes[bit >> 3] >> (7 - (bit & 7))) & 1);
                sb.Append(Digits[value]);
            }
            return sb.ToString();
        }

        /// <summary>The Guid of a 22-character IFC GlobalId; FormatException for any other text.</summary>
        public static Guid FromIfcGuid(string ifcGuid)
        {
            if (ifcGuid == null || ifcGuid.Length != 22)
                throw new FormatException($"'{ifcGuid}' is not a 22-character IFC GUID");
            var bytes = new byte[16];
            int bit = 0;
            for (int i = 0; i < 22; i++)
            {
                int value = Digits.IndexOf(ifcGuid[i]), width = i == 0 ? 2 : 6;
                if (value < 0 || value >= (1 << width))
                    throw new FormatException($"'{ifcGuid}' is not an IFC GUID");
                for (int k = width - 1; k >= 0; k--, bit++)
                    if (((value >> k) & 1) != 0)
                        bytes[bit >> 3] |= (byte)(0x80 >> (bit & 7));
            }
            var hex = new StringBuilder(32);
            foreach (var b in bytes)
                hex.Append(b.ToString("x2"));
            return new Guid(hex.ToString());
        }

        static byte[] TextOrderBytes(Guid guid)
        {
            var hex = guid.ToString("N");
            var bytes = new byte[16];
            for (int i = 0; i < 16; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
