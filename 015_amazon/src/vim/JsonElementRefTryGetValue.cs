// Written for the build: the ref overloads of JsonElement.TryGetValue that RevisionControl.ProgressBridgesAndResults/.SsoRequests/.OnlineSsoUserLicenses call
// (declared nowhere in the tree). Unlike vim.JsonExtMethods' out overloads they leave the value as it was when
// the key is missing or of another kind (see the comments at the callers in RevisionControl.ProgressBridgesAndResults.cs).
using System.Text.Json;

namespace vim
{
    public static class JsonExtRefMethods
    {
        public static bool TryGetValue(this JsonElement JsonElement, string property, ref JsonElement value)
        {
            if (!JsonExtMethods.TryGetValue(JsonElement, property, out JsonElement found))
                return false;
            value = found;
            return true;
        }

        public static bool TryGetValue(this JsonElement JsonElement, string property, ref bool value)
        {
            if (!JsonExtMethods.TryGetValue(JsonElement, property, out bool found))
                return false;
            value = found;
            return true;
        }
    }
}
