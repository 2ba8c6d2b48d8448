using System.Text.Json.Serialization;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		[JsonSerializable(typeof(JListProjects), GenerationMode = JsonSourceGenerationMode.Metadata)]
		internal partial class JListProjectsContext : JsonSerializerContext
		{
		}
	}
}
