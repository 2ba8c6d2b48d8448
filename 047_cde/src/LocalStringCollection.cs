/*
 * Keeps short most-recently-used string lists, stored per project in the loaded project's prefs. A
 * static provider hands out shared collections by key, registering one with capacity five at
 * startup. Each collection reloads its list when the loaded project changes, moves added strings
 * to the front, trims the list to capacity and writes it back.
 */
using System.Collections.Generic;
using System.Linq;
using ralveto;
using UnityEngine;

public static class LocalStringCollectionInstanceProvider
{
    private static readonly Dictionary<LocalStringCollectionKeys, LocalStringCollection> InstancesMap;

    static LocalStringCollectionInstanceProvider()
    {
        InstancesMap = new();
        AddSingleton(LocalStringCollectionKeys.AssigneeRecentUsers, 5);
    }

    public static LocalStringCollection GetSingleton(LocalStringCollectionKeys key)
    {
        if (InstancesMap.TryGetValue(key, out var singleton))
        {
            return singleton;
        }

        Debug.LogError($"Can't find Collection with key = '{key}' Therefore, a temporary collection was issued");
        // This fallback is not stored in the map, so every call with an unknown key builds a new
        // collection with its own project-change subscription.
        return new LocalStringCollection(key.ToString(), maxCount: 3, subscribeForUpdate: true);
    }

    private static void AddSingleton(LocalStringCollectionKeys key, int count)
    {
        // Dictionary.Add throws on a duplicate key, so each key can be registered only once.
        InstancesMap.Add(key, new LocalStringCollection(key.ToString(), count, subscribeForUpdate: true));
    }
}

public class LocalStringCollection
{
    private readonly string key;
    private Project currentProject;
    public int MaxCount { get; }
    private LinkedList<string> stringQueue = new();

    public LocalStringCollection(string key, int maxCount, bool subscribeForUpdate = true)
    {
        MaxCount = maxCount;
        this.key = key;
        RefreshListForCurrentOpenProject();

        if (subscribeForUpdate)
        {
            LoadedProject.OnProjectWasChanged += (_, _) =>
            {
                RefreshListForCurrentOpenProject();
            };
        }
    }

    public bool Contains(string value)
    {
        return stringQueue.Contains(value);
    }

    /// <summary>
    /// The position is 1-based so that 0 can mean absent: for the list [a, b, c], b gives 2 and
    /// true, while a missing value gives 0 and false.
    /// </summary>
    public bool TryGetUserPosition(string value, out int position)
    {
        position = 0;

        if (stringQueue.Contains(value))
        {
            int counter = 0;

            foreach (var val in stringQueue)
            {
                counter++;
                if (val == value)
                {
                    position = counter;
                    break;
                }
            }
        }

        return position != 0;
    }
    
    public void Add(string userEmail)
    {
        if (string.IsNullOrEmpty(userEmail))
        {
            return;
        }
        
        // Removing the string first keeps each string only once. With capacity 5 and the list
        // [a,b,c,d,e], adding c gives [c,a,b,d,e], and adding f gives [f,a,b,c,d] once the last
        // item is dropped.
        stringQueue.Remove(userEmail);
        stringQueue.AddFirst(userEmail);

        if (stringQueue.Count > MaxCount)
        {
            stringQueue.RemoveLast();
        }

        Save();
    }

    private void Save()
    {
        var values = stringQueue.ToList();
        LoadedProject.Instance?.SetPrefsListStrings(key, values);
    }

    private void RefreshListForCurrentOpenProject()
    {
        // The list is reloaded only when the project reference changes. With no project or no
        // stored list it starts empty, and Take trims stored lists longer than MaxCount.
        if (currentProject == LoadedProject.Instance)
        {
            return;
        }
        
        currentProject = LoadedProject.Instance;

        var valueFromPrefs = currentProject?.GetPrefsListStrings(key);

        if (valueFromPrefs != null)
        {
            var elements = valueFromPrefs.Take(MaxCount);
            stringQueue = new LinkedList<string>(elements);
        }
        else
        {
            stringQueue = new LinkedList<string>();
        }
    }
}
