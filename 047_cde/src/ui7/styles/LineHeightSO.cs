/*
 * Named line-height asset filled from a JSON token like the font sizes: the name comes from the
 * last path segment and the integer from "value" in its first child.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ui7.styles
{
    public class LineHeightSO : ScriptableObject, IFontConfigWithName, IUpdateableFromJson
    {
        [field: SerializeField]
        public string Name { get; set; }
        public int Value;

        public void UpdateValuesFromJson(JToken token)
        {
            Name = UpdateableFromJson.GetName(token);
            Value = token.First["value"].Value<int>();
        }
    }
}
