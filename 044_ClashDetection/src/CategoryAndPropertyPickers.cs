/*
 * Keeps a category picker and a property picker in step. Selection events from either picker go
 * into Refresh, which works out a consistent category and property pair, records user picks as
 * recent in the shared data source, and then updates both presenters, category first. Init must
 * run before anything else, because it creates the presenters and subscribes to the picker events.
 * SetData applies a selection without raising events or recording recents. Input reaches both
 * pickers through a consumers queue, and interactions on either picker are raised again as
 * OnInteracted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CategoryAndPropertyPickers : MonoBehaviour, input2.IInteractableConsumer, input2.IToggleConsumer
{
    [SerializeField] CategoryPicker categoryPicker = null;
    [SerializeField] PropertyPicker propertyPicker = null;

    CategoryPickerDataLoader categoryPickerPresenter = null;
    PropertyPickerDataLoader propertyPickerPresenter = null;

    PropertyConditionDataSource dataSource = null;

    /// <summary>
    /// Reads through the presenter created in Init, so reading this before Init throws a
    /// NullReferenceException, as does currentProperty.
    /// </summary>
    public CategoryData currentCategory => categoryPickerPresenter.current;
    public PropertyData currentProperty => propertyPickerPresenter.current;

    input2.tools.ConsumersQueueOrederedByInteractions consumersQueue =
        new input2.tools.ConsumersQueueOrederedByInteractions("Property Condition");

    public event System.Action OnUserChangedSelection;
    public event System.Action OnInteracted;

    public void Init(PropertyConditionDataSource dataSource)
    {
        this.dataSource = dataSource;

        categoryPickerPresenter = new CategoryPickerDataLoader(categoryPicker, dataSource);
        categoryPicker.OnItemSelect += CategoryPicker_OnItemSelect;
        categoryPicker.OnInteracted += CallOnInteracted;

        propertyPickerPresenter = new PropertyPickerDataLoader(propertyPicker, dataSource);
        // The property picker starts with no selected category.
        propertyPickerPresenter.SetSelectedCategory(null);
        propertyPicker.OnItemSelect += PropertyPicker_OnItemSelect;
        propertyPicker.OnInteracted += CallOnInteracted;

        InitHotkeys();
    }

    void CategoryPicker_OnItemSelect(CategoryData category, PropertyData property)
    {
        // If the user picks the category that is already selected and the event carries no
        // property, the current property is kept. Picking a different category with no property
        // leaves property null, and Refresh then clears the property selection.
        if (categoryPicker.current != null && category != null
            && category.IsSame(categoryPicker.current)
            && property == null && propertyPicker.current != null)
        {
            property = propertyPicker.current;
        }

        Refresh(category, property, false, true);
    }

    void PropertyPicker_OnItemSelect(PropertyData property)
    {
        // The category comes from the property itself, so a null property gives a null category
        // and both pickers are cleared.
        Refresh(property?.Category, property, false, true);
    }

    void CallOnInteracted()
    {
        OnInteracted?.Invoke();
    }

    public void SetData(CategoryData category, PropertyData property)
    {
        Refresh(category, property, true, false);
    }

    void Refresh(CategoryData category, PropertyData property, bool silent, bool addToRecent)
    {
        // An explicit category takes precedence over the property's own category. For example,
        // category A with a property whose Category is B gives super A and sub null, so the
        // property is dropped. A null category falls back to the property's category.
        var super = category ?? property?.Category;
        PropertyData sub = null;

        if (super != null && property != null && property.Category != null && property.Category.IsSame(super))
        {
            sub = property;
        }

        if (addToRecent)
        {
            dataSource.MarkCategoryAsRecent(super);
        }

        // The property presenter is given the category before the property is selected in it.
        categoryPickerPresenter.Select(super);
        propertyPickerPresenter.SetSelectedCategory(super);

        if (addToRecent)
        {
            dataSource.MarkPropertyAsRecent(sub);
        }

        propertyPickerPresenter.Select(sub);

        // SetData passes silent true, so only changes from the pickers raise
        // OnUserChangedSelection.
        if (!silent)
        {
            OnUserChangedSelection?.Invoke();
        }
    }

    public void Collapse()
    {
        categoryPicker.Collapse();
        propertyPicker.Collapse();
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        categoryPicker.GetActiveGesturesBlockers(list);
        propertyPicker.GetActiveGesturesBlockers(list);
    }

    /// <summary>
    /// Reports active while either picker is active.
    /// </summary>
    bool input2.IToggleConsumer.IsActive => categoryPicker.IsActive || propertyPicker.IsActive;

    void InitHotkeys()
    {
        // Both pickers take input through this queue, and Consume and Fill hand their work to it.
        consumersQueue.Register(categoryPicker);
        consumersQueue.Register(propertyPicker);
    }
    public void Consume(input2.IReusableData inputData)
    {
        consumersQueue.Consume(inputData);
    }

    public void Fill(input2.Input2Log log)
    {
        // Writes a heading line, followed by the queue's own log entries.
        log.Add("Category And Property");
        consumersQueue.Fill(log);
    }
}
