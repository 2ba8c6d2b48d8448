/*
 * Maps Revit unit-type names to the value type used when storing double and number properties.
 * Load builds the table once: it merges built-in default lists with configured extra lists,
 * subtracts configured ignore lists, and normalizes each name with ConvertDefType. TryGet then
 * answers lookups by spec id and caches each answer, misses included. Load must run before TryGet,
 * and because the string builder is static and shared, calls must not overlap.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using amazon.lib;
using ralveto.db;
using static ralveto.Utils;
using static ralveto.db.AttribBase;

namespace GarveNia
{
  internal class DefinitionUnitTypes
  {

    internal const string NumberUnitType = "UT_Number";

    /// <summary>
    /// Returns true only for a known non-string type; a cached ValueType.String entry marks an id
    /// already looked up and not found.
    /// </summary>
    internal bool TryGet(string sSpecId, out ValueType valueType)
    {
      if(_unitTypes.TryGetValue(sSpecId, out valueType))
      {
        return valueType != ValueType.String;
      }

      // remove underscores: int_mm_confirm to intmmconfirm
      if(sSpecId.IndexOf('_') <= 0)
      {
        return false;
      }

      _stringBuilder.Clear();

      foreach(var c in sSpecId)
      {
        if(c != '_')
        {
          _stringBuilder.Append(c);
        }
      }

      // Table keys come upper case from ConvertDefType, so after the underscores are removed only
      // ids already in that case can match.
      if(_unitTypes.TryGetValue(_stringBuilder.ToString(), out valueType))
      {
        _unitTypes[sSpecId] = valueType; // cache the result
        return true;
      }

      _unitTypes[sSpecId] = ValueType.String; // cache the result
      return false;
    }

    /// <summary>
    /// Drops the first three characters and every underscore and upper-cases the rest, so
    /// "UT_HVAC_DuctSize" becomes "HVACDUCTSIZE"; a name of three characters or fewer gives null.
    /// </summary>
    internal static string ConvertDefType(string defType)
    {
      _stringBuilder.Clear();

      if(defType.Length > 3)
      {
        _stringBuilder.Append(defType).Remove(0, 3);

        // Compacts in place: the write index never passes the read index, and the length is cut to
        // it afterwards.
        var current = 0;
        for(var i = 0; i < _stringBuilder.Length; ++i)
        {
          var c = _stringBuilder[i];
          if(c != '_')
          {
            _stringBuilder[current++] = char.ToUpperInvariant(c);
          }
        }

        _stringBuilder.Length = current;

        return _stringBuilder.ToString();
      }

      return null;
    }


    private void AddTypes(IEnumerable<string> defTypes, ValueType valueType)
    {
      if(defTypes == null) return;

      // The log shows only the net growth of the table, because names already present are
      // overwritten and not counted.
      int count = _unitTypes.Count;

      foreach(var defType in defTypes)
      {
        var type = ConvertDefType(defType);
        if(type != null)
        {
          _unitTypes[type] = valueType; // replace duplicate keys if exists
        }
      }

      Log.Write($"{_unitTypes.Count - count} {valueType}");
    }


    internal void Load(int? rvt_double_props_version)
    {
      var settings = GlobalConfig.SettingsInstance;
      using(LogStopwatch.New("load DefinitionUnitTypes"))
      {
        var defaultTypes = AddDefaultDefinitionUnitTypes(rvt_double_props_version, settings.RevitDefinitionUnitTypes);
        var ignoreTypes = settings.RevitIgnoreDefinitionUnitTypes;

        // Order matters: a name found in several lists keeps the type from the last AddTypes call,
        // so a number entry wins over a length entry.
        AddTypes(ExcludeTypes(defaultTypes.DoubleLength, ignoreTypes?.DoubleLength), ValueType.Double);
        AddTypes(ExcludeTypes(defaultTypes.DoubleArea, ignoreTypes?.DoubleArea), ValueType.DoubleArea);
        AddTypes(ExcludeTypes(defaultTypes.DoubleVolume, ignoreTypes?.DoubleVolume), ValueType.DoubleVolume);
        AddTypes(ExcludeTypes(defaultTypes.DoubleAngle, ignoreTypes?.DoubleAngle), ValueType.DoubleAngle);
        AddTypes(ExcludeTypes(defaultTypes.Number, ignoreTypes?.Number), ValueType.Int64);
      }
    }

    internal static GlobalConfig.ConfigFile.DefinitionUnitTypes AddDefaultDefinitionUnitTypes(int? rvt_double_props_version, GlobalConfig.ConfigFile.DefinitionUnitTypes types)
    {
      string[] DoubleLengthDefaults;
      string[] DoubleAngleDefaults = null;
      string[] DoubleAreaDefaults = null;
      string[] DoubleVolumeDefaults = null;
      string[] _UnitNumbers = null;

      // A null or 0 version gives only the shorter length list, and the other categories then come
      // only from configuration.
      if(rvt_double_props_version == null || rvt_double_props_version == 0)
      {
        DoubleLengthDefaults = new string[]
        {
          "UT_PipeSize",
          "UT_HVAC_DuctSize",
          "UT_HVAC_Roughness",
          "UT_Piping_Roughness",
          "UT_WireSize",
          "UT_Electrical_CableTraySize",
          "UT_Electrical_ConduitSize",
          "UT_Reinforcement_Length",
          "UT_HVAC_DuctInsulationThickness",
          "UT_HVAC_DuctLiningThickness",
          "UT_PipeInsulationThickness",
        };
      }
      else
      {
        // Any other value, including a negative one, uses the extended lists; only values above 1
        // are logged.
        if(rvt_double_props_version > 1)
        {
          Log.Write($"unexpected rvt_double_props_version={rvt_double_props_version}");
        }

        DoubleLengthDefaults = new string[]
        {
          "UT_PipeSize",
          "UT_SheetLength",
          "UT_HVAC_DuctSize",
          "UT_HVAC_Roughness",
          "UT_Piping_Roughness",
          "UT_WireSize",
          "UT_DecSheetLength",
          "UT_Electrical_CableTraySize",
          "UT_Electrical_ConduitSize",
          "UT_Reinforcement_Length",
          "UT_HVAC_DuctInsulationThickness",
          "UT_HVAC_DuctLiningThickness",
          "UT_PipeInsulationThickness",
          "UT_Bar_Diameter",
          "UT_Crack_Width",
          "UT_Displacement_Deflection",
          "UT_Reinforcement_Cover",
          "UT_Reinforcement_Spacing",
          "UT_Section_Dimension",
          "UT_Section_Property",
          "UT_Pipe_Dimension",
        };

        DoubleAngleDefaults = new string[]
        {
      "UT_SiteAngle",
      "UT_Rotation",
        };

        DoubleAreaDefaults = new string[]
        {
      "UT_HVAC_CrossSection",
      "UT_Reinforcement_Area",
      "UT_Section_Area",
        };

        DoubleVolumeDefaults = new string[]
        {
          "UT_Piping_Volume",
        };


        _UnitNumbers = new string[] { "UT_Number" };
      }

      var typeRes = new GlobalConfig.ConfigFile.DefinitionUnitTypes();
      typeRes.DoubleLength = MergeTypes(types?.DoubleLength, DoubleLengthDefaults);
      typeRes.DoubleArea = MergeTypes(types?.DoubleArea, DoubleAreaDefaults);
      typeRes.DoubleVolume = MergeTypes(types?.DoubleVolume, DoubleVolumeDefaults);
      typeRes.DoubleAngle = MergeTypes(types?.DoubleAngle, DoubleAngleDefaults);
      typeRes.Number = MergeTypes(types?.Number, _UnitNumbers);

      return typeRes;
    }

    /// <summary>
    /// A null list yields the other list unchanged; otherwise Union keeps the first list's order,
    /// appends unseen entries of the second and drops duplicates.
    /// </summary>
    static string[] MergeTypes(string[] list1, string[] list2)
    {
      if(list1 == null)
      {
        return list2;
      }

      if(list2 == null)
      {
        return list1;
      }
      return list1.Union(list2).ToArray();
    }

    /// <summary>
    /// Except also drops duplicates and runs lazily when AddTypes enumerates it; a null ignore list
    /// passes the types through as they are.
    /// </summary>
    internal static IEnumerable<string> ExcludeTypes(IEnumerable<string> types, IEnumerable<string> ignoreTypes)
    {
      if(types != null && ignoreTypes != null)
      {
        return types.Except(ignoreTypes);
      }

      return types;
    }

    /// <summary>
    /// Holds both the loaded types and the cached TryGet results for raw spec ids.
    /// </summary>
    readonly Dictionary<string, ValueType> _unitTypes = new Dictionary<string, ValueType>();
    static readonly StringBuilder _stringBuilder = new StringBuilder();
  }
}
