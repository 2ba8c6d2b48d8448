/*
 * Holds three filters built on the shared stamp filter base: by stamp category, by stamp color and
 * by the stamp itself. Each one lists its entries through GetDatas, maps a marker to one id in
 * GetIdFromMarker and adds the project's known ids in FillProjectIds. StampCoreFilter also offers
 * an "any stamp" entry. ConvertIds records whether that entry is selected, and while it is, it
 * replaces the per-stamp matching in MatchFilter.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using services;

namespace issue.filter
{
    public sealed class CategoryCoreFilter : BaseStampCoreFilter,
        IListFilterDataAccessor, IListFilterDataProvider<string>
    {
        public IEnumerable<ListFilterData<string>> GetDatas()
        {
            var stamps = StampsRef.GetCategories();
            var selectedIds = GetFoundIds();
            // The sort key is the category's position in GetCategories, so the list follows the
            // order that method returns.
            int i = 0;
            foreach (var category in stamps)
            {
                var stampData = new ListFilterData<string>
                {
                    id = category.nameStr,
                    orderString = i.ToString(),
                    isSelected = selectedIds.Contains(category.nameStr),
                    specificData = category.nameStr,
                };

                yield return stampData;
                i++;
            }
        }

        protected override string GetIdFromMarker(vim.Marker marker)
        {
            // A marker whose abbreviation resolves to no stamp is filed under the no-category
            // caption.
            var stamp = StampsRef.GetStampByABR(marker.StampAbbr);
            if (stamp != null) { return stamp.category.nameStr; }
            return StampNoCategory.NoCategoryCaption;
        }

        protected override void FillProjectIds(ref HashSet<string> projectIds)
        {
            foreach (var category in StampsRef.GetCategories())
            {
                projectIds.Add(category.nameStr);
            }
        }
    }

    public sealed class ColorCoreFilter : BaseStampCoreFilter,
        IListFilterDataAccessor, IListFilterDataProvider<vim.ColorTypeEnum>
    {
        public IEnumerable<ListFilterData<vim.ColorTypeEnum>> GetDatas()
        {
            var colorTypes = StampsHelperShared.StampColors;
            var selectedIds = GetFoundIds();
            int i = 0;
            foreach (var colorType in colorTypes)
            {
                // Ids are the numeric form of the color's integer value. GetIdFromMarker produces
                // the same form from a marker's StampColor, so entries and markers compare as
                // equal strings.
                string id = ConvertToId(colorType);
                var stampData = new ListFilterData<vim.ColorTypeEnum>
                {
                    id = id,
                    orderString = i.ToString(),
                    isSelected = selectedIds.Contains(id),
                    specificData = colorType,
                };

                yield return stampData;
                i++;
            }
        }

        protected override string GetIdFromMarker(vim.Marker marker)
        {
            return StampsHelperShared.ColorTypeInNumeric(marker.StampColor);
        }

        protected override void FillProjectIds(ref HashSet<string> projectIds)
        {
            foreach (var color in StampsHelperShared.StampColors)
            {
                projectIds.Add(ConvertToId(color));
            }
        }

        private string ConvertToId(vim.ColorTypeEnum color)
        {
            return StampsHelperShared.ColorTypeInNumeric((int)color);
        }
    }

    public sealed class StampCoreFilter : BaseStampCoreFilter,
        IListFilterDataAccessor, IListFilterDataProvider<StampData>
    {
        /// <summary>
        /// Id of the "any stamp" entry, shared by GetDatas, ConvertIds and FillProjectIds.
        /// </summary>
        private const string AnyStampKey = "78f63fa3-0bfa-44ec-928f-5c92bab647f2";

        /// <summary>
        /// Set only by a filling ConvertIds call; while it is true, MatchFilter ignores the
        /// selection of individual stamps.
        /// </summary>
        private bool isAnyStampModeActive;

        public IEnumerable<ListFilterData<StampData>> GetDatas()
        {
            var stampTypes = StampsRef.GetStamps();
            var missingAbbrs = LSingleton<MissingStampTracker>.Instance.Abbrs;
            var selectedIds = GetFoundIds();

            var anyStampData = StampData.CreateAny();
            // The prefixes order the list: "A" for the any entry, "E:" for existing stamps and
            // "M:" for abbreviations known only from MissingStampTracker. Since A < E < M, "E:XY"
            // sorts before "M:AB".
            ListFilterData<StampData> anyStampModeData = new ListFilterData<StampData>
            {
                id = AnyStampKey,
                orderString = "A",
                isSelected = selectedIds.Contains(AnyStampKey),
                specificData = anyStampData,
            };

            yield return anyStampModeData;

            foreach (var stampType in stampTypes)
            {
                var stampData = StampData.CreateFromType(stampType);

                ListFilterData<StampData> data = new ListFilterData<StampData>
                {
                    id = stampType.ABR,
                    orderString = $"E:{stampType.ABR}",
                    isSelected = selectedIds.Contains(stampType.ABR),
                    specificData = stampData,
                };

                yield return data;
            }

            foreach (var missingAbbr in missingAbbrs)
            {
                var missingStampData = StampData.CreateMissing(missingAbbr);

                ListFilterData<StampData> data = new ListFilterData<StampData>
                {
                    id = missingAbbr,
                    orderString = $"M:{missingAbbr}",
                    isSelected = selectedIds.Contains(missingAbbr),
                    specificData = missingStampData,
                };

                yield return data;
            }
        }

        protected override void ConvertIds(
            HashSet<string> idsSet,
            bool fillSelectedDataFromIds,
            out HashSet<string> existings,
            out HashSet<string> missings
        )
        {
            // Only a filling call updates the flag; a checking call leaves the current mode as it
            // is.
            if (fillSelectedDataFromIds)
            {
                isAnyStampModeActive = idsSet.Contains(AnyStampKey);
            }
            base.ConvertIds(idsSet, fillSelectedDataFromIds, out existings, out missings);
        }

        public override bool MatchFilter(vim.Marker marker)
        {
            if (isAnyStampModeActive)
            {
                // OR keeps stamped markers, NOT keeps markers without a stamp, and any other mode
                // lets every marker through.
                bool isAny = filterMode switch
                {
                    IssueFilterMode.OR => StampsHelperShared.IsStamp(marker),
                    IssueFilterMode.NOT => !StampsHelperShared.IsStamp(marker),
                    _ => true,
                };
                return isAny;
            }
            return base.MatchFilter(marker);
        }

        protected override string GetIdFromMarker(vim.Marker marker)
        {
            return marker.StampAbbr;
        }

        protected override void FillProjectIds(ref HashSet<string> projectIds)
        {
            // The any-stamp key and the abbreviations of missing stamps are added along with the
            // real stamps, so ids of all three kinds of entry in GetDatas are known.
            projectIds.Add(AnyStampKey);
            foreach (var stampType in StampsRef.GetStamps())
            {
                projectIds.Add(stampType.ABR);
            }

            foreach (var missingAbbr in LSingleton<MissingStampTracker>.Instance.Abbrs)
            {
                projectIds.Add(missingAbbr);
            }
        }
    }
}
