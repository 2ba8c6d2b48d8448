// The viewer's proxy settings (047 ProxySettingsManager): the web client writes and reads its proxy
// through the viewer's prefs, the time it was saved included.
extern alias viewer;
using System;
using amazon.lib;
using UnityEngine;
using Xunit;
using ProxySettingsManager = viewer::ProxySettingsManager;
using ProxySetting = ralveto.Utils.ProxySetting;

namespace Program.Tests.Viewer
{
    public class ProxySettingsPrefsTests : IDisposable
    {
        public ProxySettingsPrefsTests() => ProxySettingsManager.SetLoadSaveImplementation();

        public void Dispose()
        {
            Web.WriteProxySettingFunc = null;
            Web.ReadProxySettingFunc = null;
        }

        [Fact]
        public void A_saved_proxy_is_read_back_from_the_prefs()
        {
            var saved = new ProxySetting
            {
                IsOn = true, host = "proxy.test", port = 3128, BypassOnLocal = true, UserName = "ann", Password = "pw",
                updated = new DateTime(2024, 3, 5, 10, 30, 0),
            };
            Web.WriteProxySettingFunc(saved);

            var read = Web.ReadProxySettingFunc();
            Assert.Equal(saved.host, read.host);
            Assert.Equal(saved.port, read.port);
            Assert.True(read.IsOn && read.BypassOnLocal);
            Assert.Equal(saved.UserName, read.UserName);
            Assert.Equal(saved.Password, read.Password);
            Assert.Equal(saved.updated, read.updated);
        }

        [Fact]
        public void An_unreadable_save_time_reads_as_none()
        {
            Web.WriteProxySettingFunc(new ProxySetting { host = "proxy.test", port = 8080, updated = DateTime.Now });
            PlayerPrefs.SetString("proxy_key_upadated", "not a date");

            Assert.Equal(default(DateTime), Web.ReadProxySettingFunc().updated);
        }
    }
}
