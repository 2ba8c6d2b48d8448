/*
 * Builds scene materials for 12d elements whose diffuse colour comes from a "colour" child. The
 * no-argument constructor gives a light grey. The XmlNode constructor starts from a slightly
 * darker grey and replaces it from either the indexed byte table or the named-colour dictionary.
 * Both constructors call CalculateId only after the colour has its final value.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using vim;
using vim.Vimexp2;
using vimexp;

namespace Import12d
{
    class Material : SceneMaterial
    {
        /// <summary>
        /// Used when there is no node to read, with 0.9 on every channel.
        /// </summary>
        public Material()
        {
            data.diffuse_color = new Vector3 { x = 0.9f, y = 0.9f, z = 0.9f };
            CalculateId();
        }

        /// <summary>
        /// Only the first "colour" child whose text starts with "acad" is examined; each path
        /// inside that branch breaks out of the loop, so later colour children are ignored. Colour
        /// text without that prefix leaves the 0.8 grey in place.
        /// </summary>
        public Material(XmlNode node)
        {
            data.diffuse_color = new Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
            foreach (XmlNode child in node)
            {
                if (child.Name == "colour" && child.InnerText.StartsWith("acad"))
                {
                    // The text after the four-letter prefix must parse as an integer no greater
                    // than 255; int.TryParse accepts leading spaces, so "acad 3" yields index 3,
                    // which reads bytes 9, 10 and 11 and divides each by 255 to get channels in
                    // the 0 to 1 range.
                    if (int.TryParse(child.InnerText.Substring(4), out int index) && index <= 255)
                    {
                        data.diffuse_color = new Vector3
                        {
                            x = m_colors[index * 3] / 255f,
                            y = m_colors[index * 3 + 1] / 255f,
                            z = m_colors[index * 3 + 2] / 255f
                        };
                        break;
                    }
                    // Text such as "acad Plot Colour Red" fails the integer parse and falls
                    // through to a suffix match against the dictionary keys; no key is a suffix of
                    // another, so at most one applies, and an unmatched name keeps the default
                    // grey.
                    if (child.InnerText.StartsWith("acad Plot Colour"))
                    {
                        foreach (KeyValuePair<string, Vector3> color in acad_colors)
                        {
                            if (child.InnerText.EndsWith(color.Key))
                                data.diffuse_color = color.Value;
                        }
                    }
                    break;
                }
            }
            // Reached on every path, including the breaks, which only leave the foreach.
            CalculateId();
        }

        /// <summary>
        /// Named colours as RGB channels in the 0 to 1 range, looked up by the ending of the colour
        /// text rather than by exact key.
        /// </summary>
        private static Dictionary<string, Vector3> acad_colors = new Dictionary<string, Vector3>()
          {
            { "White", new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f } },
            { "Red", new Vector3 { x = 1.0f, y = 0.0f, z = 0.0f } },
            { "Green", new Vector3 { x = 0.0f, y = 1.0f, z = 0.0f } },
            { "Cyan", new Vector3 { x = 0.0f, y = 1.0f, z = 1.0f } },
            { "Blue", new Vector3 { x = 0.0f, y = 0.0f, z = 1.0f } },
            { "Magenta", new Vector3 { x = 1.0f, y = 0.0f, z = 1.0f } },
            { "Yellow", new Vector3 { x = 1.0f, y = 1.0f, z = 0.0f } },
            { "Orange", new Vector3 { x = 1.0f, y = 0.5f, z = 0.0f } },
            { "Purple", new Vector3 { x = 0.8f, y = 0.53f, z = 0.6f } },
            { "Brown", new Vector3 { x = 0.47f, y = 0.33f, z = 0.28f } }
          };
        /// <summary>
        /// Three bytes per index, read as red, green and blue at offsets index*3, index*3+1 and
        /// index*3+2 and scaled by 1/255 when a material is built.
        /// </summary>
        private static byte[] m_colors = new byte[]
        {
          0, 0, 0, 255, 0, 0, 255, 255, 0, 0, 255, 0,
          0, 255, 255, 0, 0, 255, 255, 0, 255, 255, 255, 255,
          65, 65, 65, 128, 128, 128, 255, 0, 0, 255, 170, 170,
          189, 0, 0, 189, 126, 126, 129, 0, 0, 129, 86, 86,
          104, 0, 0, 104, 69, 69, 79, 0, 0, 79, 53, 53,
          255, 63, 0, 255, 191, 170, 189, 46, 0, 189, 141, 126,
          129, 31, 0, 129, 96, 86, 104, 25, 0, 104, 78, 69,
          79, 19, 0, 79, 59, 53, 255, 127, 0, 255, 212, 170,
          189, 94, 0, 189, 157, 126, 129, 64, 0, 129, 107, 86,
          104, 52, 0, 104, 86, 69, 79, 39, 0, 79, 66, 53,
          255, 191, 0, 255, 234, 170, 189, 141, 0, 189, 173, 126,
          129, 96, 0, 129, 118, 86, 104, 78, 0, 104, 95, 69,
          79, 59, 0, 79, 73, 53, 255, 255, 0, 255, 255, 170,
          189, 189, 0, 189, 189, 126, 129, 129, 0, 129, 129, 86,
          104, 104, 0, 104, 104, 69, 79, 79, 0, 79, 79, 53,
          191, 255, 0, 234, 255, 170, 141, 189, 0, 173, 189, 126,
          96, 129, 0, 118, 129, 86, 78, 104, 0, 95, 104, 69,
          59, 79, 0, 73, 79, 53, 127, 255, 0, 212, 255, 170,
          94, 189, 0, 157, 189, 126, 64, 129, 0, 107, 129, 86,
          52, 104, 0, 86, 104, 69, 39, 79, 0, 66, 79, 53,
          63, 255, 0, 191, 255, 170, 46, 189, 0, 141, 189, 126,
          31, 129, 0, 96, 129, 86, 25, 104, 0, 78, 104, 69,
          19, 79, 0, 59, 79, 53, 0, 255, 0, 170, 255, 170,
          0, 189, 0, 126, 189, 126, 0, 129, 0, 86, 129, 86,
          0, 104, 0, 69, 104, 69, 0, 79, 0, 53, 79, 53,
          0, 255, 63, 170, 255, 191, 0, 189, 46, 126, 189, 141,
          0, 129, 31, 86, 129, 96, 0, 104, 25, 69, 104, 78,
          0, 79, 19, 53, 79, 59, 0, 255, 127, 170, 255, 212,
          0, 189, 94, 126, 189, 157, 0, 129, 64, 86, 129, 107,
          0, 104, 52, 69, 104, 86, 0, 79, 39, 53, 79, 66,
          0, 255, 191, 170, 255, 234, 0, 189, 141, 126, 189, 173,
          0, 129, 96, 86, 129, 118, 0, 104, 78, 69, 104, 95,
          0, 79, 59, 53, 79, 73, 0, 255, 255, 170, 255, 255,
          0, 189, 189, 126, 189, 189, 0, 129, 129, 86, 129, 129,
          0, 104, 104, 69, 104, 104, 0, 79, 79, 53, 79, 79,
          0, 191, 255, 170, 234, 255, 0, 141, 189, 126, 173, 189,
          0, 96, 129, 86, 118, 129, 0, 78, 104, 69, 95, 104,
          0, 59, 79, 53, 73, 79, 0, 127, 255, 170, 212, 255,
          0, 94, 189, 126, 157, 189, 0, 64, 129, 86, 107, 129,
          0, 52, 104, 69, 86, 104, 0, 39, 79, 53, 66, 79,
          0, 63, 255, 170, 191, 255, 0, 46, 189, 126, 141, 189,
          0, 31, 129, 86, 96, 129, 0, 25, 104, 69, 78, 104,
          0, 19, 79, 53, 59, 79, 0, 0, 255, 170, 170, 255,
          0, 0, 189, 126, 126, 189, 0, 0, 129, 86, 86, 129,
          0, 0, 104, 69, 69, 104, 0, 0, 79, 53, 53, 79,
          63, 0, 255, 191, 170, 255, 46, 0, 189, 141, 126, 189,
          31, 0, 129, 96, 86, 129, 25, 0, 104, 78, 69, 104,
          19, 0, 79, 59, 53, 79, 127, 0, 255, 212, 170, 255,
          94, 0, 189, 157, 126, 189, 64, 0, 129, 107, 86, 129,
          52, 0, 104, 86, 69, 104, 39, 0, 79, 66, 53, 79,
          191, 0, 255, 234, 170, 255, 141, 0, 189, 173, 126, 189,
          96, 0, 129, 118, 86, 129, 78, 0, 104, 95, 69, 104,
          59, 0, 79, 73, 53, 79, 255, 0, 255, 255, 170, 255,
          189, 0, 189, 189, 126, 189, 129, 0, 129, 129, 86, 129,
          104, 0, 104, 104, 69, 104, 79, 0, 79, 79, 53, 79,
          255, 0, 191, 255, 170, 234, 189, 0, 141, 189, 126, 173,
          129, 0, 96, 129, 86, 118, 104, 0, 78, 104, 69, 95,
          79, 0, 59, 79, 53, 73, 255, 0, 127, 255, 170, 212,
          189, 0, 94, 189, 126, 157, 129, 0, 64, 129, 86, 107,
          104, 0, 52, 104, 69, 86, 79, 0, 39, 79, 53, 66,
          255, 0, 63, 255, 170, 191, 189, 0, 46, 189, 126, 141,
          129, 0, 31, 129, 86, 96, 104, 0, 25, 104, 69, 78,
          79, 0, 19, 79, 53, 59, 51, 51, 51, 80, 80, 80,
          105, 105, 105, 130, 130, 130, 190, 190, 190, 255, 255, 255
        };
    }
}
