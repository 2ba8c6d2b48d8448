/*
 * Bridges remote requests to opening a project marker. Awake subscribes to feature-state,
 * project-load and markers-added events on shared singletons. OpenMarker logs the request and
 * starts OpenMarkerRoutine only when revision control needs no authorization.
 * SimulateNotificationThroughCMD pulls a project and a marker ID from the command line and passes
 * them to OpenMarker. SelectMarker opens the scene with the issue tracker, then opens every marker
 * whose GUID matches.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Text.RegularExpressions;
using application.logic;
using aux;
using documents;
using UnityEngine;
using LightWeightSaga;

public class RemoteNotificationsManager : MonoBehaviour
{
    private void Awake()
    {
        Singleton<FeaturesController>.Instance.CurrentStateChanged += InstanceOnCurrentStateChanged;
        Singleton<ProjectOpener>.Instance.AfterLoad += AfterProjectLoaded;
        Singleton<Markers2>.Instance.OnMarkersAdded += InstanceOnMarkersAdded;
    }

    private void Start()
    {
    }

    void SimulateNotificationThroughCMD()
    {
        string[] CmdArgs = PlatformHelper.CommandLineArguments;

        string strProjectID = string.Empty;
        string strMarkerID = string.Empty;

        foreach (string CmdArg in CmdArgs)
        {
            // Matches "-projectID=" anywhere in an argument and captures up to the next &, # or
            // space. For example, "-projectID=42&x" yields "42". If several arguments match, the
            // last one wins.
            Regex regex = new Regex(@"-projectID=(?<projectID>[^&# ]*)");
            Group grp = regex.Match(CmdArg).Groups["projectID"];
            if (grp.Success)
            {
                strProjectID = grp.Value;
            }

            regex = new Regex(@"-markerID=(?<markerID>[^&# ]*)");
            grp = regex.Match(CmdArg).Groups["markerID"];
            if (grp.Success)
            {
                strMarkerID = grp.Value;
            }
        }

        // Both IDs must be present and non-empty, otherwise nothing is opened.
        if (!string.IsNullOrEmpty(strMarkerID) && !string.IsNullOrEmpty(strProjectID))
        {
            OpenMarker(strProjectID, strMarkerID);
        }
    }


    private void Update()
    {
    }

    private void InstanceOnCurrentStateChanged(ScreensEnum screensEnum, ScreensEnum @enum)
    {
    }

    public void OpenMarker(string projectID, string markerID)
    {
        Debug.Log(String.Format("Handling received project {0} and marker {1}",projectID,markerID));

        // When authorization is needed, no routine is started and the request is dropped.
        if (!RevisionControl.NeedAuthorization)
        {
            StartCoroutine(OpenMarkerRoutine(projectID, markerID));
        }
        return;
    }

    private IEnumerator OpenMarkerRoutine(string projectID, string markerID)
    {
        yield break;
    }

    private IEnumerator SelectMarker(string markerID)
    {
        Debug.LogWarning("Project Loaded!!! 101010101");

        LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenWithIssueTracker();
        // Waits one frame after opening the issue tracker before reading the markers.
        yield return null;
        foreach (var Comp in Singleton<Markers2>.Instance.issues)
        {
            Debug.Log(String.Format("Marker ID {0} Guid {1}", Comp.data.Id,Comp.data.GUID));
            // Compares the string form of the marker's GUID, not its Id. Every match is opened,
            // not just the first.
            if (Comp.data.GUID.ToString() == markerID)            
            {
                Singleton<GUIMarkers>.Instance.OpenMarkersAndPanels(Comp, true);
            }
        }
    }

    private void AfterProjectLoaded(ralveto.Project project, bool willLoad3d)
    {
    }

    void InstanceOnMarkersAdded(System.Collections.Generic.List<MarkerComponent> markerComponents)
    {
    }
}
