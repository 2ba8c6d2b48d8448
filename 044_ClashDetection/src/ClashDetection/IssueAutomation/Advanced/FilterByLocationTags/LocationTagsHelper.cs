/*
 * Converts location-filter settings between the popup's two choices and a stored operation code,
 * and reads or writes one category's filter inside an SLocationFilters. It also lists the location
 * tags the current scene offers for each category and builds warning text for saved filters.
 * GetAdvancedAutomationLocationFiltersWarning walks the five categories, and each one goes through
 * FormWarningsForLocationCategory and then FormWarningsForSelectedData. That method combines a
 * model-level warning with checks of the saved values against the scene's tags. Warning lists are
 * created only when the first warning is added, so "no warnings" comes back as null rather than as
 * an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using ui6;
using Evvirel.Clashes;
using UnityEngine.Assertions;
using static ralveto.Project.Props5;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public static class LocationTagsHelper
    {
        /// <summary>
        /// Encodes the two toggles as one operation code. Include plus at-least-one gives
        /// OnlyCreateIfAny, and exclude plus all-clashes gives DontCreateIfAll.
        /// IsIncludeFiltersSelected and IsAtLeastOneClashSelected decode the code back into the
        /// same two booleans.
        /// </summary>
        public static int GetSelectedOperation(bool includeFiltersSelected, bool atLeastOneClashSelected)
        {
            if (includeFiltersSelected)
            {
                return atLeastOneClashSelected ? (int)SLocationFilterOperation.OnlyCreateIfAny : (int)SLocationFilterOperation.OnlyCreateIfAll;
            }
            return atLeastOneClashSelected ? (int)SLocationFilterOperation.DontCreateIfAny : (int)SLocationFilterOperation.DontCreateIfAll;
        }

        /// <summary>
        /// True for both OnlyCreate operations, so either one decodes back to the "include" toggle.
        /// </summary>
        public static bool IsIncludeFiltersSelected(int operation)
        {
            var selectedOperation = (SLocationFilterOperation)operation;
            return selectedOperation == SLocationFilterOperation.OnlyCreateIfAll || selectedOperation == SLocationFilterOperation.OnlyCreateIfAny;
        }

        /// <summary>
        /// True for both Any operations, whether include or exclude, so either one decodes back to
        /// the "at least one clash" toggle.
        /// </summary>
        public static bool IsAtLeastOneClashSelected(int operation)
        {
            var selectedOperation = (SLocationFilterOperation)operation;
            return selectedOperation == SLocationFilterOperation.OnlyCreateIfAny || selectedOperation == SLocationFilterOperation.DontCreateIfAny;
        }

        /// <summary>
        /// Returns null both when the filter set is null and when the category has no case here.
        /// Callers treat either result as "no filter for this category".
        /// </summary>
        public static SLocationFilter GetData(this SLocationFilters filters, LocationFilterCategoryName category)
        {
            if (filters == null)
            {
                return null;
            }
            
            switch (category)
            {
                case LocationFilterCategoryName.Levels: return filters.LevelFilter;
                case LocationFilterCategoryName.Rooms: return filters.RoomFilter;
                case LocationFilterCategoryName.Spaces: return filters.SpaceFilter;
                case LocationFilterCategoryName.Zones: return filters.ZoneFilter;
                case LocationFilterCategoryName.Areas: return filters.AreaFilter;
            }

            return null;
        }

        /// <summary>
        /// A category whose filter is null counts as unset. Because SetData stores null for a
        /// filter with no values, a set whose categories hold only empty filters also counts as
        /// empty.
        /// </summary>
        public static bool IsEmpty(this SLocationFilters filters)
        {
            return filters == null ||
                   (filters.LevelFilter == null
                    && filters.RoomFilter == null
                    && filters.AreaFilter == null
                    && filters.ZoneFilter == null
                    && filters.SpaceFilter == null);
        }

        /// <summary>
        /// Before storing, the filter is replaced with null when its Values list is null or empty,
        /// so no category keeps a filter without values. `filters` is dereferenced without a null
        /// check, so callers must pass an existing SLocationFilters.
        /// </summary>
        public static void SetData(this SLocationFilters filters, SLocationFilter data, LocationFilterCategoryName category)
        {
            if (data != null)
            {
                if (data.Values == null || !data.Values.Any())
                {
                    data = null;
                }
            }
            
            switch (category)
            {
                case LocationFilterCategoryName.Levels:
                    filters.LevelFilter = data;
                    break;
                case LocationFilterCategoryName.Rooms:
                    filters.RoomFilter = data;
                    break;
                case LocationFilterCategoryName.Spaces:
                    filters.SpaceFilter = data;
                    break;
                case LocationFilterCategoryName.Zones:
                    filters.ZoneFilter = data;
                    break;
                case LocationFilterCategoryName.Areas:
                    filters.AreaFilter = data;
                    break;
            }
        }

        /// <summary>
        /// Returns null when no SceneBuilder instance exists. This differs from an empty list:
        /// FormWarningsForSelectedData treats null as "tags unknown" and skips its value checks.
        /// </summary>
        public static List<string> GetLocationTagsForCategory(LocationFilterCategoryName category, EntityIdNamed? levelsModelDescriptor = null)
        {
            if (SceneBuilder.Instance == null)
            {
                return null;
            }

            switch (category)
            {
                case LocationFilterCategoryName.Levels: return GetLevelsNames(levelsModelDescriptor);
                case LocationFilterCategoryName.Rooms: return GetRoomsNames();
                case LocationFilterCategoryName.Spaces: return GetSpacesNames();
                case LocationFilterCategoryName.Zones: return GetZonesNames();
                case LocationFilterCategoryName.Areas: return GetAreasNames();
            }

            return null;
        }

        private static List<string> GetAreasNames()
        {
            return SceneBuilder.Instance.Areas.Select(x => x.Name).ToList();
        }

        private static List<string> GetSpacesNames()
        {
            return SceneBuilder.Instance.Spaces.Select(x => x.Name).ToList();
        }

        private static List<string> GetRoomsNames()
        {
            return SceneBuilder.Instance.Rooms.Select(x => x.Name).ToList();
        }

        private static List<string> GetZonesNames()
        {
            return SceneBuilder.Instance.ZonesCache.Select(x => x.Name).ToList();
        }

        /// <summary>
        /// An explicit descriptor takes precedence over the levels model chosen in the visual tab
        /// settings. When neither is available, the result is an empty list, not null.
        /// </summary>
        private static List<string> GetLevelsNames(EntityIdNamed? levelsModelDescriptor)
        {
            var modelDescriptor = levelsModelDescriptor ?? GetModelDescriptorForLevels();
            if (modelDescriptor == null)
            {
                return new List<string>();
            }

            // When the model has no entry in the map, TryGetValue leaves `levels` at its default,
            // and that value is still passed on to be ordered.
            SceneBuilder.Instance.LinkToLevelsMap.TryGetValue(modelDescriptor.Value.EntityId, out var levels);
            // A null ordered list is turned into an empty list below. The names are returned in
            // the order this call produces.
            var levelsSortedByElevation = visual.scene.DBScenesManager.FormOrderedLevelsList(levels);
            
            if (levelsSortedByElevation == null)
            {
                return new List<string>();
            }
            
            return levelsSortedByElevation.Select(l => l.name).ToList();
        }

        private static EntityIdNamed? GetModelDescriptorForLevels()
        {
            var levelsModel = project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed;
            // An Empty descriptor is mapped to null, so callers can use one null check to mean "no
            // levels model selected".
            if (levelsModel.Equals(EntityIdNamed.Empty))
            {
                return null;
            }

            return levelsModel;
        }
        
        /// <summary>
        /// Collects warnings for every category in a fixed order: levels, areas, rooms, spaces and
        /// zones. The result is null when no category produces a warning, so callers must check for
        /// null rather than for an empty list.
        /// </summary>
        public static List<string> GetAdvancedAutomationLocationFiltersWarning(this SAdvancedAutomationData rawAutomation,
            EntityIdNamed? levelsModel) 
        {
            List<string> buffer = null;
            TryAddWarningsFor(LocationFilterCategoryName.Levels);
            TryAddWarningsFor(LocationFilterCategoryName.Areas);
            TryAddWarningsFor(LocationFilterCategoryName.Rooms);
            TryAddWarningsFor(LocationFilterCategoryName.Spaces);
            TryAddWarningsFor(LocationFilterCategoryName.Zones);
            
            return buffer; 

            void TryAddWarningsFor(LocationFilterCategoryName categoryName)
            {
                var warnings = FormWarningsForLocationCategory(categoryName, rawAutomation, levelsModel);
                if (warnings != null && warnings.Any())
                {
                    if (buffer == null)
                    {
                        buffer = new List<string>();
                    }
                    buffer.AddRange(warnings);
                }
            }
        }

        /// <summary>
        /// Builds the warnings for one category's filter, in order. First comes the model-level
        /// message from FormWarningMessage. If the scene's tags are known, it then adds either a
        /// warning that no values are set or a warning about values that are not among the scene's
        /// tags. `filterValue` is dereferenced without a null check, so callers must pass a filter.
        /// </summary>
        public static List<string> FormWarningsForSelectedData(SLocationFilter filterValue, 
            LocationFilterCategoryName categoryName,
            EntityIdNamed? levelsModelDescriptor = null) 
        {
            List<string> buffer = null;
            AddWarning(ref buffer, FormWarningMessage(categoryName, levelsModelDescriptor));
            var locationTags = GetLocationTagsForCategory(categoryName, levelsModelDescriptor);
            if (locationTags == null)
            {
                return buffer;
            }

            // when values list is empty or null
            if (filterValue.Values == null || !filterValue.Values.Any())
            {
                var warningMessage = aux.UserText.GetLocalizedString("IssueAutomation.FilterByLocationTagsPopup.EmptyValuesWarning");
                AddWarning(ref buffer, warningMessage);
                return buffer;
            }
            
            // when some values are not among the project's location tags
            var emptyNames = filterValue.Values
                .Where(x => !locationTags.Contains(x))
                .ToList();

            if (emptyNames.Any())
            {
                FormWarningsForNonExistentTags(emptyNames);
            }

            return buffer;

            void FormWarningsForNonExistentTags(List<string> nonExistentTags)
            {
                 // Spaces, areas, rooms and zones get one message that lists the unknown names.
                 // Levels get a single fixed message that names no tags, because a mismatch there
                 // points at the levels model rather than at individual names.
                 switch (categoryName)
                {
                    case LocationFilterCategoryName.Spaces:
                        AddIncorrectLocations("IssueAutomation.FilterByLocationTagsPopup.IncorrectSpacesWarningFormat");
                        break;
                    case LocationFilterCategoryName.Areas: 
                        AddIncorrectLocations("IssueAutomation.FilterByLocationTagsPopup.IncorrectAreasWarningFormat");
                        break;
                    case LocationFilterCategoryName.Rooms:
                        AddIncorrectLocations("IssueAutomation.FilterByLocationTagsPopup.IncorrectRoomsWarningFormat");
                        break;
                    case LocationFilterCategoryName.Zones: 
                        AddIncorrectLocations("IssueAutomation.FilterByLocationTagsPopup.IncorrectZonesWarningFormat");
                        break;
                    case LocationFilterCategoryName.Levels:
                        var warning = "IssueAutomation.FilterByLocationTagsPopup.IncorrectLevelsModelWarning".LocalizeString();
                        AddWarning(ref buffer, warning);
                        break;
                }
                 
                 void AddIncorrectLocations(string locKey) 
                 {
                     // The localized text is a format string. Slot {0} receives the unknown names
                     // joined by ListUtil.FormStringGeneric.
                     AddWarning(ref buffer,
                         string.Format(locKey.LocalizeString(), ListUtil.FormStringGeneric(nonExistentTags)));
                 }
            }

            // Null and empty strings are skipped, so FormWarningMessage can return string.Empty to
            // mean "no warning". The method relies on `list` always being passed as `ref buffer`.
            // Allocating `buffer` here then also makes `list` non-null through that alias before
            // Add is called.
            void AddWarning(ref List<string> list, string value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (buffer == null)
                    {
                        buffer = new List<string>();
                    }
                    list.Add(value);
                }
            }
           
        }
        
        /// <summary>
        /// A category with no stored filter gets no warnings at all, including no model-level
        /// warning. This is also the result when LocationFilters itself is null, because GetData
        /// returns null in that case.
        /// </summary>
        private static List<string> FormWarningsForLocationCategory(LocationFilterCategoryName categoryName,
            SAdvancedAutomationData rawAutomation, EntityIdNamed? levelsModel) 
        {
            // category is empty
            var locationFilter = rawAutomation.LocationFilters.GetData(categoryName);
            if (locationFilter == null)
            {
                return null;
            }

            return FormWarningsForSelectedData(locationFilter, categoryName, levelsModel);
        }
        
        /// <summary>
        /// Only levels and zones can produce a model-level warning, and every other category
        /// returns string.Empty. For levels, only the message from LevelsHelper is used and the
        /// returned state is ignored. For zones, the message is used only when the project's zones
        /// search set reports undefined zones.
        /// </summary>
        private static string FormWarningMessage(LocationFilterCategoryName category, EntityIdNamed? levelsModelDescriptor= null) 
        {
            switch (category)
            {
                case LocationFilterCategoryName.Levels:
                    var modelDescriptor = levelsModelDescriptor ?? GetModelDescriptorForLevels();
                    if (modelDescriptor == null)
                    {
                        return string.Empty;
                    }
                    var (warning, state) = LevelsHelper.FormWarningMessage(modelDescriptor.Value);
                    return warning;
                case LocationFilterCategoryName.Zones:
                    var (hasUndefined, text) = ModelStateHelper.GetProjectZonesMessage(project.settings.VisualTabModelImpl.Instance.Zones.SearchSetRef);
                    if (!hasUndefined)
                    {
                        return string.Empty;
                    }

                    return text;
            }

            return string.Empty;
        }
    }
}
