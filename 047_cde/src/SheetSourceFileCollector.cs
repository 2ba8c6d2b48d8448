/*
 * Tracks the distinct source file names of all sheets. The set is built on construction and
 * rebuilt when the project changes, and each rebuild raises OnFullRefreshed. Added or changed
 * sheets only add names, and OnAdded gets just the newly seen ones.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine.Pool;
using ralveto;

public class SheetSourceFileCollector
{
	HashSet<string> sourceFiles = new();

	public event Action<IReadOnlyCollection<string>> OnAdded;
	public event Action OnFullRefreshed;
	public IReadOnlyCollection<string> SourceFiles => sourceFiles;

	public SheetSourceFileCollector()
	{
		FullRefresh();
		SheetsEventDispatcher.Instance.OnAddedSheets += HandleChangedSheets;
		SheetsEventDispatcher.Instance.OnChangedSheets += HandleChangedSheets;
		LoadedProject.OnProjectWasChanged += Instance_LoadedProjectChanged;
	}

	void HandleChangedSheets(PooledReadonlySheetCollection sheets)
	{
		bool wasAdded = false;
		// The pooled list is released when this method exits, so handlers must copy it to keep it.
		using var _ = CollectionPool<List<string>, string>.Get(out var addedSourceFiles);
		foreach (var sheet in sheets.list)
			wasAdded |= AddSourceFileNameFrom(sheet, addedSourceFiles);
		if (wasAdded)
			OnAdded?.Invoke(addedSourceFiles);
	}

	void Instance_LoadedProjectChanged(Project from, Project to)
	{
		FullRefresh();
	}

	/// <summary>
	/// Returns the same live set as SourceFiles, not a copy.
	/// </summary>
	public IReadOnlyCollection<string> GetAll()
	{
		return sourceFiles;
	}

	void FullRefresh()
	{
		sourceFiles.Clear();
		using (SheetsHelper.GetSheetsPooled(out var sheets))
			foreach (var sheet in sheets)
				AddSourceFileNameFrom(sheet);
		OnFullRefreshed?.Invoke();
	}

	bool AddSourceFileNameFrom(Project.Sheet sheet, List<string> addedSourceFiles = null)
	{
		bool wasModified = false;
		// Null sheets and sheets with no source file name are ignored, and a name already in the
		// set returns false.
		if (sheet != null)
		{
			var sourceFile = DocumentHelperShared.GetSourceFileName(sheet);
			if (!String.IsNullOrEmpty(sourceFile))
			{
				if (sourceFiles.Add(sourceFile))
				{
					addedSourceFiles?.Add(sourceFile);
					wasModified = true;
				}
			}
		}
		return wasModified;
	}
}
