/*
 * Holds a level's name, node id and categories keyed by integer.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using vim;

namespace GarveNia
{
    class LevelInfo
    {
        public string Name { get; set; }
        public int NodeId { get; set; }
        /// <summary>
        /// Cached on first read, so a later change to Name does not update it.
        /// </summary>
        public EntityPath Path => _path ?? (_path = EntityPath.CreateFromName(Name ?? ""));
        public Dictionary<int, CategoryInfo> Categories { get; } = new Dictionary<int, CategoryInfo>();
        
        private EntityPath _path;
    }
}
