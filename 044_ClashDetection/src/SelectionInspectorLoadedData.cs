/*
 * Keeps only the selected entity IDs near the scroll position in memory, split into chunks of
 * ChunkSize rows. Tick polls the scroll viewer, and once the position leaves the band covered by
 * loaded chunks, TryUpdate works out the visible chunk range. It then drops chunks outside that
 * range and loads the missing ones from the tree model, announcing each through OnAddChunkRequsted
 * and OnRemoveChunkRequested. Loading only happens while SetIsActive(true) is in effect.
 */
using System;
using System.Collections.Generic;
using static SceneBuilder;
using SelInspector;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;

public class SelectionInspectorLoadedData
{
	public int ChunkSize; 
	
	private SelectionInspectorScrollViewer scroll;
	private float lastScrollPos = 0;
	private float minScrollBorder = 0;
	private float maxScrollBorder = 0;
	private int maxAvailableChunkIndex = 0;
	private bool IsActive = false;
	public event Action<DataChunk<EntityID>> OnAddChunkRequsted;
	public event Action<DataChunk<EntityID>> OnRemoveChunkRequested;
	private List<DataChunk<EntityID>> loadedChunks = new List<DataChunk<EntityID>>();
	private ITreeModel treeModel => SelectionInspector.treeModel;
	public int SelectedCount => treeModel.CountSelected;

	public SelectionInspectorLoadedData(int maxDatasLoadedAtMoment, SelectionInspectorScrollViewer targetScroll)
	{
		scroll = targetScroll;
		lastScrollPos = scroll.GetScrollPos();
		ChunkSize = maxDatasLoadedAtMoment;
	}

	public void Tick()
	{
		var currentPosition = scroll.GetScrollPos();
		// Moves under 10 units are ignored. A reload is only tried when the position leaves the
		// band between the first loaded chunk's start and the last loaded chunk's start minus the
		// viewport height.
		if (Mathf.Abs(currentPosition - lastScrollPos) >= 10)
		{
			lastScrollPos = currentPosition;
			if (currentPosition < minScrollBorder || currentPosition > maxScrollBorder - scroll.ViewportHeight)
			{
				TryUpdate(currentPosition);
			}
		}
	}
	
	public void ClearChunks()
	{
		loadedChunks.Clear();
	}

	public void SetIsActive(bool value)
	{
		IsActive = value;
	}
	
	public void OnTreeModelSelectionChangedHandler()
	{
		// Chunks are dropped without raising OnRemoveChunkRequested, so every chunk in range is
		// requested again with the new selection.
		loadedChunks.Clear();
		TryUpdate(lastScrollPos);
	}

	public void TryUpdate(float scrollPos)
	{
		if (treeModel.CountSelected == 0)
		{
			return;
		}

		// Example: with a row height of 20, ChunkSize 50 and scrollPos 2500, the view starts at
		// row 125, so the first chunk is 2. With 120 selected, the last chunk is (120 − 1) / 50 =
		// 2 in integer division, and this caps the upper index.
		var newMinChunk = Mathf.FloorToInt(scrollPos / HelperV5.UIElementHeight / ChunkSize);
		var newMaxChunk = Mathf.FloorToInt((scrollPos + scroll.ViewportHeight) / HelperV5.UIElementHeight / ChunkSize);

		maxAvailableChunkIndex = Mathf.FloorToInt((treeModel.CountSelected - 1) / ChunkSize);
		newMaxChunk = Mathf.Min(maxAvailableChunkIndex, newMaxChunk);
		
		TryLoadData(newMinChunk, newMaxChunk);
	}

	private void TryLoadData(int minChunk, int maxChunk)
	{
		if(treeModel == null || IsActive == false)
			return;
		
		RemoveUnusedChunks(minChunk, maxChunk);

		LoadNewChunks(minChunk, maxChunk);
		
		minScrollBorder = minChunk * ChunkSize * HelperV5.UIElementHeight;
		maxScrollBorder = maxChunk * ChunkSize * HelperV5.UIElementHeight;
		
		scroll.SetBounds(minScrollBorder);
	}

	private void LoadNewChunks(int min, int max)
	{
		for (int i = min; i <= max; i++)
		{
			var maybeLoaded = loadedChunks.FindIndex((c) => c.Index == i);
			if (maybeLoaded == -1)
			{
				var loadedChunk = LoadNewChunk(i);
				loadedChunks.Add(loadedChunk);
				OnAddChunkRequsted?.Invoke(loadedChunk);
			}
		}
	}

	private DataChunk<EntityID> LoadNewChunk(int index)
	{
		List<EntityID> datasList = new List<EntityID>();
		treeModel.GetSelected(datasList, index * ChunkSize, ChunkSize);
		return new DataChunk<EntityID>(index, datasList);
	}

	private void RemoveUnusedChunks(int min, int max)
	{
		// The loop walks backwards because removals shift later entries.
		for (int i = loadedChunks.Count - 1; i >= 0; i--)
		{
			if (loadedChunks[i].Index < min || loadedChunks[i].Index > max)
			{
				RemoveChunk(loadedChunks[i]);
			}
		}
	}
	
	private void RemoveChunk(DataChunk<EntityID> chunk)
	{
		foreach (var trackedChunk in loadedChunks)
		{
			if (trackedChunk.Index == chunk.Index)
			{
				loadedChunks.Remove(trackedChunk);
				OnRemoveChunkRequested?.Invoke(trackedChunk);
				// Leaving right after Remove stops the loop from enumerating a list that was just
				// changed.
				break;
			}
		}
	}
}
