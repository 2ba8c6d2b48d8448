/*
 * Filters markers by their tag lists, using the pseudo-tag "_No_Tag_Key_" to stand for markers
 * with no tags. ConvertIds counts a requested tag as existing when the shared marker store knows
 * it or when it is the pseudo-tag, and can replace the selection with the existing tags. For each
 * marker, MatchFilter loads the marker's tags, or the pseudo-tag when there are none, into a
 * reused container and checks the selection against it in AND, OR or NOT mode. GetDatas yields the
 * pseudo-tag row first and then one row per known tag.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;

namespace issue.filter
{
    public class TagCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        /// <summary>
        /// Reset at the start of each match with the current marker's tags, or with the pseudo-tag
        /// list for an untagged marker, and queried by Condition.
        /// </summary>
        private TwoListExtension<string> issueTagIds;
        private List<string> selected = new List<string>();
        private List<string> emptyList = new List<string>();
        /// <summary>
        /// Lets an untagged marker match a selection that contains the pseudo-tag.
        /// </summary>
        private List<string> noTagIdAsList = new List<string>() {"_No_Tag_Key_"};

        public TagCoreFilter()
        {
            issueTagIds = new TwoListExtension<string>(null, null);
        }

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            SplitTagsByExistence(ids, out existings, out missings);
            if (fillSelectedDataFromIds)
            {
                // A new list replaces the old one, so the previous selection is dropped rather
                // than merged.
                selected = new List<string>(existings);
            }
        }

        private void SplitTagsByExistence(HashSet<string> tags, out HashSet<string> existingTags, out HashSet<string> missingTags)
        {
            existingTags = new HashSet<string>();
            missingTags = new HashSet<string>();
            var tagsByNameToColors = Markers2.Instance;
            foreach (string tag in tags)
            {
                // The pseudo-tag is not a stored tag, so it is accepted explicitly to keep it out
                // of missingTags.
                if (tagsByNameToColors.TagExists(tag) || tag == "_No_Tag_Key_")
                {
                    existingTags.Add(tag);
                    continue;
                }
                
                missingTags.Add(tag);
            }
        }

        bool Condition(string id)
        {
            return issueTagIds.Contains(id);
        }
        
        public override bool MatchFilter(Marker data)
        {
            if (selected.Count != 0)
            {
                var tags = data.Tags;
                // A null tag list and an empty one both count as untagged.
                if (tags != null && tags.Count > 0)
                {
                    issueTagIds.Reset(tags, emptyList);
                }
                else
                {
                    issueTagIds.Reset(emptyList, noTagIdAsList);
                }

                // Worked example: with selection {A, B} and marker tags {A}, AND fails at B, OR
                // succeeds at A, and NOT returns false. An unknown mode lets the marker through.
                return filterMode switch
                {
                    IssueFilterMode.AND => All(),
                    IssueFilterMode.OR => Or(),
                    IssueFilterMode.NOT => !Or(),
                    _ => true,
                };
            }

            return true;
        }

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            var allTags = Markers2.Instance.GetTags();
            var selectedIds = GetFoundIds();
            yield return new ListFilterData<LocalizableData>
            {
                id = "_No_Tag_Key_",
                orderString = '\x0'.ToString(),
                isSelected = selectedIds.Contains("_No_Tag_Key_"),
                specificData = new LocalizableData
                {
                    caption = UserText.NoTagFilterKeyNew,
                    shouldLocalize = true
                }
            };
            foreach (var tag in allTags)
            {
                var listFilterData = new ListFilterData<LocalizableData>
                {
                    id = tag,
                    orderString = tag,
                    isSelected = selectedIds.Contains(tag),
                    specificData = new LocalizableData
                    {
                        caption = tag,
                        shouldLocalize = false
                    },
                };

                yield return listFilterData;
            }
        }
        
        private bool All()
        {
            foreach (var tag in selected)
            {
                if (!Condition(tag))
                {
                    return false;
                }
            }

            return true;
        }

        private bool Or()
        {
            foreach (var tag in selected)
            {
                if (Condition(tag))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
