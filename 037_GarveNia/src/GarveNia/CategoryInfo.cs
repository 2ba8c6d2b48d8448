// Written for the build: a category node of the export tree under a level (LevelInfo.Categories),
// holding its families by name (Scene.TryAddCategory / TryAddFamily).
using System.Collections.Generic;
using vim;

namespace GarveNia;

internal class CategoryInfo
{
    public int NodeId { get; set; }
    public EntityPath Path { get; set; }
    public Dictionary<string, FamilyInfo> Families { get; } = new();
}
