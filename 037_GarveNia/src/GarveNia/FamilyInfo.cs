/*
 * Holds a family's name, node id, path and an initially empty name-to-int map of types.
 */
using System.Collections.Generic;
using vim;

namespace GarveNia;

internal class FamilyInfo
{
    public string Name { get; set; }
    public int NodeId { get; set; }

    public EntityPath Path { get; set; }
    public Dictionary<string, int> Types { get; } = new();
}
