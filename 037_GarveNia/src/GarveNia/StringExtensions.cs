// Written for the build: the path helper PlansExporter calls on its file names.
namespace GarveNia
{
    internal static class StringExtensions
    {
        internal static string ChangeExtension(this string path, string extension) => System.IO.Path.ChangeExtension(path, extension);
    }
}
