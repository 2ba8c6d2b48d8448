/*
 * Matches the selected issue's clash items (logged as Navis) against ClashTestsManager's clashes
 * (logged as Evvirel) and logs the counts. Holding F10 starts a run at most once a second. For
 * each item the tree selection is set asynchronously, and the first unmatched manager clash with
 * both clashing items selected is claimed. Manager clashes left unclaimed are then counted.
 */
using System.Collections.Generic;
using aux;
using ClashDetection;
using ClashDetection.ResultsPanel;
using UnityEngine;
using static ralveto.Project.Props5;
using vim;

public class MatchClashes: MonoBehaviour
{
	private float pressTime;
	private async void matchClashes()
	{
		// Flags from an earlier run are cleared so those clashes can match again.
		foreach (ClashBase revClash in ClashTestsManager.Instance.Clashes)
			revClash.matchFound = false;

		List<EntityID> auxList = new List<EntityID>();
		var selectedIssue = Singleton<GUIMarkersList6>.Instance.selectedIssue.data;
		int matched = 0;
		int unmatchedNavis = 0;
		int unmatchedEvvirel = 0;
		for (int i = 0; i < selectedIssue.clash.Items.Count; i++)
		{
			await SceneBuilder.Instance.TreeModel.SetIsSelectedClashAsync(selectedIssue, i);
			bool matchFound = false;
			foreach (ClashBase revClash in ClashTestsManager.Instance.Clashes)
			{
				// Each manager clash can be claimed by only one item, first come first served.
				if(revClash.matchFound)
					continue;
				
				auxList.Clear();
				revClash.GetClashingItem(false, auxList);
				// Only the first entity on each side is checked, so GetClashingItem must add at
				// least one entry.
				bool isSelected1 = SceneBuilder.Instance.TreeModel.GetIsSelected(auxList[0]);
				auxList.Clear();
				revClash.GetClashingItem(true, auxList);
				bool isSelected2 = SceneBuilder.Instance.TreeModel.GetIsSelected(auxList[0]);
				if ( isSelected1  &&  isSelected2 )
				{
					matchFound = true;
					revClash.matchFound = true;
					matched++;
					break;
				}
			}
			if ( !matchFound )
			{
				unmatchedNavis++;
				Debug.LogErrorFormat($"navis clash number {i + 1} doesn't have a match");
			}
		}

		foreach (ClashBase revClash in ClashTestsManager.Instance.Clashes)
		{
			if(!revClash.matchFound)
			{
				unmatchedEvvirel++;
				Debug.LogErrorFormat($"evvirel clash number {revClash.Number} doesn't have a match");
			}
		}
		
		Debug.LogErrorFormat($"matched clash number - {matched}");
		Debug.LogErrorFormat($"unmatched Navis clash number - {unmatchedNavis}");
		Debug.LogErrorFormat($"unmatched Evvirel clash number - {unmatchedEvvirel}");
	}

	void Update()
	{
		if (Input.GetKey(KeyCode.F10)) // for test purposes
		{
			// pressTime starts at 0, so a held key first fires once Time.time exceeds 1, for
			// example at 1.2, and then not again until after 2.2.
			if(pressTime + 1 < Time.time)
			{
				pressTime = Time.time;
				matchClashes();
			}
		}
	}
}
