/*
 * Lists the built-in stamp template files and orders them for the user's server region and
 * language. GetSortedTemplateDescriptors copies the static table and sorts the copy with Comparer.
 * Comparer maps the server id to a region and ranks that region's descriptors first. Only when
 * that region is EMEA does it then rank the requested language, then British English, ahead of the
 * rest. Remaining ties fall to a natural-order comparison of the localized titles, so the final
 * order depends on the UI language.
 */
using aux;
using System.Collections.Generic;

public struct StampTemplateDescriptor {
    public StampRegionEnum region;
    public string titleLocalizationKey;
    public Evvirel.LanguageId language;
    public string fileName;

    public static IReadOnlyList<StampTemplateDescriptor> GetSortedTemplateDescriptors(string regionId, Evvirel.LanguageId language)
    {
        // Sorting a copy leaves the shared read-only table in its declared order for the next
        // call.
        var sortedTemplateDescriptors = new List<StampTemplateDescriptor>(TemplateDescriptors);
        var comparer = new Comparer(regionId, language);
        sortedTemplateDescriptors.Sort(comparer);
        return sortedTemplateDescriptors;
    }

    public sealed class Comparer : System.Collections.Generic.Comparer<StampTemplateDescriptor>
    {
        /// <summary>
        /// This is null for an unknown server id. A region never equals null, so no descriptor is
        /// preferred and only the title comparison orders the list.
        /// </summary>
        private readonly StampRegionEnum? priorityRegion;
        private readonly Evvirel.LanguageId priorityLanguage;
        public Comparer(string serverId, Evvirel.LanguageId language)
        {
            priorityRegion = serverId2stampRegion(serverId);
            priorityLanguage = language;
        }

        public override int Compare(StampTemplateDescriptor x, StampTemplateDescriptor y)
        {
            // Example with "eu-west-2" and German: the four EMEA entries precede NA and APAC.
            // Among them the German entry comes first, then the two British English entries by
            // title, then the French one.
            if(x.region == priorityRegion && y.region != priorityRegion) {
                return -1;
            }
            if(x.region != priorityRegion && y.region == priorityRegion) {
                return 1;
            }
            // Language ranking runs only for an EMEA preference. For French, the French entry
            // comes first, then British English ahead of German.
            if(priorityRegion == StampRegionEnum.EMEA) {
                if(x.language == priorityLanguage && y.language != priorityLanguage) {
                    return -1;
                }
                if (x.language != priorityLanguage && y.language == priorityLanguage)
                {
                    return 1;
                }
                var defaultEurop = Evvirel.LanguageId.EnglishGB;
                if (x.language == defaultEurop && y.language != defaultEurop)
                {
                    return -1;
                }
                if (x.language != defaultEurop && y.language == defaultEurop)
                {
                    return 1;
                }
            }
            // Titles are localized inside each comparison, so a sort calls GetLocalizedString
            // repeatedly for the same keys.
            var nameX = UserText.GetLocalizedString(x.titleLocalizationKey);
            var nameY = UserText.GetLocalizedString(y.titleLocalizationKey);
            return NaturalOrderComparer.Instance.Compare(nameX, nameY);
        }
        /// <summary>
        /// Server ids must match exactly, including case. Any unlisted id, including null, falls to
        /// the default and yields null.
        /// </summary>
        public static StampRegionEnum? serverId2stampRegion(string serverId)
        {
            switch (serverId)
            {
                case "ca-central-1": return StampRegionEnum.NA;       // Canada
                case "us-east-1": return StampRegionEnum.NA;          // US, N. Virginia
                case "us-east-2": return StampRegionEnum.NA;          // US, Ohio
                case "us-west-1": return StampRegionEnum.NA;          // US, N. California
                case "sa-east-1": return StampRegionEnum.NA;          // Brazil
                case "ap-southeast-1": return StampRegionEnum.APAC;   // Singapore
                case "ap-southeast-2": return StampRegionEnum.APAC;   // Australia
                case "ap-northeast-1": return StampRegionEnum.APAC;   // Japan, Tokyo
                case "eu-west-1": return StampRegionEnum.EMEA;        // EU, Ireland
                case "eu-west-2": return StampRegionEnum.EMEA;        // EU, London
                case "eu-west-3": return StampRegionEnum.EMEA;        // EU, Paris
                case "eu-north-1": return StampRegionEnum.EMEA;       // EU, Stockholm
                case "eu-central-1": return StampRegionEnum.EMEA;     // EU, Frankfurt
                case "eu-central-2": return StampRegionEnum.EMEA;     // EU, Zurich
                case "eu-south-1": return StampRegionEnum.EMEA;       // EU, Milan
                case "me-central-1": return StampRegionEnum.EMEA;     // Middle East
                case "ali-me-central-1": return StampRegionEnum.EMEA; // Alibaba Middle East
                default: return null;
            }
        }
    }

    /// <summary>
    /// Each entry pairs a region and language with a UserText key for its displayed title and the
    /// name of its template file.
    /// </summary>
    static readonly IReadOnlyList<StampTemplateDescriptor> TemplateDescriptors = new List<StampTemplateDescriptor> {
        new StampTemplateDescriptor { region = StampRegionEnum.NA, titleLocalizationKey = "StampTemplate.NA.Common", language = Evvirel.LanguageId.EnglishUSA, fileName = "NorthAmerica demo stamps.vimtmpl" },
        new StampTemplateDescriptor { region = StampRegionEnum.APAC, titleLocalizationKey = "StampTemplate.APAC.Common", language = Evvirel.LanguageId.EnglishUSA, fileName = "APAC demo stamps.vimtmpl" },
        new StampTemplateDescriptor { region = StampRegionEnum.EMEA, titleLocalizationKey = "StampTemplate.EMEA.UKConstruction", language = Evvirel.LanguageId.EnglishGB, fileName = "UK Construction demo stamps.vimtmpl" },
        new StampTemplateDescriptor { region = StampRegionEnum.EMEA, titleLocalizationKey = "StampTemplate.EMEA.UKDesign", language = Evvirel.LanguageId.EnglishGB, fileName = "UK Design demo stamps.vimtmpl" },
        new StampTemplateDescriptor { region = StampRegionEnum.EMEA, titleLocalizationKey = "StampTemplate.EMEA.DACHPlanungsstempel", language = Evvirel.LanguageId.German, fileName = "DACH Planungsstempel demo stamps.vimtmpl" },
        new StampTemplateDescriptor { region = StampRegionEnum.EMEA, titleLocalizationKey = "StampTemplate.EMEA.FRTampons", language = Evvirel.LanguageId.French, fileName = "Evvirel_FR_Template stamp templates.vimtmpl" },
    };
}
