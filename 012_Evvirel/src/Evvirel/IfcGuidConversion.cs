using System;

namespace Evvirel
{
    /// <summary>
    /// IFC GlobalId text (22 characters of the IFC base-64 alphabet) to and from a GUID, as the
    /// IFC standard compresses them: the 16 GUID bytes (in the GUID's textual order) make a 128-bit
    /// number written as one 2-bit digit and 21 6-bit digits.
    /// </summary>
    public static class IfcGuidConversion
    {
        const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        static byte[] TextOrderBytes(Guid guid)
        {
            var b = guid.ToByteArray();
            // Guid.ToByteArray stores the first three fields little-endian; the IFC form reads the
            // bytes in the order the GUID's text shows them.
            return new[] { b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15] };
        }

        public static IfcGloballyUniqueId ConvertToIfcGuid(Guid guid)
        {
            var bytes = TextOrderBytes(guid);
            var chars = new char[22];
            // 16 bytes = 2 + 6 * 21 bits: the first digit takes the top 2 bits of byte 0.
            ulong hi = 0, lo = 0;
            for (int i = 0; i < 8; i++) hi = (hi << 8) | bytes[i];
            for (int i = 8; i < 16; i++) lo = (lo << 8) | bytes[i];
            for (int i = 21; i >= 0; i--)
            {
                chars[i] = Alphabet[(int)(lo & 63)];
                lo = (lo >> 6) | ((hi & 63) << 58);
                hi >>= 6;
            }
            return new IfcGloballyUniqueId(new string(chars));
        }

        /// <summary>The GUID of a 22-character IFC GlobalId; Guid.Empty when the text is not one.</summary>
        public static Guid ConvertIfcGuidToSystemGuid(IfcGloballyUniqueId ifcGuid)
        {
            string s = ifcGuid?.value;
            if (s == null || s.Length != 22) return Guid.Empty;
            ulong hi = 0, lo = 0;
            foreach (char c in s)
            {
                int d = Alphabet.IndexOf(c);
                if (d < 0) return Guid.Empty;
                hi = (hi << 6) | (lo >> 58);
                lo = (lo << 6) | (uint)d;
            }
            var t = new byte[16];
            for (int i = 15; i >= 8; i--) { t[i] = (byte)lo; lo >>= 8; }
            for (int i = 7; i >= 0; i--) { t[i] = (byte)hi; hi >>= 8; }
            return new Guid(new[] { t[3], t[2], t[1], t[0], t[5], t[4], t[7], t[6], t[8], t[9], t[10], t[11], t[12], t[13], t[14], t[15] });
        }
    }
}
