/*
 * Collects the set of local calendar days on which a sheet's last revision was synced. The set is
 * rebuilt from all sheets on construction and whenever the loaded project or its properties
 * change, and each rebuild raises OnFullRefreshed. Added or changed sheets only add days, and
 * OnAdded receives just the days that were new. Days are removed only by a full rebuild.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine.Pool;
using ralveto;

public class LastSheetRevisionUpdateDatesCollector
{
	HashSet<DateTime> dates = new();

	public event Action<IReadOnlyCollection<DateTime>> OnAdded;
	public event Action OnFullRefreshed;
	public IReadOnlyCollection<DateTime> Dates => dates;

	public LastSheetRevisionUpdateDatesCollector()
	{
		LoadedProject.OnProjectPropertiesWereChanged += LoadedProject_OnProjectPropertiesWereChanged;
		LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
		SheetsEventDispatcher.Instance.OnAddedSheets += HandleChangedSheets;
		SheetsEventDispatcher.Instance.OnChangedSheets += HandleChangedSheets;
		// Skipped when no project is loaded; the dates then stay empty until a project event
		// arrives.
		if (ProjectExists(LoadedProject.Instance, out var projectNN))
			FullRefresh(projectNN.Value);
	}

	void LoadedProject_OnProjectPropertiesWereChanged(Project proj)
	{
		if (ProjectExists(proj, out var projectNN))
			FullRefresh(projectNN.Value);
	}

	void HandleLoadedProjectChanged(Project from, Project to)
	{
		if (ProjectExists(to, out var projectNN))
			FullRefresh(projectNN.Value);
	}

	void FullRefresh(NN<Project> projectNN)
	{
		dates.Clear();
		using (SheetsHelper.GetSheetsPooled(out var sheets))
			AddDates(sheets, projectNN, null);
		OnFullRefreshed?.Invoke();
	}

	void HandleChangedSheets(PooledReadonlySheetCollection sheets)
	{
		if (ProjectExists(LoadedProject.Instance, out var projectNN))
		{
			// The list goes back to the pool when this method exits, so OnAdded handlers must copy
			// it if they need it afterwards.
			using var _ = CollectionPool<List<DateTime>, DateTime>.Get(out var addedValues);
			if (AddDates(sheets.list, projectNN.Value, addedValues))
				OnAdded?.Invoke(addedValues);
		}
	}

	bool AddDates(IReadOnlyCollection<Project.Sheet> sheets, NN<Project> projectNN, List<DateTime> changedValues = null)
	{
		// The revisions cache is held for the whole loop and released on return.
		using var _ = new Project.RevisionsMemCache(projectNN.nn);
		bool wasAdded = false;
		foreach (var sheet in sheets)
		{
			var t = SheetsHelper.IsLastRevisionSynced_UTC(sheet);
			if (t.HasValue)
			{
				// The time is converted to local time before the clock part is dropped, so a UTC
				// time late in the day can land on the next local day in zones east of UTC.
				var date = t.Value.ToLocalTime().Date;
				if (!dates.Contains(date) && dates.Add(date))
				{
					changedValues?.Add(date);
					wasAdded = true;
				}
			}
		}
		return wasAdded;
	}

	bool ProjectExists(Project project, out NN<Project>? nn)
	{
		nn = NN<Project>.TryCreate(project);
		return nn.HasValue;
	}
}
