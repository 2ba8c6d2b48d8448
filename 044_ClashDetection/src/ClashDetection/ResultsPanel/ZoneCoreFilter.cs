/*
 * Zone filter over zone names gathered from the project's zone cache and from the zones seen in
 * clashes. Selected names that appear in neither source are kept as candidates.
 * RefreshDataFromProject asks the scene builder to reload zones, and CancelProjectDataRefresh
 * cancels that load through a shared token source.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using aux;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	
	
	public class ZoneCoreFilter : ClashPropCoreFilter<string>
	{
		private System.Threading.CancellationTokenSource loaderCancelTokenSource = new System.Threading.CancellationTokenSource();

		// =======================================================================================
		
		public override IEnumerable<string> GetAllDatas()
		{
			// This copies the selection, and names are removed as they are yielded. For selection
			// {Z1, Z9}, local {Z1, Z2} and clashes {Z2, Z3}, the yields are Z1, then Z2 and Z3,
			// then Z9.
			var missingSelectedZones = new HashSet<string>(selectedDatas);

			// load from local project
			var localZones = SceneBuilder.Instance.ZonesCache;
			foreach (var z in localZones)
			{
				var name = z.Name;
				// Local zones that are also in the clash set are skipped here because the next
				// loop yields them. With no clash set, every local zone is yielded.
				if (zonesInClashes == null || !zonesInClashes.Contains(name))
				{
					missingSelectedZones.Remove(name);
					yield return name;
				}
			}
			
			// Add from clashes
			if (zonesInClashes != null)
			{
				foreach (var name in zonesInClashes)
				{
					missingSelectedZones.Remove(name);
					yield return name;
				}
			}

			// Add other selected zones that we've not got from clashes yet
			foreach (var name in missingSelectedZones)
			{
				yield return name;
			}
		}

		private HashSet<string> zonesInClashes;

		public void RefreshDataFromClashes(HashSet<string> zonesInClashes)
		{
			// Only the reference is stored, so later changes to the caller's set show up in
			// GetAllDatas.
			this.zonesInClashes = zonesInClashes;
		}
		
		public async Task RefreshDataFromProject()
		{
			var result = await SceneBuilder.Instance.UpdateZonesAsync(loaderCancelTokenSource.Token);
			// Only the result status is checked, and a failure is logged rather than thrown.
			if (!result.IsOkOrNoChanges)
			{
				Debug.LogErrorFormat("Failed to get project zones: {0}", result.ToString());
				return;
			}
		}

		public void CancelProjectDataRefresh()
		{
			// The token source is created once with the field, so after Cancel every later
			// RefreshDataFromProject receives an already-cancelled token.
			loaderCancelTokenSource.Cancel();
		}

		
		protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
		{
			var name = singleClash.ZoneCaption;
			// A clash matches only on an exact zone-name match with the selection.
			return selectedDatas.Contains(name);
		}
	}
}
