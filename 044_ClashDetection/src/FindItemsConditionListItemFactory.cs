/*
 * Creates the presenter for each item kind of the condition list, pairing it with the matching
 * view prefab. Awake calls CreatePool on all seven prefabs. Each Create method is a plain
 * constructor call that hands over its prefab. Only CreateGroup passes the factory itself along,
 * together with the width, the flags provider and the replace dropdown. Condition presenters
 * receive the isInGroup flag, and of them only property conditions also take a width.
 */
using UnityEngine;
using FindItems;

public class FindItemsConditionListItemFactory : MonoBehaviour
{
    [SerializeField] private PropertyConditionView propertyConditionPrefab;
    [SerializeField] private SearchSetConditionView searchSetConditionPrefab;
    [SerializeField] private SelectionConditionView selectionConditionPrefab;
    [SerializeField] private SectionBoxConditionView sectionBoxPrefab;
    [SerializeField] private GroupView groupPrefab;
    [SerializeField] private LogicalTokenView logicalPrefab;
    [SerializeField] private AddTokenView addTokenPrefab;

    /// <summary>
    /// Each serialized prefab gets its pool here, before the list starts asking for presenters.
    /// </summary>
    void Awake() {
        propertyConditionPrefab.CreatePool();
        searchSetConditionPrefab.CreatePool();
        selectionConditionPrefab.CreatePool();
        sectionBoxPrefab.CreatePool();
        groupPrefab.CreatePool();
        logicalPrefab.CreatePool();
        addTokenPrefab.CreatePool();
    }
    
    public FindItems.LogicalTokenPresenter CreateLogicalItem()
    {
        return new FindItems.LogicalTokenPresenter(logicalPrefab);
    }

    public FindItems.AddTokenPresenter CreateAddTokenItem()
    {
        return new FindItems.AddTokenPresenter(addTokenPrefab);
    }
    
    public FindItems.GroupPresenter CreateGroup(
        float availableWidth,
        System.Func<ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum> flagsForNewConditionProvider,
        AppProfiler.Dropdown replaceWithAnotherConditionDropdown)
    {
        // The group receives this factory along with the width, flags provider and replace
        // dropdown, so it holds everything needed to create further items with the same prefabs.
        return new FindItems.GroupPresenter(groupPrefab, this, availableWidth, flagsForNewConditionProvider, replaceWithAnotherConditionDropdown);
    }
    
    /// <summary>
    /// Only property conditions take the available width; the other condition kinds take just
    /// isInGroup.
    /// </summary>
    public FindItems.PropertyConditionPresenter CreatePropertyConditionItem(bool isInGroup, float availableWidth)
    {
        return new FindItems.PropertyConditionPresenter(propertyConditionPrefab, isInGroup, availableWidth);
    }
    
    public FindItems.SearchSetConditionPresenter CreateSearchSetConditionItem(bool isInGroup)
    {
        return new FindItems.SearchSetConditionPresenter(searchSetConditionPrefab, isInGroup);
    }
    
    public FindItems.SelectionConditionPresenter CreateSelectionItem(bool isInGroup)
    {
        return new FindItems.SelectionConditionPresenter(selectionConditionPrefab, isInGroup);
    }
    
    public FindItems.SectionBoxConditionPresenter CreateSectionBoxItem(bool isInGroup)
    {
        return new FindItems.SectionBoxConditionPresenter(sectionBoxPrefab, isInGroup);
    }
}
