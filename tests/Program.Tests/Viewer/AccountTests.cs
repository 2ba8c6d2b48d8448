// Accounts, against the cloud server stand-in: the viewer's login screen (044's LoginScreen, as
// the scene holds it) signs in with what is typed and its sign-in button, the two-factor panel takes the code; the
// device-limit screen, shown by its controller when the app switches to it, lists the user's devices against the
// app's limit and signs one out; the licence the server refuses leaves LicensesHelper with no valid licence.
extern alias viewer;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using UnityEngine;
using vim;
using Xunit;
using DeviceLimitScreen = viewer::login.DeviceLimitScreen;
using DeviceLimitScreenModel = viewer::login.DeviceLimitScreenModel;
using LicensesHelper = viewer::licenses.LicensesHelper;
using LoginScreen = viewer::ui.screens.LoginScreen;
using ScreensEnum = viewer::application.logic.ScreensEnum;
using TextControl = viewer::ui.text.TextControl;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class AccountTests : IDisposable
    {
        const string User = "account-user@example.com", Password = "secret";
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly ServerNode region;

        public AccountTests()
        {
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Account User");
            var folder = ralveto.Utils.GlobalConfig.WorkingFolder;
            Directory.CreateDirectory(folder);
            server.WriteRegionsFile(folder);
            region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
        }

        public void Dispose()
        {
            // only a signed-in user: signed out, the request goes to the last server the core used (a dead one), and its
            // retries outlive the wait and sign out a later test's user
            if (UserInfo.IsLogin)
                RevisionControl.RequestLogoutAsync(Ctx()).Wait(5000);
            server.Dispose();
        }

        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("AccountTests");

        static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, Fields).GetValue(owner);

        static bool Frames(Func<bool> until)
        {
            for (int i = 0; i < 1500 && !until(); i++)
            {
                Thread.Sleep(10);
                StartedViewer.Instance.Frames(1); // on the engine's main thread (this test's), as its UI context names it
            }
            return until();
        }

        /// <summary>
        /// The login screen of the started viewer: its UI root and event system, and the fields the scene sets (text
        /// fields, animations) given the scene's kinds of component. Made once: the screen is a singleton.
        /// </summary>
        static readonly Lazy<LoginScreen> screen = new Lazy<LoginScreen>(() =>
        {
            StartedViewer.Instance.Frames(1);
            if (iGUI.iGUIRoot.instance == null)
                new GameObject("iGUIRoot").AddComponent<iGUI.iGUIRoot>().guiSkin = ScriptableObject.CreateInstance<GUISkin>();
            if (UnityEngine.EventSystems.EventSystem.current == null)
                new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            var login = viewer::aux.Singleton<LoginScreen>.Instance;
            var go = login.gameObject;
            for (int pass = 0; pass < 3; pass++)
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    SceneFields(mb, go);
            viewer::aux.Singleton<LicensesHelper>.CreateInstance();
            EngineLoop.Tick(0.02f);
            return login;
        });

        static void SceneFields(object owner, GameObject root)
        {
            foreach (var f in owner.GetType().GetFields(Fields))
            {
                var value = f.GetValue(owner);
                if (value != null && f.FieldType.IsClass && f.FieldType.IsSerializable && f.FieldType.Assembly.GetName().Name == "Viewer")
                    SceneFields(value, root);
                if (value != null) continue;
                if (f.FieldType == typeof(GUIStyle)) { f.SetValue(owner, new GUIStyle()); continue; }
                var kind = f.FieldType == typeof(TextControl) ? typeof(viewer::ui.text.OnelineField)
                    : f.FieldType == typeof(viewer::ui.common.Animatable) ? typeof(viewer::ui.common.TransparencyAnimation) : null;
                if (kind == null) continue;
                var child = new GameObject(f.Name);
                child.transform.SetParent(root.transform, false);
                f.SetValue(owner, child.AddComponent(kind));
            }
        }

        /// <summary>The sign-in panel shown, the credentials typed and its sign-in button clicked.</summary>
        LoginScreen SignInOnScreen(string login, string password)
        {
            // clicked on the engine's main thread: what the screen's handlers await comes back to the frames (the
            // engine's context), not to the pool, as in the player
            SynchronizationContext.SetSynchronizationContext(EngineLoop.MainThread);
            var s = screen.Value;
            // a frame first: this thread is the engine's main thread (the project gallery its sign-out reverts to joins
            // the main-thread queue's work on it)
            StartedViewer.Instance.Frames(1);
            // opened afresh (an earlier test may have left it open on another server's regions)
            s.Minimized = true;
            Frames(() => s.VisibilityState == LoginScreen.InternalVisibilityState.None);
            s.Show(LoginScreen.InternalVisibilityState.SignIn);
            // the panel shown, the region list read again (this server's)
            Assert.True(Frames(() => Get<viewer::RegionsDropdown>(s, "regions").SelectedItem?.apiUrl.host == server.Host));
            Get<TextControl>(s, "login").Title = login;
            Get<TextControl>(s, "password").Title = password;
            Get<viewer::ui.common.Element>(s, "signUp").FireOnClick();
            return s;
        }

        static bool Busy(LoginScreen s) => Get<bool>(s, "_isBackgroundProcessActive");

        /// <summary>What a two-factor step that did not end leaves: the panel's model (still the one asked), its request, its error.</summary>
        static string State(LoginScreen s, viewer::tfa.TwoFactorAuthenticationModel model) =>
            $"same model: {ReferenceEquals(model, Get<viewer::tfa.TwoFactorAuthentificationController>(s, "tfaController").Model)}, busy: {model.IsAnyProcessActive}, " +
            $"panel: {s.VisibilityState}, context: {SynchronizationContext.Current?.GetType().Name}, connected: {Web.IsConnected}, error: {model.ErrorMessage.Value}";

        [Fact]
        public void Login_screen_signs_in_and_the_app_reads_the_signed_in_user()
        {
            var s = SignInOnScreen(User, Password);

            Assert.True(Frames(() => UserInfo.IsLogin && s.Minimized), s.ErrorMessage);
            Assert.Equal(User, UserInfo.CurrentUserEMail);
            Assert.False(viewer::RevisionControl.NeedAuthorization);
            Assert.Equal(User, viewer::services.AccountController.UserEmail);
            Assert.True(viewer::services.AccountController.IsSelf(User.ToUpperInvariant()));
            Assert.Equal(User, viewer::LastLoginSaver.Instance.LastEmail.Value);
            Assert.False(Busy(s));
        }

        [Fact]
        public void A_wrong_password_leaves_the_user_signed_out_on_the_sign_in_panel()
        {
            var s = SignInOnScreen(User, "not-the-password");

            Assert.True(Frames(() => !Busy(s) && server.Requests.Any(r => r.Route.EndsWith("auth/issue"))));
            Assert.False(UserInfo.IsLogin);
            Assert.True(viewer::RevisionControl.NeedAuthorization);
            Assert.False(s.Minimized);
            Assert.Equal(LoginScreen.InternalVisibilityState.SignIn, s.VisibilityState);
        }

        [Fact]
        public void Two_factor_sign_in_asks_for_the_code_refuses_a_wrong_one_and_signs_in_with_the_right_one()
        {
            server.SetSecondFactor(User, "email");
            var s = SignInOnScreen(User, Password);

            Assert.True(Frames(() => s.VisibilityState == LoginScreen.InternalVisibilityState.TFA), s.ErrorMessage);
            Assert.False(UserInfo.IsLogin);
            var tfa = Get<object>(s, "tfaController");
            var model = Get<viewer::tfa.TwoFactorAuthentificationController>(s, "tfaController").Model;
            Assert.Equal("email", model.AuthentificationMethod.Value);
            Assert.True(model.ResendCodeBlockerTimer.Value > 0);
            var code = server.SecondFactorCode(User);
            Assert.NotNull(code);
            var input = Get<TextControl>(tfa, "codeInputElemenet");
            var next = Get<viewer::ui.common.Area>(tfa, "nextElement");

            input.Title = code == "000000" ? "111111" : "000000";
            next.FireOnClick();
            Assert.True(Frames(() => !model.IsAnyProcessActive && !string.IsNullOrEmpty(model.ErrorMessage.Value)), State(s, model));
            Assert.Equal("", model.Code.Value);
            Assert.False(UserInfo.IsLogin);
            Assert.Equal(LoginScreen.InternalVisibilityState.TFA, s.VisibilityState);

            input.Title = code;
            next.FireOnClick();
            Assert.True(Frames(() => UserInfo.IsLogin && s.Minimized), model.ErrorMessage.Value);
            Assert.Equal(User, UserInfo.CurrentUserEMail);
            Assert.False(viewer::RevisionControl.NeedAuthorization);
        }

        [Fact]
        public async Task A_wrong_second_factor_code_is_refused_with_the_servers_result()
        {
            server.SetSecondFactor(User, "email");
            Web.init(region);
            var (sent, key) = await RevisionControl.Login2faOneTime(User, Ctx(), Password.ToCharArray(), "test");
            Assert.True(sent.IsOk, sent.ToString());
            var code = server.SecondFactorCode(User);

            var res = await RevisionControl.Login2fa(User, region, false, key, code == "000000" ? "111111" : "000000", "email", Ctx());
            Assert.Equal(Result.TwoFactorInvalid, res.res);
            Assert.False(UserInfo.IsLogin);
        }

        [Fact]
        public void Without_the_authenticator_app_the_code_comes_by_email_under_a_new_key()
        {
            server.SetSecondFactor(User, "google");
            var s = SignInOnScreen(User, Password);
            Assert.True(Frames(() => s.VisibilityState == LoginScreen.InternalVisibilityState.TFA), s.ErrorMessage);
            var tfa = Get<object>(s, "tfaController");
            var model = Get<viewer::tfa.TwoFactorAuthentificationController>(s, "tfaController").Model;
            var appKey = model.AuthentificationKey.Value;
            Assert.Equal("google", model.AuthentificationMethod.Value);
            Assert.Equal(0f, model.ResendCodeBlockerTimer.Value);

            Get<viewer::ui.common.Element>(tfa, "supportElement").FireOnClick();
            Assert.True(Frames(() => model.AuthentificationMethod.Value == "email" && !model.IsAnyProcessActive), State(s, model));
            Assert.NotEqual(appKey, model.AuthentificationKey.Value);
            Assert.True(model.ResendCodeBlockerTimer.Value > 0);

            Get<TextControl>(tfa, "codeInputElemenet").Title = server.SecondFactorCode(User);
            Get<viewer::ui.common.Area>(tfa, "nextElement").FireOnClick();
            Assert.True(Frames(() => UserInfo.IsLogin && s.Minimized), model.ErrorMessage.Value);
        }

        [Fact]
        public void The_licence_the_server_refuses_leaves_the_signed_in_user_without_a_valid_licence()
        {
            var s = SignInOnScreen(User, Password);
            var licences = LicensesHelper.Instance;

            Assert.True(Frames(() => UserInfo.IsLogin && server.Requests.Any(r => r.Route.EndsWith("user/licenses"))
                && licences.LicenseState == LicensesHelper.LicenseStateEnum.Invalid), licences.LicenseState.ToString());
            Assert.False(licences.DoesUserHaveAValidLicense);
            Assert.NotEqual(Result.OK, licences.LastRequestResult);
            Assert.Empty(UserInfo.CurrentUser.GetLicenses());
        }

        async Task SignIn()
        {
            var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(Ctx(), User, Password.ToCharArray(), region, false);
            Assert.True(ok.IsOk, ok.ToString());
            Assert.Equal(User, UserInfo.CurrentUserEMail);
        }

        /// <summary>The device-limit screen as the scene holds it (its sliding element, the device list's scroll view and row).</summary>
        static readonly Lazy<DeviceLimitScreen> deviceScreen = new Lazy<DeviceLimitScreen>(() =>
        {
            var _ = screen.Value;
            viewer::aux.LSingleton<DeviceLimitScreen.Controller>.CreateInstance();
            var go = new GameObject("DeviceLimitScreen");
            go.SetActive(false);
            new GameObject("Element", typeof(RectTransform)).transform.SetParent(go.transform, false);
            var d = go.AddComponent<DeviceLimitScreen>();
            for (int pass = 0; pass < 3; pass++)
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    SceneFields(mb, go);
            foreach (var row in go.GetComponentsInChildren<viewer::login.DeviceView>(true))
                row.gameObject.AddComponent<RectTransform>();
            foreach (var scroll in go.GetComponentsInChildren<UnityEngine.UI.ScrollRect>(true))
            {
                scroll.verticalScrollbar = new GameObject("scrollbar").AddComponent<UnityEngine.UI.Scrollbar>();
                scroll.viewport = (RectTransform)new GameObject("viewport", typeof(RectTransform)).transform;
                scroll.content = (RectTransform)new GameObject("content", typeof(RectTransform)).transform;
                scroll.content.SetParent(scroll.transform, false);
            }
            go.SetActive(true);
            Assert.Same(d, DeviceLimitScreen.Instance);
            EngineLoop.Tick(0.02f);
            return d;
        });

        static DeviceLimitScreenModel ModelOf(DeviceLimitScreen d) => Get<DeviceLimitScreenModel>(d, "_model");

        /// <summary>The app switched to the device-limit screen (its controller shows it; it makes a new model and asks for the devices).</summary>
        static DeviceLimitScreenModel OpenDeviceLimitScreen(Func<DeviceLimitScreenModel, bool> until)
        {
            var d = deviceScreen.Value;
            var features = viewer::application.logic.FeaturesController.Instance;
            if (features.CurrentState == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN)
            {
                // left for the login screen's state: the screen's controller hides it, the screen drops its model
                features.CurrentState = ScreensEnum.MODAL_SCREEN;
                Assert.True(Frames(() => ModelOf(d) == null));
            }
            features.CurrentState = ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN;
            return Devices(d, until);
        }

        static DeviceLimitScreenModel Devices(DeviceLimitScreen d, Func<DeviceLimitScreenModel, bool> until)
        {
            Assert.True(Frames(() => d.IsVisible && ModelOf(d) != null && until(ModelOf(d)) && ModelOf(d).IsInteractable),
                $"visible {d.IsVisible}, error '{ModelOf(d)?.ErrorMessage.Value}', devices {ModelOf(d)?.Devices?.Count}");
            return ModelOf(d);
        }

        /// <summary>A row's delete clicked: the device list raises its OnDeleteItem with the row's device.</summary>
        static void ClickDelete(DeviceLimitScreenModel model, string deviceId)
        {
            var list = Get<viewer::login.DevicesCollectionController>(deviceScreen.Value, "devicesController");
            Get<Action<viewer::login.DeviceDescriptor>>(list, "OnDeleteItem")(model.Devices.Single(d => d.DeviceId == deviceId));
        }

        [Fact]
        public async Task Device_limit_screen_lists_the_devices_against_the_limit_and_signs_one_out()
        {
            server.SetDeviceLimit(User, 2);
            server.AddSession(User, "office-pc");
            await SignIn();

            var model = OpenDeviceLimitScreen(m => m.Devices != null);
            Assert.Equal(2, model.DeviceLimit);
            Assert.True(model.IsLimitReached);
            Assert.Contains(model.Devices, d => d.DeviceId == Web.DeviceId);

            ClickDelete(model, "office-pc");
            Devices(deviceScreen.Value, m => m.Devices.Count == 1);
            Assert.Equal(new[] { Web.DeviceId }, model.Devices.Select(d => d.DeviceId));
            Assert.False(model.IsLimitReached);
            Assert.Equal("", model.ErrorMessage.Value);
        }

        [Fact]
        public async Task A_device_already_signed_out_elsewhere_stays_listed_with_the_error()
        {
            server.AddSession(User, "office-pc");
            await SignIn();
            var model = OpenDeviceLimitScreen(m => m.Devices != null);
            Assert.True((await RevisionControl.RequestSessionDeleteAsync(Ctx(), "office-pc")).IsOk);

            ClickDelete(model, "office-pc");
            Devices(deviceScreen.Value, m => !string.IsNullOrEmpty(m.ErrorMessage.Value));
            Assert.Contains(model.Devices, d => d.DeviceId == "office-pc");
            Assert.All(model.Devices, d => Assert.True(d.Interactable));
        }

        [Fact]
        public void Signed_out_the_device_list_is_not_loaded_and_retry_is_offered()
        {
            var model = OpenDeviceLimitScreen(m => !string.IsNullOrEmpty(m.ErrorMessage.Value));
            Assert.Null(model.Devices);
            Assert.True(model.IsLimitReached);
            Assert.True(model.IsRetryVisible);
        }
    }
}
