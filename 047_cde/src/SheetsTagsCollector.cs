/*
 * Keeps the set of distinct tags across all sheets of the loaded project. Construction fills the
 * set from every sheet and subscribes to sheet additions, sheet changes and project switches.
 * Additions and changes only add tags, raising OnAdded with the new ones, while a project switch
 * clears and rebuilds the set and raises OnFullRefreshed. Tags removed from a sheet stay until the
 * next full refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Pool;
using ralveto;

public class SheetsTagsCollector
{
    public static SheetsTagsCollector Instance => aux.LSingleton<SheetsTagsCollector>.Instance;

    public IReadOnlyCollection<string> Tags => tags;
    public event Action<IReadOnlyCollection<string>> OnAdded;
    public event Action OnFullRefreshed;

    private HashSet<string> tags = new HashSet<string>();

    public SheetsTagsCollector()
    {
        FullRefresh();

        SheetsEventDispatcher.Instance.OnAddedSheets += HandleChangedSheets;
        SheetsEventDispatcher.Instance.OnChangedSheets += HandleChangedSheets;
        LoadedProject.OnProjectWasChanged += Instance_LoadedProjectChanged;
    }

    private void HandleChangedSheets(PooledReadonlySheetCollection sheets)
    {
        bool added = false;
        // The list is taken from a pool and returned when the using block ends, so OnAdded
        // handlers must not keep the collection after the call.
        using (CollectionPool<List<string>, string>.Get(out var addedTags))
        {
            foreach (var sheet in sheets.list)
            {
                // The result from each sheet is ORed in, so added is true if any sheet contributed
                // a new tag.
                added |= AddTagsFrom(sheet, addedTags);
            }

            if (added)
            {
                OnAdded?.Invoke(addedTags);
            }
        }
    }

    private void Instance_LoadedProjectChanged(Project from, Project to)
    {
        FullRefresh();
    }

    public IReadOnlyCollection<string> GetAll() => tags;
    public bool HasTag(string tag) => tags.Contains(tag);

    private void FullRefresh()
    {
        tags.Clear();
        using (SheetsHelper.GetSheetsPooled(out var sheets))
        {
            foreach (var sheet in sheets)
            {
                AddTagsFrom(sheet);
            }
        }
        // During construction no handler can be attached yet, so the first refresh raises nothing.
        OnFullRefreshed?.Invoke();
    }

    private bool AddTagsFrom(Project.Sheet sheet, List<string> addedTags = null)
    {
        bool added = false;
        if (sheet != null && sheet.tags != null)
        {
            foreach (var tag in sheet.tags)
            {
                // HashSet.Add returns false for a tag already present, so duplicates across sheets
                // are neither listed nor counted. Null sheets and sheets without tags add nothing.
                if (tags.Add(tag))
                {
                    addedTags?.Add(tag);
                    added = true;
                }
            }
        }
        return added;
    }
}
