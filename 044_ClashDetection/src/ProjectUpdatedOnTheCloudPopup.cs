/*
 * Offers to download a newer cloud revision of the loaded project. When the update-active flag
 * changes and an update exists, it fetches the download size and registers a show callback with
 * WhitelistState, so the popup text includes that size. Once shown, a coroutine closes the popup
 * after 20 seconds or as soon as the whitelist state ends. Update closes it and starts the
 * download, Skip only closes it, and sync or update changes close it if no update remains.
 */
using System.Collections;
using aux;
using UnityEngine;
using ralveto;

public class ProjectUpdatedOnTheCloudPopup : MonoBehaviour
{
    [SerializeField] private iGUI.iGUIElement Holder = default;

    [SerializeField] private ui.common.Area notClickableArea = default;
    [SerializeField] private ui.common.Element text = default;
    [SerializeField] private ui.common.Element Update = default;
    [SerializeField] private ui.common.Element Skip = default;

    /// <summary>
    /// Kept so each new subscription replaces the previous one rather than stacking beside it.
    /// </summary>
    private WhitelistStateBase.Token projectUpdateWhitelistToken;

    void Awake()
    {
        notClickableArea.clickCallback += () => {};
        Update.clickCallback += DownloadUpdate;
        Skip.clickCallback += Close;
        LoadedProject.OnProjectUpdateActiveWasChanged += OpenViaWhitelist;
        LoadedProject.OnProjectSyncActiveWasChanged += CloseIfNoUpdate;
        LoadedProject.OnProjectUpdateActiveWasChanged += CloseIfNoUpdate;
    }

    private void DownloadUpdate()
    {
        Close();
        ProjectHelperShared.DownloadProjectUpdate();
    }

    public async void OpenViaWhitelist()
    {
        if (LoadedProject.GetIsProjectUpdateAvaliable())
        {
            var (res, updateSizeMB) = await LoadedProject.GetRevisionDiffSizeMBAsync(vim.UserInfo.Project.Guard.Token);
            // A cancelled size request abandons the popup; any other result goes on, and
            // GetDownloadMBString receives the result code to format the size.
            if (res.res == amazon.lib.Result.Cancel) return;

            var downloadSizeStr = ProjectHelperShared.GetDownloadMBString(res.res, updateSizeMB);

            Singleton<WhitelistState>.Instance.Unsubscribe(projectUpdateWhitelistToken);
            projectUpdateWhitelistToken = Singleton<WhitelistState>.Instance.Subscribe(() => Show(downloadSizeStr), () => IsLoadedProject(LoadedProject.Instance), () => IsNotLoadedProject(LoadedProject.Instance));
        }
    }

    private void Show(string downloadSizeStr)
    {
        Holder.enabled = true;
        text.Title = string.Format(UserText.GetLocalizedString("Project.Updated.Full"), downloadSizeStr);
        Skip.Title = UserText.Skip;
        Update.Title = UserText.GetLocalizedString("Download.Project.Updates");
        StartCoroutine(AutoHideProjectUpdate());
    }

    private void Close() => Holder.enabled = false;
    
    private void CloseIfNoUpdate()
    {
        if (!LoadedProject.GetIsProjectUpdateAvaliable())
        {
            Close();
        }
    }
    
    /// <summary>
    /// Polls once per frame and stops quietly if the popup was closed elsewhere; otherwise it
    /// closes the popup when time runs out or the whitelist state ends.
    /// </summary>
    private IEnumerator AutoHideProjectUpdate()
    {
        float closeAutomaticallyAfterSeconds = 20;
        float timeStart = Time.time;
        while (Time.time - timeStart < closeAutomaticallyAfterSeconds)
        {
            if (!Holder.enabled) yield break;
            if (!Singleton<WhitelistState>.Instance.IsInWhitelistState())
            {
                Close();
                yield break;
            }

            yield return null;
        }
        Close();
    }

    internal static bool IsNotLoadedProject(Project instance)
    {
        return LoadedProject.Instance != instance;
    }

    internal static bool IsLoadedProject(Project instance)
    {
        return LoadedProject.Instance == instance;
    }
}
