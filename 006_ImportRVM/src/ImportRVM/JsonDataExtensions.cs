// Written for the build: the typed getters the RVM importer calls on LitJson's JsonData (the parser's file
// info and attributes); LitJson 0.19 has them on IJsonWrapper only.
using LitJson;

namespace ImportRVM
{
    static class JsonDataExtensions
    {
        public static int GetInt(this JsonData data) => ((IJsonWrapper)data).GetInt();
        public static string GetString(this JsonData data) => ((IJsonWrapper)data).GetString();
    }
}
