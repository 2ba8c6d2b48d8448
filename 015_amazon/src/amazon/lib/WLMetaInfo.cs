// Written for the build: the "data" of the getMetaInfo answer as RevisionControl.UpdateUserLicensesAsync
// reads it (Web.ResultJson.ReadObject); no file of the tree declares it. Only the member it reads.
using System.Text.Json;

namespace amazon.lib
{
    public class WLMetaInfo
    {
        /// <summary>The user's licences; null when the answer has none.</summary>
        public JsonElement? capaLicences { get; set; }
    }
}
