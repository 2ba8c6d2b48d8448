/*
 * Font-weight asset holding a Font; UpdateValuesFromJson sets Name from the string under "value"
 * in the token's first child, not from the path.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ui7.styles
{
	public class FontWeightSO : ScriptableObject, IFontConfigWithName, IUpdateableFromJson
	{
		[field: SerializeField]
		public string Name { get; set; }
		public Font Font;

		public void UpdateValuesFromJson(JToken token)
		{
			Name = token.First["value"].Value<string>();
		}
	}
}
