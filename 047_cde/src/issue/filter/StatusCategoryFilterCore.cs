using System.Collections.Generic;
using System.Linq;
using vim;
using static vim.Marker;

namespace issue.filter
{
    public sealed class StatusCategoryFilterCore : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        private HashSet<string> selected = new HashSet<string>();
        /// <summary>
        /// The only ids ConvertIds accepts; every other id is reported missing.
        /// </summary>
        private readonly ISet<string> validCategories = new HashSet<string>()
        {
            CustomStatusHelper.GetStatusCategoryId(CustomStatus.CategoryEnum.ToDo),
            CustomStatusHelper.GetStatusCategoryId(CustomStatus.CategoryEnum.Tracking),
            CustomStatusHelper.GetStatusCategoryId(CustomStatus.CategoryEnum.Done),
        };

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            var selectedIds = GetFoundIds();
            foreach (CustomStatus.CategoryEnum category in System.Enum.GetValues(typeof(CustomStatus.CategoryEnum)).Cast<CustomStatus.CategoryEnum>().Distinct()) // a category's other names list it once
            {
                string id = CustomStatusHelper.GetStatusCategoryId(category);
                // Entries sort by the category's integer value written as text.
                var elementData = new ListFilterData<LocalizableData>
                {
                    id = id,
                    orderString = ((int)category).ToString(),
                    isSelected = selectedIds.Contains(id),
                    specificData = GetLocalizableData(category),
                };

                yield return elementData;
            }
        }

        /// <summary>
        /// The three known categories get localization keys; any other value falls back to its enum
        /// name, shown without localization.
        /// </summary>
        internal static LocalizableData GetLocalizableData(CustomStatus.CategoryEnum category)
        {
            return category switch
            {
                CustomStatus.CategoryEnum.ToDo => new LocalizableData
                {
                    caption = "IssueFilter.ByStatusCategory.Value.ToDo",
                    shouldLocalize = true,
                },
                CustomStatus.CategoryEnum.Tracking => new LocalizableData
                {
                    caption = "IssueFilter.ByStatusCategory.Value.Tracking",
                    shouldLocalize = true,
                },
                CustomStatus.CategoryEnum.Done => new LocalizableData
                {
                    caption = "IssueFilter.ByStatusCategory.Value.Done",
                    shouldLocalize = true,
                },
                _ => new LocalizableData
                {
                    caption = category.ToString(),
                    shouldLocalize = false,
                },
            };
        }

        protected override void ConvertIds(
            HashSet<string> ids,
            bool fillSelectedDataFromIds,
            out HashSet<string> existings,
            out HashSet<string> missings
        )
        {
            existings = new();
            missings = new();
            // With fillSelectedDataFromIds the selection is replaced; without it the ids are only
            // sorted into existings and missings.
            if (fillSelectedDataFromIds) { selected.Clear(); }

            foreach (string id in ids)
            {
                if (validCategories.Contains(id))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds) { selected.Add(id); }
                }
                else
                {
                    missings.Add(id);
                }
            }
        }

        public override bool MatchFilter(Marker issue)
        {
            if (selected.Count == 0) return true;
            // A marker with no custom status, or with a status that has no category, gets a null
            // id and never counts as selected. OR mode drops such a marker, and every other mode
            // keeps it.
            string category = CustomStatusHelper.GetCustomStatus(issue)?.Category is { } categoryEnum
                ? CustomStatusHelper.GetStatusCategoryId(categoryEnum)
                : null;
            var contains = !string.IsNullOrEmpty(category) && selected.Contains(category);
            return filterMode == IssueFilterMode.OR && contains
                   || filterMode != IssueFilterMode.OR && !contains;
        }
    }
}
