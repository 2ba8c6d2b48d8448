/*
 * Reports the count of offline issue changes waiting to upload and the upload progress to
 * subscribers, together with whether all services are available. Log changes supply current and
 * max counts, which become progress and the pending count. Unloading the project resets both, and
 * a connection change re-sends the current progress.
 */
using System;
using ralveto;
using static vim.Marker;
using JetBrains.Annotations;
using UnityEngine;

public class IssuesUploadMonitor : MonoBehaviour
{
    public event UploadHandler OnIssuesUploadChanged;

    public float Progress => _progress;
    public int OfflineIssueChangesCount { get; private set; }

    /// <summary>
    /// Progress is exactly 1 only when nothing is pending, so any lower value means issues remain.
    /// </summary>
    public bool HasIssuesToUpload => Progress != 1f;

    private float _progress = 1f;

    private void Awake()
    {
        api.OnLogChanged += HandleIssuesUploadChanged;

        ConnectionStatusMonitor.Instance.OnConnectionChanged += HandleConnectionChanged;
        LoadedProject.OnProjectWillUnloaded += LoadedProject_OnProjectWillUnloaded;
    }

    private void LoadedProject_OnProjectWillUnloaded(Project arg1, bool arg2)
    {
        HandleIssuesUploadChanged(0, 0);
    }

    private void HandleConnectionChanged()
    {
        OnIssuesUploadChanged?.Invoke(ConnectionStatusMonitor.sAreAllServicesAvailable, Progress);
    }

    private void HandleIssuesUploadChanged(int current, int max)
    {
        bool isValidInput = current <= max && max > 0 && current >= 0;
        bool isRemoteProject = (LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal);

        _progress = 1f;
        OfflineIssueChangesCount = 0;

        if (isValidInput && isRemoteProject)
        {
            // Progress falls as pending changes grow: current 3 with max 12 gives 1 - 3/12 = 0.75.
            // Invalid counts, or a missing or local project, leave progress at 1 and the count at
            // 0.
            _progress = Mathf.Clamp01(1f - (float)current / max);
            OfflineIssueChangesCount = current;
        }

        OnIssuesUploadChanged?.Invoke(ConnectionStatusMonitor.sAreAllServicesAvailable, Progress);
    }

    public delegate void UploadHandler(bool online, float progress);
}
