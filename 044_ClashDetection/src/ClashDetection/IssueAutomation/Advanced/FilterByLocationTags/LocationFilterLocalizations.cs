/*
 * Holds one set of localized labels for each location category: levels, rooms, spaces, zones and
 * areas. Each set is built from eight localization keys and resolves them into display strings as
 * soon as it is created. The strings are re-resolved whenever the language changes, so readers of
 * the `localized*` properties get the current language without any further calls. The five sets
 * are static readonly fields, so each is built once on first use of this class and subscribes to
 * language changes for the life of the program.
 */
using Localization;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public static class LocationFilterLocalizations
    {
        /// <summary>
        /// The arguments are positional and must follow the constructor's parameter order: name,
        /// include-list label, exclude-list label, popup header, then exclude-if-any,
        /// exclude-if-all, include-if-any and include-if-all. The CreateOne keys fill the "at least
        /// one clash" slots and the CreateAll keys fill the "all clashes" slots. Swapping two keys
        /// would silently show the wrong label.
        /// </summary>
        public static readonly Texts Levels = new Texts("IssueAutomation.Advanced.LocationFilters.Levels", 
            "IssueAutomation.Advanced.LocationFilters.LevelsList",
            "IssueAutomation.Advanced.LocationFilters.ExcludeLevelsList",
            "IssueAutomation.FilterByLocationTagsPopup.Header.FilterByLevels",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Exclude.Levels",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Exclude.Levels",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Include.Levels",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Include.Levels");

        public static readonly Texts Rooms = new Texts("IssueAutomation.Advanced.LocationFilters.Rooms",
            "IssueAutomation.Advanced.LocationFilters.RoomsList",
            "IssueAutomation.Advanced.LocationFilters.ExcludeRoomsList",
            "IssueAutomation.FilterByLocationTagsPopup.Header.FilterByRooms",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Exclude.Rooms",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Exclude.Rooms",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Include.Rooms",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Include.Rooms");

        public static readonly Texts Spaces = new Texts("IssueAutomation.Advanced.LocationFilters.Spaces",
            "IssueAutomation.Advanced.LocationFilters.SpacesList",
            "IssueAutomation.Advanced.LocationFilters.ExcludeSpacesList",
            "IssueAutomation.FilterByLocationTagsPopup.Header.FilterBySpaces",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Exclude.Spaces",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Exclude.Spaces",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Include.Spaces",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Include.Spaces");

        public static readonly Texts Zones = new Texts("IssueAutomation.Advanced.LocationFilters.Zones",
            "IssueAutomation.Advanced.LocationFilters.ZonesList",
            "IssueAutomation.Advanced.LocationFilters.ExcludeZonesList",
            "IssueAutomation.FilterByLocationTagsPopup.Header.FilterByZones",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Exclude.Zones",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Exclude.Zones",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Include.Zones",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Include.Zones");

        public static readonly Texts Areas = new Texts("IssueAutomation.Advanced.LocationFilters.Areas",
            "IssueAutomation.Advanced.LocationFilters.AreasList",
            "IssueAutomation.Advanced.LocationFilters.ExcludeAreasList",
            "IssueAutomation.FilterByLocationTagsPopup.Header.FilterByAreas",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Exclude.Areas",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Exclude.Areas",
            "IssueAutomation.FilterByLocationTagsPopup.CreateOne.Include.Areas",
            "IssueAutomation.FilterByLocationTagsPopup.CreateAll.Include.Areas");




        
        
        /// <summary>
        /// Pairs eight localization keys with their resolved strings. The keys are fixed at
        /// construction, and only the resolved strings change when the language changes.
        /// </summary>
        public class Texts
        {
            private readonly string localizationKey_Name;
            private readonly string localizationKey_Include;
            private readonly string localizationKey_Exclude;
            private readonly string localizationKey_PopupHeader;
            private readonly string localizationKey_ExcludeIfAtLeastOneClash;
            private readonly string localizationKey_ExcludeIfAllClashes;
            private readonly string localizationKey_IncludeIfAtLeastOneClash;
            private readonly string localizationKey_IncludeIfAllClashes;
            
            /// <summary>
            /// Calls Refresh before subscribing to language changes. Without that first call, every
            /// `localized*` property would stay null until the first language switch. The
            /// subscription means a later switch updates the strings in place, so a view that
            /// re-reads the properties picks up the new text.
            /// </summary>
            public Texts(string localizationKey_Name, 
                string localizationKey_Include, 
                string localizationKey_Exclude, 
                string localizationKey_PopupHeader, 
                string localizationKey_ExcludeIfAtLeastOneClash, 
                string localizationKey_ExcludeIfAllClashes, 
                string localizationKey_IncludeIfAtLeastOneClash, 
                string localizationKey_IncludeIfAllClashes)
            {
                this.localizationKey_Name = localizationKey_Name;
                this.localizationKey_Include = localizationKey_Include;
                this.localizationKey_Exclude = localizationKey_Exclude;
                this.localizationKey_PopupHeader = localizationKey_PopupHeader;
                this.localizationKey_ExcludeIfAtLeastOneClash = localizationKey_ExcludeIfAtLeastOneClash;
                this.localizationKey_ExcludeIfAllClashes = localizationKey_ExcludeIfAllClashes;
                this.localizationKey_IncludeIfAtLeastOneClash = localizationKey_IncludeIfAtLeastOneClash;
                this.localizationKey_IncludeIfAllClashes = localizationKey_IncludeIfAllClashes;
                Refresh();
                LocalizationImpl.Instance.OnLanguageWasChanged += Refresh;
            }

            /// <summary>
            /// Each property has a private setter and is written only by Refresh. Every property
            /// maps to the key field with the matching suffix.
            /// </summary>
            public string localizedName { get; private set; }
            public string localizedInclude { get; private set; }
            public string localizedExclude { get; private set; }
            public string localizedPopupHeader { get; private set; }
            public string localizedExcludeIfAtLeastOneClash { get; private set; }
            public string localizedExcludeIfAllClashes { get; private set; }
            public string localizedIncludeIfAtLeastOneClash { get; private set; }
            public string localizedIncludeIfAllClashes { get; private set; }

            
            /// <summary>
            /// Looks up all eight keys again through `UserText.GetLocalizedString`. It is public
            /// and is also attached to `OnLanguageWasChanged`, so it runs once at construction and
            /// once on each language change.
            /// </summary>
            public void Refresh()
            {
                localizedName = aux.UserText.GetLocalizedString(localizationKey_Name);
                localizedInclude = aux.UserText.GetLocalizedString(localizationKey_Include);
                localizedExclude = aux.UserText.GetLocalizedString(localizationKey_Exclude);
                localizedPopupHeader = aux.UserText.GetLocalizedString(localizationKey_PopupHeader);
                localizedExcludeIfAtLeastOneClash = aux.UserText.GetLocalizedString(localizationKey_ExcludeIfAtLeastOneClash);
                localizedExcludeIfAllClashes = aux.UserText.GetLocalizedString(localizationKey_ExcludeIfAllClashes);
                localizedIncludeIfAtLeastOneClash = aux.UserText.GetLocalizedString(localizationKey_IncludeIfAtLeastOneClash);
                localizedIncludeIfAllClashes = aux.UserText.GetLocalizedString(localizationKey_IncludeIfAllClashes);
            }   
        }
    }
}
