/*
 * Turns a Revit built-in category into a bit mask of the disciplines whose category lists contain
 * it. The static constructor fills each list and builds an integer hash set from it, and
 * FromBuiltInCategory tests the category against every set.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using amazon.lib;

namespace GarveNia
{
  static class Discipline
  {

    /// <summary>
    /// Each discipline is one bit, so a category found in several lists carries several bits, and
    /// None means no match.
    /// </summary>
    enum DisciplineType
    {
      None = 0,
      Architecture = (1 << 0),
      Structure = (1 << 1),
      Mechanical = (1 << 2),
      Electrical = (1 << 3),
      Pipes = (1 << 4),
    }

    static IEnumerable<BuiltInCategory> Architecture
    {
      get;
    }
    static IEnumerable<BuiltInCategory> Structure
    {
      get;
    }
    static IEnumerable<BuiltInCategory> Mechanical
    {
      get;
    }
    static IEnumerable<BuiltInCategory> Electrical
    {
      get;
    }
    static IEnumerable<BuiltInCategory> Pipes
    {
      get;
    }

    /// <summary>
    /// Integer copies of the category lists, used for the lookups in FromBuiltInCategory.
    /// </summary>
    static HashSet<int> ArchitectureSet
    {
      get;
    }
    static HashSet<int> StructureSet
    {
      get;
    }
    static HashSet<int> MechanicalSet
    {
      get;
    }
    static HashSet<int> ElectricalSet
    {
      get;
    }

    static HashSet<int> PipesSet
    {
      get;
    }

    // The category lists were lost from this file; rebuilt from the categories the plug-in exports.
    static Discipline()
    {
      Architecture = new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Ramps, BuiltInCategory.OST_Rooms,
        BuiltInCategory.OST_Areas, BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_Furniture,
        BuiltInCategory.OST_Columns, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Planting, BuiltInCategory.OST_Entourage, BuiltInCategory.OST_Topography };
      Structure = new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_WallsStructure,
        BuiltInCategory.OST_FloorsStructure, BuiltInCategory.OST_RoofsStructure, BuiltInCategory.OST_CeilingsStructure };
      Mechanical = new[] { BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_MEPSpaces, BuiltInCategory.OST_AnalyticSpaces };
      Electrical = new[] { BuiltInCategory.OST_LightingFixtureSource };
      Pipes = new[] { BuiltInCategory.OST_PipeAccessory };
      // The sets are built from the lists, so the lists must be assigned first.
      ArchitectureSet = new HashSet<int>(Architecture.Select(c => (int)c));
      StructureSet = new HashSet<int>(Structure.Select(c => (int)c));
      MechanicalSet = new HashSet<int>(Mechanical.Select(c => (int)c));
      ElectricalSet = new HashSet<int>(Electrical.Select(c => (int)c));
      PipesSet = new HashSet<int>(Pipes.Select(c => (int)c));
    }

    /// <summary>
    /// Example: a category found only in the structure list returns 2, and one found in both the
    /// architecture and structure lists would return 3.
    /// </summary>
    public static int FromBuiltInCategory(BuiltInCategory category)
    {
      // Starts at 0 and ORs in one bit per matching set, so the checks are independent and their
      // order does not change the result.
      int disciplines = 0;

      if(ArchitectureSet.Contains((int)category))
      {
        disciplines |= (int)DisciplineType.Architecture;
      }

      if(StructureSet.Contains((int)category))
      {
        disciplines |= (int)DisciplineType.Structure;
      }

      if(MechanicalSet.Contains((int)category))
      {
        disciplines |= (int)DisciplineType.Mechanical;
      }

      if(ElectricalSet.Contains((int)category))
      {
        disciplines |= (int)DisciplineType.Electrical;
      }

      if(PipesSet.Contains((int)category))
      {
        disciplines |= (int)DisciplineType.Pipes;
      }

      // An unmatched category is reported through Log.WriteOnce and still returns 0, so callers
      // must handle an empty mask.
      if(disciplines == (int)DisciplineType.None)
      {
        Log.WriteOnce(1, $"No discipline for category: '{category}'");
      }

      return disciplines;
    }
  }
}
