/*
 * Task settings contracts: public settings expose a JSON-named type and version, and settings
 * objects support Clone and IsSameAs.
 */
using System.Text.Json.Serialization;
using vim;

namespace Scheduler.Library.Tasks;

public interface ITaskPublicSettings
{
    [JsonPropertyName("type"   )] SettingsType Type    { get; }
    [JsonPropertyName("version")] int          Version { get; }
}

public interface ITaskSettings
{
    public ITaskSettings Clone();
    
    public bool IsSameAs(ITaskSettings taskSettings);
}
