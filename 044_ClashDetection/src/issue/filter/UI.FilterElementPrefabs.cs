/*
 * Holds the prefabs for filter UI elements and pre-creates an object pool for each in Awake. It
 * also builds header presenters and group delimiter presenters on top of those prefabs.
 */
using UnityEngine;
using issue.type;

namespace issue.filter
{
    public class FilterElementPrefabs : MonoBehaviour, IFilterHeaderFactory
    {
        [SerializeField] public FilterHeaderView6 filterHeader;
        [SerializeField] public SceneScreen5Delimiter delimiter;
        [SerializeField] public ColorDropdownItem colorItem;
        [SerializeField] public DropdownItemSimple simpleItem;
        [SerializeField] public StampDropdownItem stampItem;
        [SerializeField] public PriorityDropdownItem priorityItem;
        [SerializeField] public CustomStatusDropdownItem statusItem;
        [SerializeField] public IssueTypeDropdownItem issueTypeItem;
        /// <summary>
        /// This field has no SerializeField attribute, but Unity still serializes it because it is
        /// public, and Awake pools it like the others.
        /// </summary>
        public UserInfoWithDetailDropdownItem detailedUserInfoItem;

        public const float UI_ListFilterElementHeight = 32;

        private void Awake()
        {
            // Pool sizes differ per element kind (20 headers, 10 color items, and so on). The
            // delimiter pool is created without a size argument.
            filterHeader.CreatePool(20);
            delimiter.CreatePool();
            colorItem.CreatePool(10);
            simpleItem.CreatePool(10);
            stampItem.CreatePool(5);
            priorityItem.CreatePool(6);
            statusItem.CreatePool(5);
            issueTypeItem.CreatePool(5);
            detailedUserInfoItem.CreatePool(10);
        }

        public IFilterHeaderPresenter CreateHeaderPresenter(IssueFilterRuleType ruleType,
            IFilterDataProvider dataProvider)
        {
            // Each call returns a new FilterHeader, but all of them share the same header prefab.
            return new FilterHeader(ruleType, dataProvider, filterHeader);
        }

        public ui.groups_list.IDelimeterInGroup GetDelimiter(System.Func<string, bool> checkShouldShowDelimiterLine)
        {
            return new SceneScreen5DelimiterPresenter(delimiter, checkShouldShowDelimiterLine);
        }
    }
}
