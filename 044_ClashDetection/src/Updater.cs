/*
 * Checks a remote changelog feed for a newer build and, if the user agrees, launches an external
 * updater executable and quits. Start hooks the feature state machine, so when the app leaves the
 * initialization screen a check either runs at once or waits on the project-opener and
 * scene-loader events until the requested project and its scene have loaded. StartTestForUpdate
 * builds a changelog URL from the current version and language and fetches it asynchronously.
 * Parse turns the XML into a display message and the highest listed version, and UpdaterMessageBox
 * shows it unless that version was skipped earlier. OnAnswer stores a skip in PlayerPrefs, or
 * starts the updater with a patch URL and quits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Localization;
using amazon.lib;
using application.logic;
using aux;
using UnityEngine;
using Evvirel;
using ui;
using static ralveto.Utils;

public class Updater : MonoBehaviour
{
    private const string keyDontCheckForUpdates = "keyDontCheckForUpdates";
    /// <summary>
    /// PlayerPrefs key for the highest version the user chose to skip; a skip silences that version
    /// and any older one, but not a newer one.
    /// </summary>
    private const string keyLastSkipRevision = "keyLastSkipVersionV5";

    private const string iniFileName = "update.ini";

    /// <summary>
    /// Chooses the editor or the viewer channel; the URL properties below re-evaluate this and the
    /// settings mode on every access.
    /// </summary>
    private static bool HasEditor => amazon.lib.RevisionControl.IsSPCoreAvalable();

    /// <summary>
    /// The full current version is appended directly after this base, which is why it ends with a
    /// slash.
    /// </summary>
    private string changelogUrl => HasEditor ? "https://" + updaterServer + "/v5/changelog/editor/" : "https://" + updaterServer + "/v5/changelog/viewer/";
    private string patchString => HasEditor ? "https://" + updaterServer + "/patch/v5/editor/" : "https://" + updaterServer + "/patch/v5/viewer/";
    /// <summary>
    /// Only the store settings mode uses the first host; every other mode uses the second.
    /// </summary>
    private string updaterServer => GlobalConfig.GetSettingsMode() == GlobalConfig.Mode.store ? "update.vendor.example" : "update.vendor-stage.example";

    private string IniFilePath => iniFileName;

    void Awake() { }
    /// <summary>
    /// Both the automatic and the user-requested paths test this, so no check ever runs inside the
    /// Unity editor.
    /// </summary>
    bool IsActive => !Application.isEditor;

    void Start()
    {
        // Consolidated-binary and AR startups never subscribe below, so no automatic check is
        // scheduled for them; a manual request still works.
        if (config.StartupSettings.IsBinaryConsolidated ||
            config.StartupSettings.InteractivityMode == config.StartupSettings.InteractivityModeEnum.AR)
            return;

        // The handler stays subscribed and acts only on transitions out of INITIALIZATiON, running
        // one check or one deferral per such transition.
        FeaturesController.Instance.CurrentStateChanged += (from, to) =>
        {
            if (!IsActive)
                return;

            if (from != ScreensEnum.INITIALIZATiON)
                return;

            try
            {
                // With no startup project the check runs now; otherwise it waits for
                // ProjectOpener.AfterLoad.
                if (string.IsNullOrEmpty(config.StartupSettings.ProjectToOpen))
                {
                    UnityEngine.Debug.Log("Updater: start normal check");
                    StartTestForUpdate(true);
                }
                else
                {
                    UnityEngine.Debug.Log("Updater: delay check until project is loaded");
                    Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectLoaded;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
            }
        };
    }

    /// <summary>
    /// Manual check: it ignores any skipped version and reports "already latest" or a connection
    /// failure to the user.
    /// </summary>
    public void UserRequestsCheckUpdate()
    {
        if (IsActive)
        {
            StartTestForUpdate(false, true);
        }
    }

    void HandleProjectLoaded(ralveto.Project prj, bool willLoad3d)
    {
        // Unsubscribes first so this handler runs only once per deferral.
        Singleton<ProjectOpener>.Instance.AfterLoad -= HandleProjectLoaded;
        // If a 3D scene is going to load, the check is deferred again until SceneLoaded; otherwise
        // it runs now.
        if (willLoad3d && prj != null && prj.IsExistScene())
        {
            UnityEngine.Debug.Log("Updater: delay check until scene is loaded");
            SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
        }
        else
        {
            UnityEngine.Debug.Log("Updater: project is loaded, checking new version");
            StartTestForUpdate(true);
        }
    }

    void HandleSceneLoaded()
    {
        UnityEngine.Debug.Log("Updater: scene is loaded, checking new version");
        SceneLoader.Instance.SceneLoaded -= HandleSceneLoaded;
        StartTestForUpdate(true);
    }

    /// <summary>
    /// Returns -1 unless the revision string parses as a positive integer, e.g. "0", "" or "abc";
    /// StartTestForUpdate then stops without a message.
    /// </summary>
    int GetCurrentRevision()
    {
        int result;
        if (int.TryParse(RevisionHolder.revisionN, out result) && result > 0)
            return result;
        return -1;
    }

    void webRequest(string request, Action<string> answer)
    {
        var webRequest = ralveto.WebRequestSimpleFactory.New();
        webRequest.Url = request;

        webRequest.RequestAsync((_req) =>
        {
            // The answer runs through vim.MainThreadActions, because it touches PlayerPrefs and
            // UI, which Unity only allows on the main thread.
            vim.MainThreadActions.Add(() =>
            {

                // A null response body reaches the caller as null, which it treats as a connection
                // failure.
                if (_req.ResponceData == null)
                {
                    answer(null);
                    return;
                }

                using (var stream = new StreamReader(new MemoryStream(_req.ResponceData)))
                {
                    string responceJson = stream.ReadToEnd();

                    answer(responceJson);
                }
            });
        });
    }

    void StartTestForUpdate(bool useSkipRevision, bool showMsg = false)
    {
        if (!HasUpdaterExe())
        {
            UnityEngine.Debug.Log("Won't check for update: updater is not installed.");
            return;
        }

        int currentRevision = GetCurrentRevision();
        string currentMajorMinor = "5.16.6."; 
        // An unknown revision ends the check silently, even for a manual request.
        if (currentRevision < 0)
            return;
        // E.g. revision 1234 gives "5.16.6.1234", which is sent to the server and later used in
        // the patch URL.
        var currentVersionFull = string.Format("{0}{1}", currentMajorMinor, currentRevision);

        string locale = GetLanguageParam();
        string changelogUrl = this.changelogUrl + currentVersionFull + "?locale=" + locale;

        UnityEngine.Debug.Log("Updater: get changelog " + changelogUrl);

        webRequest(changelogUrl, (string changelog_text) =>
        {
            // An unreachable server and an empty reply both land in the else branch; a well-formed
            // feed with no entries is still non-empty text.
            if (!string.IsNullOrEmpty(changelog_text))
            {

                try
                {
                    string latestServerVersion;
            
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(changelog_text);
                    // Parse receives the children of the root element, each one a release entry.
                    var children = xmlDoc.DocumentElement.ChildNodes;
                    string message;
                    Parse(children, out message, out latestServerVersion);

                    // A feed with no version elements means the current build is the latest.
                    if (!string.IsNullOrEmpty(latestServerVersion))
                    {
                        bool latestServerVersionIsBigger = TypeHelperShared.IsVersionBigger(latestServerVersion, currentVersionFull);
                        if(!latestServerVersionIsBigger)
                        {
                            UnityEngine.Debug.LogError("Updater Exception: server returned version that is considered newer but it is not. currentVersionFull: " + currentVersionFull + ", latestServerVersion " + latestServerVersion);
                        }

                        bool skipDueSkipRevision = false;
                        if (useSkipRevision)
                        {
                            // The null default and an empty stored string both count as "nothing
                            // skipped".
                            string lastSkipRevision = PlayerPrefs.GetString(keyLastSkipRevision, null);
                            // E.g. skipped "5.16.6.1300" against a latest of "5.16.6.1300"
                            // suppresses the dialog; a latest of "5.16.6.1310" shows it again.
                            if (!string.IsNullOrEmpty(lastSkipRevision) && TypeHelperShared.IsVersionBiggerOrEqual(lastSkipRevision, latestServerVersion))
                            {
                                skipDueSkipRevision = true;
                            }
                        }

                        if (!skipDueSkipRevision)
                        {
                            // The lambda captures both versions so OnAnswer can build the patch
                            // URL and store a skip.
                            Singleton<UpdaterMessageBox>.Instance.Show((answerType) => OnAnswer(answerType, currentVersionFull, latestServerVersion), message);
                        }

                    }
                    else if (showMsg)
                    {
                        aux.Trace.Information(UserText.YouAreOnTheLastestVersion);
                    }

                }
                catch (Exception ex)
                {
                    // Malformed XML or an unparseable date ends up here; the user sees nothing,
                    // even on a manual check.
                    UnityEngine.Debug.LogError(ex.ToString());
                }
            }
            else
            {
                UnityEngine.Debug.LogError("Updater Exception: empty changelog, it should be al least <changelogs/>");
                if (showMsg)
                    aux.Trace.Warning(UserText.CantConnectUpdateServer);
            }
        });
    }

    private static string GetLanguageParam()
    {
        // The stored numeric language setting is cast to LanguageId before it becomes the locale
        // query value.
        return TypeHelperShared.language2string((Evvirel.LanguageId)SettingsService.Instance.CurrentSettings.CurrentLanguage);
    }

    /// <summary>
    /// Walks two levels: each top-level node is one release entry, and its version, published and
    /// content children are appended to one Unity rich-text string in document order. Versions are
    /// collected separately, sorted with CompareVersions, and the last one after the ascending sort
    /// is returned, so the order of entries in the feed does not matter.
    /// </summary>
    void Parse(XmlNodeList nodes, out string message, out string latestVersion)
    {
        List<string> versions = new List<string>();
        LocalizationImpl loc = LocalizationImpl.Instance;

        string text = string.Empty;
        for (int i = 0; i < nodes.Count; i++)
        {
            var child = nodes.Item(i);
            var children = child.ChildNodes;
            for (int j = 0; j < children.Count; j++)
            {
                var node = children.Item(j);
                string value = node.InnerText;

                if (node.Name == "version")
                {
                    versions.Add(value);
                    text += "<size=15><color=black>Version : " + value + "</color></size>";
                    continue;
                }
                if (node.Name == "published")
                {
                    // DateTime.Parse uses the current thread culture and throws on unrecognised
                    // text; the exception goes up to the catch in StartTestForUpdate.
                    DateTime dt = DateTime.Parse(value);
                    text += dt.ToString(" (dd MMMM yyyy)", loc.CurrentCulture);
                }
                else if (node.Name == "content")
                {
                    // Turns HTML fragments into Unity rich text: dd breaks become newlines, &nbsp;
                    // is dropped and bold becomes black colour.
                    value = value.Replace("</dd><dd>", "\n");
                    value = value.Replace("&nbsp;", "");
                    value = value.Replace("<b>", "<color=black>");
                    value = value.Replace("</b>", "</color>");
                    text += "\n" + value;
                    // i is the entry index, so the blank-line gap is skipped only after the last
                    // entry's content.
                    if (i != nodes.Count - 1)
                        text += "\n\n\n";
                }
            }
        }

        message = text;

        if (versions.Count > 0)
        {
            // E.g. ["5.16.6.1310", "5.16.6.1300"] sorts ascending, so the last element, 1310, is
            // the latest.
            versions.Sort((a, b) => TypeHelperShared.CompareVersions(a, b));
            var latestVer = versions[versions.Count - 1];
            latestVersion = latestVer;
        }
        else
            latestVersion = null;
    }

    public static bool HasUpdaterExe()
    {
        return HasUpdaterExe(out var updaterPath);
    }

    private static bool HasUpdaterExe(out string updaterPath)
    {
        // The updater is looked up two directories above Unity's data folder, using backslash
        // separators.
        var dataDirFullPath = Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath, "..\\..\\"));
        updaterPath = Path.Combine(dataDirFullPath, "updater.exe");
        return System.IO.File.Exists(updaterPath);
    }

    private void OnAnswer(UpdaterMessageBox.Answer answer, string currentVersion, string latestVersion)
    {
        // Later has no case and does nothing, so the next automatic check shows the dialog again.
        switch (answer)
        {
            case UpdaterMessageBox.Answer.Skip:
                PlayerPrefs.SetString(keyLastSkipRevision, latestVersion);
                break;
            case UpdaterMessageBox.Answer.Install:
                {
                    UnityEngine.Debug.LogError("Updater: onAnswer install started, version: " + latestVersion);
                    if (HasUpdaterExe(out var updaterPath))
                    {
                        // The patch URL carries the current version, not the latest one, so the
                        // server can choose the patch from it.
                        string args = "/checknow -url " + patchString + currentVersion;
                        UnityEngine.Debug.Log("Updater: start " + updaterPath + " "+ args);
                        try
                        {
                            new Process()
                            {
                                StartInfo = { FileName = updaterPath, Arguments = args }
                            }.Start();
                        }
                        catch (Exception ex)
                        {
                            amazon.lib.Log.Write("{0}", ex.ToString());
                        }

                        // The app quits even if Process.Start threw, because that exception is
                        // only logged.
                        Singleton<ApplicationQuitter>.Instance.silentQuit = true;
                        Application.Quit();
                    }
                    break;
                }
        }
    }
}
