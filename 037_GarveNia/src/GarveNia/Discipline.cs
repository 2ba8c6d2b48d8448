using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using amazon.lib;

namespace GarveNia
{
  static class Discipline
  {

    /// <summary>
    /// Flags are bits, so one category can belong to several disciplines at once.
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

    /// <summary>
    /// Returns an OR of DisciplineType bits, e.g. a category in Structure and Pipes gives 2 | 16 =
    /// 18; 0 means none.
    /// </summary>
    public static int FromBuiltInCategory(BuiltInCategory category)
    {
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

      if(disciplines == (int)DisciplineType.None)
      {
        // WriteOnce keyed by 1 keeps this from being logged for every unknown category.
        Log.WriteOnce(1, $"No discipline for category: '{category}'");
      }

      return disciplines;
    }
  }
}
