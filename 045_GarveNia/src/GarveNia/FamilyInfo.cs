/*
 * Holds a family's name, node id and entity path, plus a map from type name to an integer.
 */
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Revit.DB;
using vim;

namespace GarveNia
{
    internal class FamilyInfo
    {
        public string Name { get; set; }
        public int NodeId { get; set; }
        public EntityPath Path { get; set; }
        
        public Dictionary<string, int> Types { get; } = new Dictionary<string, int>();
    }
}
