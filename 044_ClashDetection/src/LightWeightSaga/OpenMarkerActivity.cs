/*
 * Opens the scene screen with the issue tracker, waits until markers have loaded, then opens the
 * marker whose GUID string equals the "markerid" argument. The result starts as Ok and becomes
 * Failed when the argument is missing or no marker matches. The load flag is set by a one-time
 * handler that removes itself once it fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using ui.screens;
using UnityEngine;

namespace LightWeightSaga
{
    public class OpenMarkerActivity : Activity
    {
        private bool markersLoaded;
        public override IEnumerator DoWork(WorkItem item)
        {
            markersLoaded = false;
            // Subscribes before opening the screen so that a load finishing during the open still
            // sets the flag. The flag is reset first, so a reused instance waits again.
            Singleton<Markers2>.Instance.OnMarkersAdded += InstanceOnMarkersAdded;
            WorkLog = new WorkLog(this, WorkResult.Ok);
            LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
            // Waits one frame, then polls every frame. If markers never load, this loops forever.
            yield return null;
            while (!markersLoaded)
            {
                yield return null;
            }
            string markerGuid = string.Empty;
            if (item.Arguments.TryGetValue("markerid", out object markerId))
            {
                markerGuid = Convert.ToString(markerId);
            }
            else
            {
                WorkLog.Result = WorkResult.Failed;
                WorkLog.ErrorMessage = " provide markerid with activity ";
                yield break;
            }
            bool success = false;
            // Scans every issue and keeps going after a match, so all markers with that GUID are
            // opened.
            foreach (MarkerComponent marker in Singleton<Markers2>.Instance.issues)
            {
                Debug.Log($"Marker ID {marker.data.Id} Guid {marker.data.GUID} Guid To Search {markerGuid}");
                if (marker.data.GUID.ToString() == markerGuid)
                {
                    Singleton<GUIMarkers>.Instance.OpenMarkersAndPanels(marker, true, false);
                    success = true;
                }
            }

            if (!success)
            {
                WorkLog.Result = WorkResult.Failed;
                WorkLog.ErrorMessage = " can't find marker with id: "+ markerGuid;
            }
        }

        /// <summary>
        /// Removes itself so that only the first load after DoWork starts counts.
        /// </summary>
        private void InstanceOnMarkersAdded(List<MarkerComponent> markerComponents)
        {
            markersLoaded = true;
            Singleton<Markers2>.Instance.OnMarkersAdded -= InstanceOnMarkersAdded;
        }
    }
}
