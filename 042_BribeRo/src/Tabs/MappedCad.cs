/*
 * Wraps a CAD entry and gives it a display name, with a null CAD standing for the append-as-new
 * choice.
 */
using System.Text;
using static ralveto.Project;
using PellaTia;

namespace BribeRo.Tabs
{
    public class MappedCad
    {
        private string _cachedName;

        public MappedCad(Cad cad)
        {
            Cad = cad;
        }
        
        /// <summary>
        /// The name is built on the first read and cached for every later read.
        /// </summary>
        public string Name => _cachedName ?? (_cachedName = CreateName(Cad));

        public Cad Cad { get; }

        private static string CreateName(Cad cad)
        {
            if (cad == null)
            {
                return Resources.Export_AppendAsNew;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(cad.GetModelName());

            // A non-empty user name from the link's root is added in parentheses, so model M
            // linked by user U reads "M (U)".
            string revitCloudUserName = cad.link?.root?.UserName;
            if (!string.IsNullOrEmpty(revitCloudUserName))
            {
                sb.Append($" ({revitCloudUserName})");
            }

            return sb.ToString();
        }
    }
}
