/*
 * Tracks which category hashes belong to user-defined properties in the loaded project and
 * refreshes that map on project events. Insert, update and delete notifications rebuild the map
 * and raise OnUserPropsChanged. A direct user-properties change only rebuilds it, and a project
 * switch clears it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using aux;
using static ralveto.Project.Props5.Search;


public class UserPropertiesManager
{
    public static UserPropertiesManager Instance => LSingleton<UserPropertiesManager>.Instance;

    public event Action OnUserPropsChanged;

    public UserPropertiesManager()
    {
        ralveto.Project.OnUserPropsUpdated += OnUserPropsUpdated;
        ralveto.Project.OnUserPropsInserted += OnUserPropsUpdated;
        ralveto.Project.OnUserPropsDeleted += OnUserPropsUpdated;

        LoadedProject.OnProjectWasChanged += ProjectChangedHandler;
        LoadedProject.OnUserPropertiesChanged += RefreshUserCategories;
    }

    public bool IsUserCategory(long categoryHash)
    {
        return mapOfUserCategories.ContainsKey(categoryHash);
    }

    private void OnUserPropsUpdated()
    {
        RefreshUserCategories();
        OnUserPropsChanged?.Invoke();
    }

    private void RefreshUserCategories()
    {
        mapOfUserCategories.Clear();
        List<PropertyCondition.NameType> categories = null;
        // With no loaded project or no user properties, categories stays null, the map stays empty
        // and the preset controller is not notified.
        LoadedProject.Instance?.UserProps?.GetCategories(out categories);
        if (categories != null)
        {
            PropertiesPresetController.Instance.OnUserPropsRefreshed(categories);
            foreach (var item in categories)
                mapOfUserCategories[item.Hash] = item;
        }
    }

    private void ProjectChangedHandler(ralveto.Project from, ralveto.Project to)
    {
        mapOfUserCategories.Clear();
        if (to != null)
            RefreshUserCategories();
    }

    /// <summary>
    /// Its initializer runs before the constructor body, so the map exists before any handler is
    /// subscribed.
    /// </summary>
    private Dictionary<long, PropertyCondition.NameType> mapOfUserCategories = new Dictionary<long, PropertyCondition.NameType>();
}
