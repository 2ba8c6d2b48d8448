/*
 * Stores proxy settings in PlayerPrefs. SetLoadSaveImplementation hands the save and load routines
 * to Web as its write and read functions, so Web uses these prefs only after that call. Turning
 * the proxy on replaces Web.ProxySettings with a new enabled setting and lets Web apply and check
 * it, reporting the Result through the callback. Turning it off is left entirely to
 * Web.TurnProxyOff.
 */
using System;
using amazon.lib;
using static ralveto.Utils;
using UnityEngine;

public class ProxySettingsManager
{
    const string PROXY_KEY_ON = "proxy_key_on";
    const string PROXY_KEY_HOST = "proxy_key_host";
    const string PROXY_KEY_PORT = "proxy_key_port";
    const string PROXY_KEY_BYPASS = "proxy_key_bypass";
    const string PROXY_KEY_PASSWORD = "proxy_key_password";
    const string PROXY_KEY_USER_NAME = "proxy_key_username";
    const string PROXY_KEY_UPDATED = "proxy_key_upadated";

    /// <summary>
    /// Booleans are stored as 1 or 0 ints, and the update time is stored as its ToString text.
    /// </summary>
    static void SaveProxyInPrefs(ProxySetting settings)
    {
        PlayerPrefs.SetInt(PROXY_KEY_ON, settings.IsOn ? 1 : 0);
        PlayerPrefs.SetString(PROXY_KEY_HOST, settings.host);
        PlayerPrefs.SetInt(PROXY_KEY_PORT, settings.port);
        PlayerPrefs.SetInt(PROXY_KEY_BYPASS, settings.BypassOnLocal ? 1 : 0);
        PlayerPrefs.SetString(PROXY_KEY_PASSWORD, settings.Password);
        PlayerPrefs.SetString(PROXY_KEY_USER_NAME, settings.UserName);

        PlayerPrefs.SetString(PROXY_KEY_UPDATED, settings.updated.ToString());
    }

    /// <summary>
    /// Missing keys read as 0 or empty strings, so when nothing has been saved the result is a
    /// disabled proxy with no host.
    /// </summary>
    static ProxySetting LoadProxyFromPrefs()
    {
        ProxySetting newSettings = new ProxySetting
        {
            IsOn = PlayerPrefs.GetInt(PROXY_KEY_ON, 0) == 1,
            host = PlayerPrefs.GetString(PROXY_KEY_HOST),
            port = PlayerPrefs.GetInt(PROXY_KEY_PORT),
            BypassOnLocal = PlayerPrefs.GetInt(PROXY_KEY_BYPASS) == 1,
            Password = PlayerPrefs.GetString(PROXY_KEY_PASSWORD),
            UserName = PlayerPrefs.GetString(PROXY_KEY_USER_NAME)
        };

        // The time is parsed back from its string form; a missing or unparsable value becomes the
        // default DateTime.
        if (DateTime.TryParse(PlayerPrefs.GetString(PROXY_KEY_UPDATED), out DateTime time))
        {
            newSettings.updated = time;
        }
        else
        {
            newSettings.updated = new DateTime();
        }

        return newSettings;
    }


    public static void SetLoadSaveImplementation()
    {
        Web.WriteProxySettingFunc = SaveProxyInPrefs;
        Web.ReadProxySettingFunc = LoadProxyFromPrefs;
    }


    /// <summary>
    /// The new setting does not set BypassOnLocal or updated, so they keep whatever defaults
    /// ProxySetting gives them.
    /// </summary>
    public static void TurnOnProxySettings(string host, int port, string username, string password, Action<Result> finishAction)
    {
        Web.ProxySettings = new ProxySetting
        {
            IsOn = true,
            host = host,
            port = port,
            UserName = username,
            Password = password
        };
        Web.ApplyChangesAndCheck(finishAction);
    }

    public static void TurnOffProxySettings(Action<Result> finishAction)
    {
        Web.TurnProxyOff(finishAction);
    }
}
