/*
 * Contract for assets refreshed from JSON tokens, plus a helper that names an asset by the last
 * dot-separated segment of a token path, e.g. "sizes.body" gives "body".
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ui7.styles
{
    public interface IUpdateableFromJson
    {
        void UpdateValuesFromJson(JToken token);
    }

    public static class UpdateableFromJson
    {

        public static string GetName(JToken token)
        {
            return token.Path.Split('.').Last();
        }
    }
}
