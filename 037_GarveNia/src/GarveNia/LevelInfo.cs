/*
 * Holds a level's name, node id and categories keyed by int.
 */
using System.Collections.Generic;
using vim;

namespace GarveNia;

internal class LevelInfo
{
    private EntityPath _path;
    public string Name { get; set; }
    public int NodeId { get; set; }
    /// <summary>
    /// Cached on first read, so later Name changes don't update it.
    /// </summary>
    public EntityPath Path => _path ?? (_path = EntityPath.CreateFromName(Name ?? ""));
    public Dictionary<int, CategoryInfo> Categories { get; } = new();
}
