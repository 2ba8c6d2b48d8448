/*
 * Stores the last login email, session token and server region in PlayerPrefs, and tries to
 * restore the session from them at startup. Initialize loads the email, then either takes the
 * region from the current user in share-online-mirror mode, or subscribes to future logins to save
 * their token and calls RestoreAuth. When saved auth is rejected as not logged in, it is erased.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using J = LitJson.JsonMapper;
using UnityEngine;
using vim;
using config;
using services;

public sealed class LastLoginSaver
{
    const string keyCloudLastTicket = "cloud.last.ticket.v.4.0";
    const string keyCloudLastLogin = "cloud.last.login";
    const string keyCloudLastRegion = "cloud.last.region";

    /// <summary>
    /// Compares emails with the account email comparer, so values it treats as equal do not count
    /// as a change.
    /// </summary>
    public readonly EventedProperty<string> LastEmail = new EventedProperty<string>(null, AccountController.EmailEqualityComparer);
    public readonly EventedProperty<string> LastRegionId = new EventedProperty<string>();

    public static LastLoginSaver Instance => LSingleton<LastLoginSaver>.Instance;

    /// <summary>
    /// Only the login is written; the password argument is not stored.
    /// </summary>
    public static void SaveLastCredentials(string login, string password)
    {
        PlayerPrefs.SetString(keyCloudLastLogin, login);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Does nothing in mirror mode. A null or temporary token deletes both the token and region
    /// keys, so restoring needs both written together. PlayerPrefs.Save is passed to the disposer
    /// that wraps either branch.
    /// </summary>
    public static void SaveLastToken(ITicket token, vim.ServerNode region)
    {
        if ((Web.ShareOnlineMirror ?? false))
            return;
        
        using (new ActionDisposer(PlayerPrefs.Save))
        {
            if (token != null && !token.Temporary)
            {
                PlayerPrefs.SetString(keyCloudLastTicket, token.Value);
                PlayerPrefs.SetString(keyCloudLastRegion, region.ToJson());

                LogAfterAppStarts.Log("last token was saved...");
            }
            else
            {
                PlayerPrefs.DeleteKey(keyCloudLastTicket);
                PlayerPrefs.DeleteKey(keyCloudLastRegion);
            }
        }
    }

    /// <summary>
    /// Each call that gets past the guards adds one more login handler.
    /// </summary>
    public void Initialize()
    {
        if (!AppEntryPointBase.Instance.Initialized.Value || StartupSettings.IsBinaryConsolidated)
            return;

        LogAfterAppStarts.Log("Application is going to restore authentication...");

        var lastEmail = PlayerPrefs.GetString(keyCloudLastLogin);
        LastEmail.Value = lastEmail;

        if (Web.ShareOnlineMirror ?? false)
        {
            LastRegionId.Value = UserInfo.CurrentUser?.ServerRegion?.id ?? string.Empty;
            LogAfterAppStarts.Log(UserInfo.CurrentTicket?.Temporary == false ? ("Restored ticket: " + UserInfo.CurrentUserEMail) : "NOT Restored ticket");
            return;
        }
        RevisionControl.OnCurrentUserLogin += ()=>SaveLastToken(UserInfo.CurrentTicket, UserInfo.CurrentUser?.ServerRegion);

        var regionId = RestoreAuth(lastEmail).Item2;
        LastRegionId.Value = regionId;
    }

    /// <summary>
    /// An unparsable region is logged and left null, and the token is still tried. Only a
    /// NotLoggedIn result erases the saved auth; other failures keep it for a later attempt.
    /// Returns the email and the region id, which may be null.
    /// </summary>
    static (string, string) RestoreAuth(string email)
    {
        var ticket = PlayerPrefs.GetString(keyCloudLastTicket);
        var regionString = PlayerPrefs.GetString(keyCloudLastRegion);

        vim.ServerNode region = null;
        if (!string.IsNullOrEmpty(regionString))
        {
            try
            {
                region = J.ToObject<vim.ServerNode>(regionString);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        LogAfterAppStarts.Log("trying to restore ticket...");
        if (!string.IsNullOrEmpty(ticket))
        {
            if (RevisionControl.RestoreTicket(ticket, email, region, out var result))
            {
                LogAfterAppStarts.Log("Restored ticket: " + email);
            }
            else if (result.res == amazon.lib.Result.NotLoggedIn)
            {
                LogAfterAppStarts.Log("failed ticket restoration. erase saved auth...");
                SaveLastToken(null, region);
            }
            else
            {
                LogAfterAppStarts.Log("failed ticket restoration " + result.ToString());
            }
        }
        else
            LogAfterAppStarts.Log("failed ticket restoration, stored ticket is null");

        return (email, region?.id);
    }

    /// <summary>
    /// In mirror mode this logs out through RevisionControl. Otherwise it only deletes the stored
    /// token, keeping email and region, and returns Ok at once.
    /// </summary>
    public static Task<ResultInfo> InvalidateCurrentSession()
    {
        if (Web.ShareOnlineMirror ?? false)
            return RevisionControl.LogoutAsync();

        PlayerPrefs.DeleteKey(keyCloudLastTicket);

        return Task.FromResult(ResultInfo.Ok);
    }
}
