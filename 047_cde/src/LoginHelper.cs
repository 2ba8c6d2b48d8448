/*
 * Static helpers for the login flow. LoginAsync checks for empty credentials, records the last
 * email and region, forwards to RevisionControl and saves the credentials on selected outcomes.
 * ProcessResult maps a Result to a localized user message. Region names resolve to localized text
 * or the node's own name, with the auto id shown as auto-detect. SortByLocalizedName uses those
 * names to order region lists, with the auto node first. Two methods open account web pages for
 * the current user.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using UnityEngine;
using vim;

public static class LoginHelper
{
    /// <summary>
    /// Node id that marks the automatic region choice; RegionName and the sort comparer both treat
    /// it specially.
    /// </summary>
    public static string AutoNodeId = "auto";

    /// <summary>
    /// Returns the result code plus the node, key and method from RevisionControl.LoginAsync, which
    /// LoginScreenModel passes on to the two-factor model.
    /// </summary>
    public static async Task<(Result, ServerNode, string, string)> LoginAsync(string username,
        string password,
        ServerNode region)
    {
        // Empty input short-circuits as user-not-found without touching the saved last-login
        // values or the server.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return (Result._11_UserNotFoundError, null, string.Empty, string.Empty);
        }

        // The email and region id are stored before the request, so they persist even when login
        // fails; a null region stores an empty id.
        LastLoginSaver.Instance.LastEmail.Value = username;
        LastLoginSaver.Instance.LastRegionId.Value = region?.id ?? string.Empty;

        var (ri, node, key, method) = await RevisionControl.LoginAsync(username, password, region);
        var result = ri.res;
        // Credentials are saved on success and also on the incomplete-MFA and _51_InvalidLogin
        // results, not only on _0_OK.
        if (result == Result._0_OK || result == Result._46_mfa_incomplete || result == Result._51_InvalidLogin)
        {
            Debug.Log($"user logged in with result: {result}");
            LastLoginSaver.SaveLastCredentials(username, password);
        }

        return (result, node, key, method);
    }

    /// <summary>
    /// Any result not listed here, including _0_OK, yields an empty string, so callers can show the
    /// returned value to clear the message.
    /// </summary>
    public static string ProcessResult(Result result)
    {
        var resultErrorString = string.Empty;

        if (result == Result._7_ServerUnreachable || result == Result._21_SocketExceptionError)
        {
            resultErrorString = UserText.EvvirelServerIsDown;
            // With a proxy enabled, the proxy hint is appended after a blank line.
            if (Web.ProxySettings.IsOn)
            {
                resultErrorString += " \n\n" + UserText.proxyError;
            }
        }
        else if (result == Result._8_CommunicationError || result == Result._11_UserNotFoundError)
        {
            resultErrorString = UserText.InvalidLoginOrPassword;
        }
        else if (result == Result._13_WrongClientVersionError)
        {
            resultErrorString = UserText.wrongVersion;
        }
        else if (result == Result._3_InternalError)
        {
            resultErrorString = UserText.InternalError;
        }
        else if (result == Result._32_EmailNotConfirmed)
        {
            resultErrorString = UserText.confirmRegistration;
        }
        else if (result == Result._28_LicenseExpired)
        {
            resultErrorString = UserText.LicenseExpired;
        }
        else if (result == Result._55_AccountBannedByAuth)
        {
            resultErrorString = UserText.GetLocalizedString("Login.AuthenticationBanned");
        }

        return resultErrorString;
    }

    /// <summary>
    /// An empty or auto id maps to the auto-detect text; any other id is passed to the localizer as
    /// its key.
    /// </summary>
    public static string RegionName(string id)
    {
        if (string.IsNullOrEmpty(id) || id == AutoNodeId)
        {
            return UserText.AutoDetect;
        }

        return UserText.GetLocalizedString(id);
    }

    /// <summary>
    /// Unlike the string overload, this uses the localized text only when the localizer exists and
    /// can localize the id, and otherwise falls back to the node's name. A null region or the auto
    /// id gives the auto-detect text.
    /// </summary>
    public static string RegionName(ServerNode region)
    {
        var id = region?.id;
        if (region == null || id == AutoNodeId)
        {
            return UserText.AutoDetect;
        }

        return (Localization.LocalizationImpl.Instance?.CanLocalize(id) ?? false)
            ? UserText.GetLocalizedString(id)
            : region.name;
    }

    /// <summary>
    /// Returns _7_ServerUnreachable when there is no current user or settings URL; otherwise
    /// returns _0_OK or _3_InternalError depending on whether OpenURL succeeded.
    /// </summary>
    public static Result OpenEdit2faUrl()
    {
        string url = UserInfo.CurrentUser?.SettingsUrl ?? string.Empty;
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogError($"invalid TFA url for user / or server is unreachable at the moment: {UserInfo.CurrentUser?.EMail}");
            return Result._7_ServerUnreachable;
        }

        return UnityHelpersShared.OpenURL(url)
            ? Result._0_OK
            : Result._3_InternalError;
    }

    /// <summary>
    /// Builds the settings address from the protocol and host of the user's ServerForgotUrl; with
    /// no such info it logs and returns _11_UserNotFoundError.
    /// </summary>
    public static Result OpenEditUserProfileUrl()
    {
        var serverInfo = UserInfo.CurrentUser?.ServerForgotUrl;
        if (serverInfo != null)
        {
            string protocol = serverInfo.protocol;
            string host = serverInfo.host;
            return UnityHelpersShared.OpenURL($"{protocol}://{host}/user/settings")
                ? Result._0_OK
                : Result._3_InternalError;
        }

        Debug.LogError($"invalid server info user: {UserInfo.CurrentUser?.EMail}");
        return Result._11_UserNotFoundError;
    }

    /// <summary>
    /// Sorts a new copy, leaving the given list in its original order.
    /// </summary>
    public static List<ServerNode> SortByLocalizedName(IReadOnlyList<ServerNode> original)
    {
        var sorted = new List<ServerNode>(original);
        sorted.Sort(CompareServerNodeByLocalizedName);
        return sorted;
    }

    /// <summary>
    /// Orders the auto node before every other node and treats two auto nodes as equal. The
    /// remaining nodes compare by their RegionName strings using NaturalOrderComparer. For example,
    /// auto versus any named region returns -1, and the reverse returns 1.
    /// </summary>
    private static int CompareServerNodeByLocalizedName(ServerNode x, ServerNode y)
    {
        var isXAuto = x.id == AutoNodeId;
        var isYAuto = y.id == AutoNodeId;

        if (isXAuto && !isYAuto)
        {
            return -1;
        }

        if (!isXAuto && isYAuto)
        {
            return 1;
        }

        if (isYAuto
            && isXAuto)
        {
            return 0;
        }

        var xName = LoginHelper.RegionName(x);
        var yName = LoginHelper.RegionName(y);
        return NaturalOrderComparer.Instance.Compare(xName, yName);
    }
}
