using System;
using System.Collections.Generic;
using ExportToIFC.IFC.Factories;
using ralveto;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Hierarchy;
using vim;

namespace ExportToIFC.IFC.Buildings
{
    /// <summary>
    /// One building with its site and storeys; FileFactory and the handlers are valid once it is
    /// constructed.
    /// </summary>
    public interface IIfcBuilding
    {
        IfcFileFactory FileFactory { get; }
        /// <summary>
        /// Aggregation relation that storeys are appended to.
        /// </summary>
        IntPtr ElementsHandler { get; }
        /// <summary>
        /// Building placement that storey placements are made relative to.
        /// </summary>
        IntPtr PlacementHandler { get; }
        IntPtr OwnerHistory { get; }
        // Handler to Geometric Representation Context of Project
        IntPtr GeometricRepresentationContext { get; }
        IntPtr DegreesUnit { get; }
        // Returns Site Location Matrix
        Matrix4 SitePlacement { get; }
        // Gets working with global levels: searches for gridModels inside, if it finds, writes them
        void WriteLevelsAndGrids(Matrix4 modelRotation, ModelScale modelScale, Dictionary<string, LevelDef> levels, List<List<GridDef>> gridModels);
        // Writes IFC object using object hierarchy
        void WriteObject(IObject obj);
    }
}
