/*
 * Hosts every dialog step of the app inside one window by showing one tab at a time. Each show_*
 * method fills a tab, stores the caller's answer callback in a field and calls showTab, which
 * makes that tab the only visible one and records what to run if the window is closed. Every
 * button handler and close handler takes the pending callback, nulls the field and then invokes
 * it, so each answer fires at most once. The *Async wrappers turn these callbacks into awaitable
 * results through a TaskCompletionSource, which a CancellationToken can also complete with
 * UserCancel. Login, two-factor, SSO and proxy steps call the network layer through
 * vim.AppOp.Exec.App, and progress updates arrive through the ProgressAsync update event and are
 * marshalled to the dispatcher.
 */
using DorviLin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using vim;
using ralveto;
using static ralveto.Utils;
using Debug = ralveto.Utils.Debug;

namespace BribeRo
{
    /// <summary>
    /// Логика взаимодействия для MarkersWindow.xaml
    /// </summary>
    public partial class MarkersWindow : Window
    {
        /// <summary>
        /// Created in OnSourceInitialized, so it is null until the window has a native handle; the
        /// size handler reads it with ?. for that reason.
        /// </summary>
        WindowSnap.WindowSnap _windowSnap;
        /// <summary>
        /// Set only by close(). While true, OnWindowClosing does not cancel the close, and
        /// wait_WindowClosed drops its pending cancel action instead of running it.
        /// </summary>
        bool forceClose = false;

        /// <summary>
        /// The tab that showTab last made visible; showTab hides it when a different tab is shown
        /// next.
        /// </summary>
        FrameworkElement current_tab = null;
        /// <summary>
        /// Runs from OnClosed when the window really closes. Each show_* method sets it to the
        /// matching *_WindowClosed handler, so a pending answer is resolved with that dialog's
        /// "closed" value.
        /// </summary>
        Action current_close = null;
        /// <summary>
        /// Optional hook that OnWindowClosing asks before closing; its return value becomes
        /// e.Cancel, so returning true keeps the window open.
        /// </summary>
        Func<bool> current_closing = null;
        public MarkersWindow()
        {
            InitializeComponent();

            // The connection and user-change subscriptions both lead to updateSignControl, so
            // every tab's sign button reflects the current sign-in state.
            this.Closing += OnWindowClosing;
            amazon.lib.Web.OnConnectionChanged += OnConnectionChanged;
            UserInfo.OnChange += this.updateSignControl;
        }
        /// <summary>
        /// Programmatic close that skips the cancel logic in OnWindowClosing; use this rather than
        /// Close() when the app itself ends the dialog.
        /// </summary>
        public void close()
        {
            forceClose = true;
            Close();
        }
        void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // A user close is refused unless a close callback is set and no closing hook is set.
            // Examples: the wait tab (callback set, no hook) closes; the progress tab (hook
            // returns true) stays open; a state with neither stays open.
            if (!forceClose)
            {
                if (current_close == null || current_closing != null)
                {
                    // With a hook, its answer decides; without one, this branch is only reached
                    // when current_close is null, and the close is refused.
                    e.Cancel = current_closing != null ? current_closing() : true;
                }
            }
            SLog.Write($"OnWindowClosing (cancel={e.Cancel})");
        }
        protected override void OnClosed(EventArgs e)
        {
            // markersWindow is cleared before the close callback runs, so anything that callback
            // reaches through App.THIS.markersWindow already finds null. Without App.THIS neither
            // step runs.
            if (App.THIS != null)
            {
                App.THIS.markersWindow = null;
                if (current_close != null) current_close();
            }
            SLog.Write("OnClosed");
            base.OnClosed(e);
        }
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Caps the height at the primary screen height and limits the inner grid to the
            // window's size; MarkersWindow_OnSizeChanged keeps the grid limits in step after later
            // resizes.
            this.MaxHeight = SystemParameters.PrimaryScreenHeight;

            this.top_grid.MaxWidth = this.Width;
            this.top_grid.MaxHeight = this.Height;
        }
        private void Window_Initialized(object sender, EventArgs e)
        {
            // Topmost follows the debug setting here and is reapplied by most show_* methods after
            // Activate.
            this.Topmost = Debug.Topmost;
        }

        private void MarkersWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width is only pulled back while snapped and wider than MaxWidth. Example: MaxWidth
            // 800, Width 900, so diffX is 100; if Left + 800 + 50 reaches the primary screen's
            // right edge, Left moves right by 100, then Width drops to 800, so the right edge
            // stays where it was.
            if (this.Width > this.MaxWidth)
            {
                if (_windowSnap?.IsSnapped == true)
                {
                    var diffX = Math.Abs(MaxWidth - Width);
                    var sw = SystemParameters.PrimaryScreenWidth;
                    if (Left + MaxWidth + (diffX / 2) >= sw)
                    {
                        Left += diffX;
                    }

                    if (diffX > 0)
                    {
                        Width -= diffX;
                    }
                }
            }

            // While snapped, height and MaxHeight are made equal by raising the smaller one.
            // Example: MaxHeight 1080 and Height 1000 give diff 80, so Height becomes 1080;
            // MaxHeight 900 and Height 1000 give diff 100, so MaxHeight becomes 1000.
            if (_windowSnap?.IsSnapped == true)
            {
                var diff = Math.Abs(MaxHeight - Height);
                if (diff > 0)
                {
                    if (this.MaxHeight < this.Height)
                    {
                        this.MaxHeight += diff;
                    }
                    else
                    {
                        this.Height += diff;
                    }
                }
            }

            // Changing Width or Height above raises SizeChanged again, and that second pass sets
            // the grid limits to the adjusted size.
            this.top_grid.MaxWidth = e.NewSize.Width;
            this.top_grid.MaxHeight = e.NewSize.Height;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native window handle exists only from this point, so the snapping helper is
            // constructed here rather than in the constructor; the global SnapSizing flag is set
            // before the helper is created.
            base.OnSourceInitialized(e);
            WindowSnap.SnapSettings.SnapSizing = true;
            _windowSnap = new WindowSnap.WindowSnap(this);
        }

        void OnConnectionChanged(bool isConnected)
        {
            // The refresh updates controls, so it is queued through MainThreadActions rather than
            // run in the connection event's own context.
            MainThreadActions.Add(() =>
            {
                updateSignControl();
            });
        }

        public void updateSignControl()
        {
            // Re-reads the sign-in state on each tab's sign button. A new tab that has a sign
            // button needs a line here, or its button will keep showing stale sign-in state.
            sing0.updateProperties();
            SelectProjectNewOrExistTab.SignButton.updateProperties();
            sing2.updateProperties();
            sing3.updateProperties();
            sing4.updateProperties();
            SceneTab.SignButton.updateProperties();
            ExportOptionsTab.SignButton.updateProperties();
            ImportOptionsTab.SignButton.updateProperties();
            sing7.updateProperties();
            sing8.updateProperties();
            NightTab.SignButton.updateProperties();
            sing10.updateProperties();
            sing11.updateProperties();
            sing12.updateProperties();
            sing13.updateProperties();
            sing14.updateProperties();
            sing15.updateProperties();
            LinkTab.SignButton.updateProperties();
            ModelPositioningTab.SignButton.updateProperties();
            sing17.updateProperties();
            sing18.updateProperties();
            MergeTab.SignButton.updateProperties();
            sing20.updateProperties();
            sing21.updateProperties();
            sing22.updateProperties();
            sing23.updateProperties();
            sing24.updateProperties();
        }

        public (FrameworkElement, Action, Func<bool>) GetCurrentTab()
        {
            // Returns the three values showTab stored, in the order of showTab's parameters, so
            // they can be passed back to showTab to restore that tab.
            return (current_tab, current_close, current_closing);
        }

        public void showTab(FrameworkElement tab, Action on_close, Func<bool> current_closing = null)
        {
            // The previous tab is hidden only if it differs from the new one. The window is shown
            // and put back in the taskbar only when a previous tab existed and the window is
            // hidden, so the first showTab call does not show the window by itself.
            var _prev = this.current_tab;
            if (tab != null)
            {
                this.current_tab = tab;
                tab.Visibility = Visibility.Visible;
            }
            else
            {
                // A null tab clears current_tab; the previous tab is still hidden below.
                this.current_tab = null;
            }
            this.current_close = null;
            if (on_close != null)
            {
                this.current_close = on_close;
            }
            // Replaced even with null, so a closing hook from an earlier tab never carries over to
            // the next one.
            this.current_closing = current_closing;
            if (_prev != null)
            {
                if (_prev != tab)
                {
                    _prev.Visibility = Visibility.Hidden;
                }

                if (!IsVisible)
                {
                    this.Show();
                    // RequestSheetsUpdate hides the window and removes it from the taskbar; this
                    // restores both.
                    this.ShowInTaskbar = true;
                }
            }
        }
        /// <summary>
        /// Drops pending answer callbacks without invoking them, so callers waiting on them get no
        /// answer from this window unless their own token fires. show_error and show_warning call
        /// it before their tab replaces whatever dialog was pending. A running progress source is
        /// also asked to cancel.
        /// </summary>
        void clear()
        {
            wait_cancel_answer = null;
            login_answer = null;
            current_close = null;
            current_closing = null;
            this.SelectProjectNewOrExistTab.Answer = null;
            new_answer = null;
            convert_answer = null;
            SceneTab.Answer = null;
            ExportOptionsTab.Answer = null;
            ImportOptionsTab.Answer = null;
            ModelPositioningTab.Answer = null;
            if (progressAsync != null)
            {
                // Cancellation is requested before the reference is dropped, because once it is
                // nulled no cancel button can reach the source.
                progressAsync.CancelRequest();
                progressAsync = null;
            }
            NightTab.Answer = null;
            region_answer = null;
            lock_answer = null;
            selection_answer = null;
            renew_answer = null;
            MergeTab.Answer = null;
        }

        public enum WaitMessageId
        {
            RestoreLogin,
            CheckVersion,
            LockProject,
            UpdateProject,
            ConvertProject,
            UpdateViewer,
            LoadMarkers,
            SaveMarkers,
            GetViewes,
            LockingProject,
            GetLinks,
            ProjectIsBlockedByApp
        }

        /// <summary>
        /// Gives each WaitMessageId its status text. All twelve ids have an entry, and show_wait
        /// indexes the dictionary directly, so a new id without an entry would throw
        /// KeyNotFoundException.
        /// </summary>
        Dictionary<WaitMessageId, string> waitMessages = new Dictionary<WaitMessageId, string>()
        {
            { WaitMessageId.RestoreLogin, PellaTia.Resources.Status_LoggingIn },
            { WaitMessageId.CheckVersion, PellaTia.Resources.Status_CheckingVersion },
            { WaitMessageId.LockProject, PellaTia.Resources.Status_ProjectLocked },
            { WaitMessageId.UpdateProject, PellaTia.Resources.Status_GettingChanges },
            { WaitMessageId.ConvertProject, PellaTia.Resources.Status_ConvertingProject },
            { WaitMessageId.UpdateViewer, PellaTia.Resources.Status_PushingViewer },
            { WaitMessageId.LoadMarkers, PellaTia.Resources.Status_GettingIssues },
            { WaitMessageId.SaveMarkers, PellaTia.Resources.Status_SavingClashes },
            { WaitMessageId.GetViewes, PellaTia.Resources.Status_GetViewes },
            { WaitMessageId.LockingProject, PellaTia.Resources.Status_ProjectLocking },
            { WaitMessageId.GetLinks, PellaTia.Resources.Status_GetLinks },
            { WaitMessageId.ProjectIsBlockedByApp, PellaTia.Resources.Status_ProjectIsBlockedByApp}
        };

        /// <summary>
        /// Pending cancel action for the wait tab; it is taken and cleared before it is invoked, so
        /// it runs at most once.
        /// </summary>
        Action wait_cancel_answer = null;
        /// <summary>
        /// When false, the cancel button is hidden, and neither a click nor a window close runs the
        /// action.
        /// </summary>
        bool wait_cancel_enable = true;
        public void show_wait(Action cancel_answer, WaitMessageId msgId, bool cancel_enable = true)
        {
            wait_cancel_answer = cancel_answer;
            wait_cancel_enable = cancel_enable;

            wait_msg.Text = waitMessages[msgId];
            wait_cancel.Visibility = (cancel_enable) ? Visibility.Visible : Visibility.Hidden;

            // The close callback runs the same cancel action as the button when the user closes
            // the window during a wait.
            showTab(tab_wait, wait_WindowClosed);
        }
        void wait_WindowClosed()
        {
            // A programmatic close() discards the pending cancel instead of running it.
            if (forceClose)
            {
                wait_cancel_answer = null;
                return;
            }

            if (wait_cancel_answer != null && wait_cancel_enable)
            {
                // Copied and cleared before the call, so the action cannot run twice, and an
                // action that opens another wait tab keeps the new cancel action it installs.
                // Every answer handler in this class uses the same take-and-clear order.
                var _answer = wait_cancel_answer;
                wait_cancel_answer = null;
                _answer();
            }
        }
        void wait_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (wait_cancel_answer != null && wait_cancel_enable)
            {
                var _answer = wait_cancel_answer;
                wait_cancel_answer = null;
                _answer();
            }
        }

        /// <summary>
        /// Result of show_loginAsync: resExt holds either the login outcome passed to login_end or
        /// UserCancel when the token fires.
        /// </summary>
        public struct ResultShowLogin
        {
            public App.ResultExt resExt;
            public bool login;
        }
        /// <summary>
        /// Pending login callback; login_end runs it once with the final result.
        /// </summary>
        Action<App.ResultExt> login_answer = null;
        /// <summary>
        /// Server list loaded by loginInit. It stays null until that finishes or if loading fails;
        /// sign-in then passes a null server node, and the SSO button does nothing.
        /// </summary>
        vim.ServerNodes login_nodes = null;

        /// <summary>
        /// loginInit is async void and is not awaited, so the tab appears before the region list
        /// has loaded.
        /// </summary>
        public void show_login(Action<App.ResultExt> answer)
        {
            login_answer = answer;
            loginInit();
            proxyInit();
            showTab(tab_login_proxy, login_WindowClosed);
        }

        public async Task<ResultShowLogin> show_loginAsync(CancellationToken cancellationToken)
        {
            // Whichever comes first, token cancellation or the login callback, sets the result;
            // TrySetResult turns the later one into a no-op.
            var tcs = new TaskCompletionSource<ResultShowLogin>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowLogin()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_login(resExt => tcs.TrySetResult(new ResultShowLogin()
            {
                resExt = resExt
            }));

            return await tcs.Task;
        }
        void login_WindowClosed()
        {
            // Closing the window during login reports UserCancel to the caller.
            login_end(App.ResultExt.UserCancel);
        }
        void login_end(App.ResultExt resExt)
        {
            // Does nothing if the login was already answered, for example by an SSO or two-factor
            // path that finished first.
            if (login_answer != null)
            {
                var _answer = login_answer;
                login_answer = null;
                _answer(resExt);
            }
        }

        /// <summary>
        /// Nearest region id from the server, or null if the lookup failed or has not finished;
        /// only used to preselect a region in the SSO list.
        /// </summary>
        string login_nearest_region_id = null;
        /// <summary>
        /// The l2fa_* fields hold the server node, key and method returned by the first sign-in
        /// step and are sent back with the second-factor code.
        /// </summary>
        vim.ServerNode l2fa_region = null;
        string l2fa_key = null;
        string l2fa_method = null;
        /// <summary>
        /// Restores the saved login name, then fetches the nearest region and the server list one
        /// after the other. Index 0 of region_list is the AutoDetect entry, and node i sits at
        /// index i + 1, which sign_in_Click relies on when mapping the selection back to a node.
        /// </summary>
        async void loginInit()
        {
            var usr = App.ShareGUI.usr;
            usr.readRegistry();
            login.Text = usr.login;
            login_nearest_region_id = null;
            {
                var (resInfo, resultString) = await vim.AppOp.Exec.App("GetNearestRegionIdAsync", ctx => amazon.lib.Web.GetNearestRegionIdAsync(ctx), ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), null));
                // A user cancel ends the whole init before the region list is rebuilt.
                if (resInfo.IsUserCancel)
                {
                    return;
                }

                // A failed lookup is only logged; login still works without a nearest region.
                if (!resInfo.IsOk)
                {
                    SLog.Write("GetNearestRegionIdAsync error: " + resInfo);
                }
                else
                {
                    login_nearest_region_id = resultString;
                }
            }

            region_list.Items.Clear();
            region_list.Items.Add(PellaTia.Resources.AutoDetect);
            region_list.SelectedIndex = 0;
            login_nodes = null;
            {
                var (resInfo, resultNodes) = await vim.AppOp.Exec.App("LoginInitGetServersList",
                    ctx => amazon.lib.Web.GetServersListAsync(ctx), ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), null));
                if (resInfo.IsUserCancel)
                {
                    return;
                }

                if (!resInfo.IsOk)
                {
                    SLog.Write("LoginInitGetServersList error: " + resInfo);
                    // A failed server list leaves only the AutoDetect entry and login_nodes null.
                    return;
                }

                login_nodes = resultNodes;
            }

            // Each node is shown under its localized region name, in the same order as
            // login_nodes.nodes.
            if (login_nodes != null && login_nodes.nodes != null && login_nodes.nodes.Count > 0)
            {
                foreach (var node in login_nodes.nodes)
                {
                    region_list.Items.Add(regionI18N(node.id));
                }
            }
        }
        private void forgot_link_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the account-recovery page through the shell.
            Utils.ShellExecute("http://vendor.example/user/forgot");
        }
        private void sign_link_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the registration page through the shell.
            Utils.ShellExecute("http://www.vendor.example/user/register");
        }
        private void sing_in_onLogin(amazon.lib.ResultInfo resInfo)
        {
            // Success and an expired license both end login with the result; Need2fa moves to a
            // code-entry tab; everything else shows a message in login_error.
            if (resInfo.IsOk || resInfo.res == amazon.lib.Result.LicenseExpired)
            {
                // login successful
                login_end(new App.ResultExt(resInfo));
            }
            else if (resInfo.res == amazon.lib.Result.Need2fa)
            {
                // 2fa require
                tab_login.Visibility = Visibility.Hidden;
                // Any method other than "google" uses the email tab, which also starts the resend
                // delay.
                if (l2fa_method == "google")
                {
                    tab_2fa_google.Visibility = Visibility.Visible;
                    tab_2fa_google.IsSelected = true;
                }
                else
                {
                    tab_2fa_email.Visibility = Visibility.Visible;
                    tab_2fa_email.IsSelected = true;
                    startWaitResend();
                }
            }
            else
            {
                var res = resInfo.res;
                string msg = String.Empty;
                SLog.Write("Login error: {0}", resInfo.ToString());
                // Results not listed below fall back to the internal-error text; for example
                // WrongParameters from an empty login or password ends up there.
                if (res == amazon.lib.Result.NoConnections ||
                    res == amazon.lib.Result.InvalidResponce)
                {
                    msg = PellaTia.Resources.Warning_ServerUnreachable;
                    // The proxy hint is appended only when a proxy is turned on.
                    if (amazon.lib.Web.ProxySettings.IsOn)
                    {
                        msg += " " + PellaTia.Resources.PleaseCheckProxy;
                    }
                }
                else if (res == amazon.lib.Result.ERROR_BAD_LOGIN_PASSWORD ||
                         res == amazon.lib.Result.AuthenticationFailed)
                {
                    msg = PellaTia.Resources.Error_IncorrectLogin;
                }
                else if (res == amazon.lib.Result.VersionOutdated)
                {
                    msg = PellaTia.Resources.InstallNewVersion;
                }
                else if (res == amazon.lib.Result.InternalError)
                {
                    msg = PellaTia.Resources.Error_Internal;
                }
                else if (res == amazon.lib.Result.UserPending)
                {
                    msg = PellaTia.Resources.Error_RegistrationNotConfirmed;
                }
                else if (res == amazon.lib.Result.LicenseRequired)
                {
                    msg = PellaTia.Resources.Error_InvalidLicense;
                }
                else if (res == amazon.lib.Result.AuthenticationBanned)
                {
                    msg = PellaTia.Resources.Error_AuthenticationBanned;
                }
                else
                {
                    msg = PellaTia.Resources.Error_Internal;
                }
                login_error.Text = msg;
            }
        }

        /// <summary>
        /// The exact delegate scheduled with MainThreadActions, kept so that the same instance can
        /// be removed before rescheduling.
        /// </summary>
        Action refResendAction;
        /// <summary>
        /// Runs when the delay elapses: it clears the reference so startWaitResend does not try to
        /// remove an action that has already run, and shows the resend button.
        /// </summary>
        void resendAction()
        {
            refResendAction = null;
            this.b2fa_email_resend.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the resend button and schedules it to reappear with a delay argument of 60. A
        /// pending schedule is removed first, so repeated calls restart the wait instead of
        /// stacking several actions.
        /// </summary>
        void startWaitResend()
        {
            if (refResendAction != null)
            {
                vim.MainThreadActions.Rem(refResendAction);
            }
            this.b2fa_email_resend.Visibility = Visibility.Hidden;
            refResendAction = resendAction;
            vim.MainThreadActions.Add(60, refResendAction);
        }
        async void sign_in_Click(object sender, RoutedEventArgs e)
        {
            vim.ServerNode srvNode = null;
            // Index 0 uses login_nodes.auto and index n uses nodes[n - 1]. Example: items
            // [AutoDetect, A, B] with SelectedIndex 2 map to nodes[1], region B. Without a node
            // list the request goes out with a null node.
            if (login_nodes != null)
            {
                if (region_list.SelectedIndex == 0)
                {
                    srvNode = login_nodes.auto;
                }
                else
                {
                    srvNode = login_nodes.nodes[region_list.SelectedIndex - 1];
                }
            }

            // Empty fields are reported through the normal result path instead of a request.
            if (string.IsNullOrWhiteSpace(login.Text) ||
                string.IsNullOrWhiteSpace(password.Password))
            {
                sing_in_onLogin(new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters, null, null));
                return;
            }

            // The window is disabled for the duration of the request.
            this.IsEnabled = false;
            var zz = await App.ShareGUI.usr.RequestLogin2faAsync(login.Text, password.Password, srvNode);
            if (zz.Item1.IsUserCancel)
            {
                return;
            }

            this.IsEnabled = true;
            // Tuple items 2 to 4 are stored for the second-factor step before the result decides
            // which tab comes next.
            l2fa_region = zz.Item2;
            l2fa_key = zz.Item3;
            l2fa_method = zz.Item4;
            sing_in_onLogin(zz.Item1);
        }

        private void Box_2fa_google_code_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Non-digits are stripped as the user types. Assigning Text raises TextChanged again,
            // but that pass finds nothing to strip. Next is enabled only for exactly 6 digits; for
            // example "12a34" becomes "1234" and Next stays disabled.
            box_2fa_google_code.Text = Regex.Replace(box_2fa_google_code.Text, "[^0-9]+", "");
            b2fa_google_next.IsEnabled = box_2fa_google_code.Text.Length == 6;
        }

        private void b2fa_google_back_Click(object sender, RoutedEventArgs e)
        {
            tab_login.Visibility = Visibility.Visible;
            tab_login.IsSelected = true;
            tab_2fa_google.Visibility = Visibility.Hidden;
            // т.к. есть кнопка 'вернуться', то необходимо очистить
            // поле пароля и передать новый пароль введённый пользователем
            password.Password = string.Empty;
        }

        private async void b2fa_google_next_Click(object sender, RoutedEventArgs e)
        {
            // The error text is hidden before each attempt, so it only shows the result of the
            // latest one.
            text_2fa_google_error.Visibility = Visibility.Hidden;
            if (string.IsNullOrEmpty(box_2fa_google_code.Text))
            {
                text_2fa_google_error.Visibility = Visibility.Visible;
                return;
            }

            this.IsEnabled = false;

            // Sends the login, the stored region, key and method, plus the entered code;
            // l2fa_region and l2fa_key must come from the earlier sign_in_Click.
            var resInfo = await App.ShareGUI.usr.Request2faAsync(login.Text, l2fa_region, l2fa_key, box_2fa_google_code.Text, l2fa_method);

            if (resInfo.IsUserCancel)
            {
                return;
            }

            this.IsEnabled = true;
            // On failure only the error text appears, and the user can try another code without
            // signing in again.
            if (resInfo.IsOk || resInfo.res == amazon.lib.Result.LicenseExpired)
            {
                // login successful
                login_end(new App.ResultExt(resInfo));
            }
            else
            {
                SLog.Write("Login 2fa error: {0}", resInfo.ToString());
                text_2fa_google_error.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Switches from an app code to an emailed one. It requests a one-time code with the
        /// current login and password; on success it replaces l2fa_key and sets the method to
        /// email, so the email tab's Next sends the new key.
        /// </summary>
        private async void b2fa_google_one_time_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEnabled = false;
            var (resInfo, key) = await vim.AppOp.Exec.App("Request2faOneTime", ctx => amazon.lib.RevisionControl.Login2faOneTime(login.Text, ctx, password.Password.ToCharArray(), "email"), ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), null));
            if (resInfo.IsUserCancel)
            {
                return;
            }

            this.IsEnabled = true;
            if (resInfo.IsOk)
            {
                l2fa_key = key;
                l2fa_method = "email";
                tab_2fa_google.Visibility = Visibility.Hidden;
                tab_2fa_email.Visibility = Visibility.Visible;
                tab_2fa_email.IsSelected = true;
                startWaitResend();
            }
            else
            {
                // A failed request is only logged, and the Google tab stays in place.
                SLog.Write("Login 2fa one time error: " + resInfo);
            }
        }

        private void Box_2fa_mail_code_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same digit filter and six-digit rule as the Google code box.
            box_2fa_email_code.Text = Regex.Replace(box_2fa_email_code.Text, "[^0-9]+", "");
            b2fa_email_next.IsEnabled = box_2fa_email_code.Text.Length == 6;
        }

        private void b2fa_email_back_Click(object sender, RoutedEventArgs e)
        {
            tab_login.Visibility = Visibility.Visible;
            tab_login.IsSelected = true;
            tab_2fa_email.Visibility = Visibility.Hidden;
            // Clears the password, as the Google back button does, so the next sign-in needs it
            // again.
            password.Password = string.Empty;
        }

        private async void b2fa_email_next_Click(object sender, RoutedEventArgs e)
        {
            text_2fa_email_error.Visibility = Visibility.Hidden;
            if (string.IsNullOrEmpty(box_2fa_email_code.Text))
            {
                text_2fa_email_error.Visibility = Visibility.Visible;
                return;
            }

            this.IsEnabled = false;

            // Same request as the Google path, using whatever key and method are stored now, which
            // may come from the one-time request.
            var resInfo = await App.ShareGUI.usr.Request2faAsync(login.Text, l2fa_region, l2fa_key, box_2fa_email_code.Text, l2fa_method);

            if (resInfo.IsUserCancel)
            {
                return;
            }

            this.IsEnabled = true;
            if (resInfo.IsOk || resInfo.res == amazon.lib.Result.LicenseExpired)
            {
                // login successful
                login_end(new App.ResultExt(resInfo));
            }
            else
            {
                SLog.Write("Login 2fa error: " + resInfo);
                text_2fa_email_error.Visibility = Visibility.Visible;
            }
        }

        private async void b2fa_email_resend_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEnabled = false;
            // Asks for a new code under the current key.
            var resInfo = await vim.AppOp.Exec.App("Request2faResendAsync", ctx => amazon.lib.RevisionControl.Request2faResendAsync(ctx, l2fa_key), amazon.lib.RevisionControl.ProcessAsyncExceptionInfo);
            if (resInfo.IsUserCancel)
            {
                return;
            }

            this.IsEnabled = true;
            SLog.Write("Login 2fa resend result: " + resInfo);
            // Success restarts the resend delay; a failure is only logged and leaves the resend
            // button visible.
            if (resInfo.IsOk)
            {
                startWaitResend();
            }
        }

        private void b2fa_email_support_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link target through the shell.
            ralveto.Utils.ShellExecute(e.Uri.ToString());
        }

        /// <summary>
        /// Restores the login and proxy tabs and hides both SSO tabs. Topmost is reapplied because
        /// sign_in_sso_Click clears it before opening the URL.
        /// </summary>
        void sso_return_gui()
        {
            tab_login.Visibility = Visibility.Visible;
            tab_proxy.Visibility = Visibility.Visible;
            tab_region_sso.Visibility = Visibility.Hidden;
            tab_sso.Visibility = Visibility.Hidden;
            tab_login.IsSelected = true;
            Activate();
            this.Topmost = Debug.Topmost;
            Focus();
        }

        private void sign_in_with_sso_Click(object sender, RoutedEventArgs e)
        {
            // The SSO list holds only the nodes, with no AutoDetect entry, so its index equals the
            // node index.
            sso_region_list.Items.Clear();
            if (login_nodes != null && login_nodes.nodes != null && login_nodes.nodes.Count > 0)
            {
                foreach (var node in login_nodes.nodes)
                {
                    sso_region_list.Items.Add(regionI18N(node.id));
                }

                if (sso_region_list.Items.Count > 0)
                {
                    int idx = 0;
                    // Preselects the nearest region, else a fixed default id; when neither appears
                    // in the list, idx stays 0.
                    var searchNodeId = login_nearest_region_id;
                    if (string.IsNullOrEmpty(searchNodeId))
                    {
                        searchNodeId = "us-east-1";
                    }
                    for (int i = 0; i < login_nodes.nodes.Count; ++i)
                    {
                        if (login_nodes.nodes[i].id == searchNodeId)
                        {
                            idx = i;
                            break;
                        }
                    }
                    sso_region_list.SelectedIndex = idx;
                }

                // The tabs switch only when nodes are loaded; otherwise the click does nothing
                // visible.
                tab_login.Visibility = Visibility.Hidden;
                tab_proxy.Visibility = Visibility.Hidden;
                tab_region_sso.Visibility = Visibility.Visible;
                tab_region_sso.IsSelected = true;
            }
        }

        private async void sign_in_sso_Click(object sender, RoutedEventArgs e)
        {
            // Fetches a sign-in URL for the chosen node; the node is read from login_nodes at the
            // same index as the selection.
            if (sso_region_list.Items.Count > 0 && sso_region_list.SelectedIndex >= 0)
            {
                var (resInfo, url) = await vim.AppOp.Exec.App("RequestSsoInitAsync", ctx => amazon.lib.RevisionControl.RequestSsoInitAsync(ctx, login_nodes.nodes[sso_region_list.SelectedIndex]), ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), null));
                if (resInfo.IsUserCancel)
                {
                    return;
                }

                if (resInfo.IsOk)
                {
                    // Topmost is cleared before opening the URL, so other windows can come in
                    // front of this one.
                    this.Topmost = false;
                    ralveto.Utils.ShellExecute(url);
                    tab_region_sso.Visibility = Visibility.Hidden;
                    tab_sso.Visibility = Visibility.Visible;
                    sso_error.Visibility = Visibility.Collapsed;
                    tab_sso.IsSelected = true;
                }
                else
                {
                    // A failure is only logged, and the region tab stays open.
                    SLog.Write("RequestSsoInitAsync error: " + resInfo);

                }
            }
        }

        private void sign_in_sso_cancel_Click(object sender, RoutedEventArgs e)
        {
            sso_return_gui();
        }

        private void sso_cancel_Click(object sender, RoutedEventArgs e)
        {
            sso_return_gui();
        }

        private async void sso_ok_Click(object sender, RoutedEventArgs e)
        {
            // Asks the server whether the browser sign-in has finished.
            var resInfo = await vim.AppOp.Exec.App("RequestSsoCheckAsync", ctx => amazon.lib.RevisionControl.RequestSsoCheckAsync(ctx), amazon.lib.RevisionControl.ProcessAsyncExceptionInfo);

            if (resInfo.IsUserCancel)
            {
                return;
            }

            // Any result other than Error leaves the SSO tabs. Only success or an expired license
            // completes login; other non-error results just return to the login tab without a
            // message. Error keeps the SSO tab and shows sso_error.
            if (resInfo.res != amazon.lib.Result.Error)
            {
                sso_return_gui();
                if (resInfo.IsOk || resInfo.res == amazon.lib.Result.LicenseExpired)
                {
                    sing_in_onLogin(resInfo);
                }
            }
            else
            {
                sso_error.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// When true, a successful proxy apply closes the window instead of moving to the login
        /// tab.
        /// </summary>
        bool onlyProxy = false;
        void proxyInit()
        {
            // Loads the saved proxy settings into the form; UseSystem always starts unchecked, so
            // system-proxy mode has to be chosen again each time.
            var set = Utils.GlobalConfig.GetProxySettings();
            UseProxy.IsChecked = set.IsOn;
            UseSystem.IsChecked = false;
            this.Address.Text = set.host;
            this.Port.Text = set.port.ToString();
            this.Username.Text = set.UserName;
            this.Password.Password = set.Password;

            UpdateEnable();
        }
        void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Marks any text input that contains a non-digit as handled, so it is not inserted.
            var regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// All proxy fields need UseProxy. Address and port are also disabled under UseSystem
        /// because proxy_Apply takes them from the system proxy in that mode.
        /// </summary>
        void UpdateEnable()
        {
            bool _UseProxy = UseProxy.IsChecked ?? false;
            bool _UseSystem = UseSystem.IsChecked ?? false;
            UseSystem.IsEnabled = _UseProxy;
            Address.IsEnabled = _UseProxy && !_UseSystem;
            lAddress.IsEnabled = _UseProxy && !_UseSystem;
            Port.IsEnabled = _UseProxy && !_UseSystem;
            lPort.IsEnabled = _UseProxy && !_UseSystem;
            Username.IsEnabled = _UseProxy;
            lUsername.IsEnabled = _UseProxy;
            Password.IsEnabled = _UseProxy;
            lPassword.IsEnabled = _UseProxy;
        }
        private void UseProxy_Checked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }
        private void UseProxy_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseSystem_Checked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }
        private void UseSystem_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }
        private void proxy_Click(object sender, RoutedEventArgs e)
        {
            proxy_Apply();
        }
        void noProxyApply()
        {
            // The window stays disabled until the connectivity check reports back.
            IsEnabled = false;
            amazon.lib.Web.TurnProxyOff((res) =>
            {
                IsEnabled = true;
                // On success, the window closes in proxy-only mode or when already signed in;
                // otherwise it moves to the login tab. Without a connection a warning appears and
                // the form stays.
                if (amazon.lib.Web.LastConnected)
                {
                    if (onlyProxy)
                    {
                        close();
                    }
                    else
                    {
                        if (UserInfo.IsLogin)
                        {
                            close();
                        }
                        else
                        {
                            tabs.SelectedItem = tab_login;
                        }
                    }
                }
                else
                {
                    MessageBox.Show(PellaTia.Resources.Warning_ServerUnreachable, PellaTia.Resources.Warning);
                }
            });
        }
        void proxyApply(Utils.ProxySetting set)
        {
            IsEnabled = false;
            // The settings are stored globally before the check, so a failed check leaves them
            // applied.
            amazon.lib.Web.ProxySettings = set;
            // Same outcomes as noProxyApply, but with the cloud-connection warning on failure.
            amazon.lib.Web.ApplyChangesAndCheck((res) =>
            {
                IsEnabled = true;
                if (amazon.lib.Web.LastConnected)
                {
                    if (onlyProxy)
                    {
                        close();
                    }
                    else
                    {
                        if (UserInfo.IsLogin)
                        {
                            close();
                        }
                        else
                        {
                            tabs.SelectedItem = tab_login;
                        }
                    }

                }
                else
                {
                    MessageBox.Show(PellaTia.Resources.Warning_FailedToConnectToCloud, PellaTia.Resources.Warning);
                }
            });
        }
        void proxy_Apply()
        {
            // Builds the settings from the form; if Port does not parse, port keeps whatever value
            // ProxySetting starts with.
            var set = new Utils.ProxySetting()
            {
                IsOn = (UseProxy.IsChecked ?? false),
                host = Address.Text,
                UserName = Username.Text,
                Password = Password.Password
            };
            int port;
            if (int.TryParse(Port.Text, out port))
                set.port = port;
            if (set.IsOn)
            {
                if (UseSystem.IsChecked ?? false)
                {
                    try
                    {
                        // System mode asks the OS proxy for the service domain. When GetProxy
                        // returns the same URI, there is no proxy for it and the proxy is turned
                        // off; otherwise host and port come from the system and the credentials
                        // are cleared.
                        var proxyURL = new Uri(amazon.lib.Web.EvvirelDomain);
                        IWebProxy sysProxyProvider = WebRequest.GetSystemWebProxy();
                        var prx = sysProxyProvider.GetProxy(proxyURL);
                        if (prx != proxyURL)
                        {
                            set.host = prx.Host;
                            set.port = prx.Port;
                            set.UserName = null;
                            set.Password = null;

                            proxyApply(set);
                        }
                        else
                        {
                            noProxyApply();
                        }
                    }
                    catch (Exception zz)
                    {
                        // Any failure while reading the system proxy is shown in a message box,
                        // and nothing is applied.
                        MessageBox.Show(zz.Message, PellaTia.Resources.Error);
                    }
                }
                else
                {
                    proxyApply(set);
                }
            }
            else
            {
                noProxyApply();
            }
        }

        /// <summary>
        /// Result of show_new_or_existAsync: answer holds the choice, and resExt is set only when
        /// the token fires.
        /// </summary>
        public struct ResultNewOrExist
        {
            public enum Answer { Cancel, New, Exist }
            public App.ResultExt resExt;
            public Answer answer;
        }
        public void show_new_or_exist(Tabs.SelectProjectNewOrExistTab.AnswerDelegate answer)
        {
            // Brings the window forward and reapplies Topmost before the tab is filled and shown.
            Activate();
            this.Topmost = Debug.Topmost;
            Focus();
            SelectProjectNewOrExistTab.Show(answer);
            showTab(this.SelectProjectNewOrExistTab, this.SelectProjectNewOrExistTab.OnWindowClosed);
        }

        public async Task<ResultNewOrExist> show_new_or_existAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultNewOrExist>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultNewOrExist()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_new_or_exist(ans =>
            {
                // The tab answers with a bool?: null maps to Cancel, true to New and false to
                // Exist; resExt stays at its default value on this path.
                var answer = ResultNewOrExist.Answer.Cancel;
                if (ans != null)
                {
                    answer = ans == true
                        ? ResultNewOrExist.Answer.New
                        : ResultNewOrExist.Answer.Exist;
                }

                tcs.TrySetResult(new ResultNewOrExist() { answer = answer });
            });

            return await tcs.Task;
        }

        Action<amazon.lib.RevisionControl.CreateProjectParams, bool> new_answer = null;
        /// <summary>
        /// The callback gets (params, flag): OK passes params and false, Cancel passes null and
        /// true, and closing the window passes null and false.
        /// </summary>
        public void show_new(string project_name, Action<amazon.lib.RevisionControl.CreateProjectParams, bool> answer)
        {
            new_answer = answer;
            new_text_name.Text = project_name;
            new_text_name.Focusable = true;
            showTab(tab_new, new_WindowClosed);
            // The focus is set after showTab, once the tab is visible.
            Keyboard.Focus(new_text_name);
        }
        void new_WindowClosed()
        {
            if (new_answer != null)
            {
                var _answer = new_answer;
                new_answer = null;
                _answer(null, false);
            }
        }
        void new_ok_Click(object sender, RoutedEventArgs e)
        {
            if (new_answer != null)
            {
                // An empty name leaves the tab open and the callback pending.
                if (string.IsNullOrEmpty(new_text_name.Text))
                {
                    return;
                }
                // The params describe a local project: is_cloud is false and there is no shared
                // location.
                var prmsEx = new amazon.lib.RevisionControl.CreateProjectParams
                {
                    name = new_text_name.Text,
                    is_cloud = false,
                    shared_location_path = null,
                };

                var _answer = new_answer;
                new_answer = null;
                _answer(prmsEx, false);
            }
        }
        void new_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (new_answer != null)
            {
                var _answer = new_answer;
                new_answer = null;
                _answer(null, true);
            }
        }
        // ---
        Action<bool, bool> convert_answer = null;

        /// <summary>
        /// The callback gets a pair: OK gives (true, false), Cancel (false, true) and closing the
        /// window (false, false), so the caller can tell a cancel from a close.
        /// </summary>
        public void show_convert(Action<bool, bool> answer)
        {
            convert_answer = answer;
            showTab(tab_convert, convert_WindowClosed);
        }
        void convert_cancel_Click(object sender, EventArgs e)
        {
            if (convert_answer != null)
            {
                var _answer = convert_answer;
                convert_answer = null;
                _answer(false, true);
            }
        }
        void convert_ok_Click(object sender, EventArgs e)
        {
            if (convert_answer != null)
            {
                var _answer = convert_answer;
                convert_answer = null;
                _answer(true, false);
            }
        }
        void convert_WindowClosed()
        {
            if (convert_answer != null)
            {
                var _answer = convert_answer;
                convert_answer = null;
                _answer(false, false);
            }
        }

        // ---
        Action<bool> error_renew_answer = null;
        /// <summary>
        /// OK answers true; Cancel and closing the window both answer false.
        /// </summary>
        public void show_error_renew(string message, Action<bool> answer)
        {
            error_renew_answer = answer;
            error_renew_info.Text = message;
            showTab(tab_error_renew, error_renew_WindowClosed);
        }

        public struct ResultShowErrorRenew
        {
            public App.ResultExt resExt;
            public bool next;
        }
        /// <summary>
        /// next holds the user's choice; resExt is set only when the token fires.
        /// </summary>
        public async Task<ResultShowErrorRenew> show_error_renewAsync(CancellationToken cancellationToken, string message)
        {
            var tcs = new TaskCompletionSource<ResultShowErrorRenew>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowErrorRenew()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_error_renew(message, ans => tcs.TrySetResult(new ResultShowErrorRenew()
            {
                next = ans
            }));

            return await tcs.Task;
        }

        void error_renew_ok_Click(object sender, EventArgs e)
        {
            if (error_renew_answer != null)
            {
                var _answer = error_renew_answer;
                error_renew_answer = null;
                _answer(true);
            }
        }
        void error_renew_cancel_Click(object sender, EventArgs e)
        {
            if (error_renew_answer != null)
            {
                var _answer = error_renew_answer;
                error_renew_answer = null;
                _answer(false);
            }
        }
        void error_renew_WindowClosed()
        {
            if (error_renew_answer != null)
            {
                var _answer = error_renew_answer;
                error_renew_answer = null;
                _answer(false);
            }
        }

        // ---
        public void ShowSceneTab(Tabs.SceneTab.ShowArgs args, Tabs.SceneTab.AnswerDelegate answer)
        {
            // Brings the window forward and reapplies Topmost before the scene tab is filled and
            // shown.
            Activate();
            Topmost = Debug.Topmost;
            Focus();
            SceneTab.Show(args, answer);
            showTab(SceneTab, SceneTab.OnWindowClosed);
        }
        /// <summary>
        /// Values passed back by the scene tab's answer delegate.
        /// </summary>
        public struct ShowSceneTabResult
        {
            public bool nextStep;
            public ralveto.Project.Cad cad;
            public bool relink;
        }
        public async Task<ShowSceneTabResult> ShowSceneTabAsync(Tabs.SceneTab.ShowArgs args, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ShowSceneTabResult>();
            // On cancellation the result is the default struct (nextStep false, cad null, relink
            // false). It has no resExt, so it looks the same as a declined step.
            cancellationToken.Register(() => tcs.TrySetResult(default));

            ShowSceneTab(args, (nextStep, cad, relink)
                => tcs.TrySetResult(new ShowSceneTabResult()
                {
                    nextStep = nextStep,
                    relink = relink,
                    cad = cad
                }));

            return await tcs.Task;
        }

        // ---
        AppCadMirrorClient _appCad = null;
        /// <summary>
        /// Shows a non-cancellable wait tab and asks the host over RPC for its views. It then
        /// returns to the export options tab with callback as its close action and opens the
        /// combo's dropdown. _appCad must already be set by ShowExportOptions or show_night.
        /// </summary>
        internal void RequestViewsUpdate(ComboBox comboBox, ExportParams exportParams, Action callback)
        {
            // cancel_enable is false, so the cancel button is hidden and the empty action cannot
            // run.
            show_wait(() => { }, WaitMessageId.GetViewes, false);
            _appCad.rpc.request("rpcRequestGetViews", null, (res, data) =>
            {
                ExportNightViewsAndWorksets exportViews = null;
                // Result 0 with data counts as success; a failed request or a failed
                // deserialization leaves exportViews null, and that null is still passed to the
                // combo setup.
                if (res == 0 && data != null)
                {
                    try
                    {
                        exportViews = ExportNightViewsAndWorksets.Deserialize(data);
                    }
                    catch (Exception e)
                    {
                        SLog.Write(e.ToString());
                    }
                }
                // Control updates are queued through MainThreadActions rather than done inside the
                // RPC callback.
                MainThreadActions.Add(() =>
                {
                    ExportOptionsTab.ExportViewsAndWorksets = exportViews;
                    Tabs.OptionsTabs.SetupViewsComboBox(ref ExportOptionsTab.FakeViews,
                        ExportOptionsTab.ExportViewsAndWorksets, exportViews, exportParams, "3D", comboBox);
                    showTab(ExportOptionsTab, callback);
                    comboBox.IsDropDownOpen = true;
                    ExportOptionsTab.ViewsNotBusy = true;
                });
            });
        }

        internal void RequestSheetsUpdate(Tabs.IExportParamsHolder holder)
        {
            // The window is hidden and removed from the taskbar while the sheet options are with
            // the host; the reply handler shows it again.
            Hide();
            ShowInTaskbar = false;
            // SheetExportParams selection
            if (string.IsNullOrEmpty(UserInfo.CurrentUserEMail))
            {
                // A signed-in user e-mail is required; without it this throws
                // UserEMailEmptyException after the window has already been hidden.
                throw new UserEMailEmptyException(PellaTia.Resources.Error_NotSignedEvvirel);
            }
            var sheetOptions = new ExportSheetsDialog()
            {
                export_params = holder.ExportParams,
                avatarUrl = amazon.lib.Web.CacheDowloadedUrl(UserInfo.CurrentUser.AvatarUrl, false),
                is_online = amazon.lib.Web.LastConnected
            };
            SLog.Write("RequestExport.Stage: requestExportSheetOptions");
            _appCad.rpc.request("rpcRequestSheets", ExportSheetsDialog.SerializeToBytes(sheetOptions), (res, data) =>
            {
                // On Disconnected the method returns before the handler that shows the window is
                // queued, so the window stays hidden.
                if (res == RPC.Result.Disconnected)
                {
                    return;
                }

                MainThreadActions.Add(() =>
                {
                    // An RPC error is only logged; if data still arrived, it is used below.
                    if (res != RPC.Result.Ok)
                    {
                        amazon.lib.Log.Write("RequestExport.Stage: requestExportSheetOptions rpc error cancel");
                    }
                    if (data == null)
                    {
                        amazon.lib.Log.Write("RequestExport.Stage: requestExportSheetOptions data == null cancel");
                    }
                    else
                    {
                        var result = ExportSheetsDialog.Deserialize(data);
                        var exportParams = result.export_params;

                        // The params are applied only when the dialog was neither cancelled nor
                        // sent back. sheets becomes true when the host app's sheet array is not
                        // empty for these params.
                        if (exportParams != null && result != null && !result.is_cancel && !result.is_prev)
                        {
                            vim.HostApp.Id hostAppId = DorviLin.Converters.HostAppId(_appCad.config.type);
                            exportParams.sheets = !HostApp.IsNullOrEmptySheetArray(hostAppId, exportParams);

                            holder.ExportParams = exportParams;
                        }
                    }
                    // The window comes back in every queued case, whether or not the params
                    // changed.
                    Show();
                    ShowInTaskbar = true;
                });
            });
        }

        private void RequestActiveCadTaskCancel()
        {
            // Asks the host to cancel its active task; does nothing when no host connection is
            // set.
            _appCad?.rpc.action("rpcActionActiveTaskCancel", null, null, false);
        }

        internal void ShowExportOptions(Tabs.OptionsTabs.ShowExportArgs args, Tabs.OptionsTabs.AnswerDelegate answer)
        {
            Activate();
            Topmost = Debug.Topmost;
            Focus();
            // The view and sheet request helpers are wired once; later calls keep the delegates
            // already set.
            if (ExportOptionsTab.RequestViewsUpdate == null)
            {
                ExportOptionsTab.RequestViewsUpdate = RequestViewsUpdate;
            }
            if (ExportOptionsTab.RequestSheetsUpdate == null)
            {
                ExportOptionsTab.RequestSheetsUpdate = RequestSheetsUpdate;
            }
            ExportOptionsTab.ExportViewsAndWorksets = args.ExportViews;
            ExportOptionsTab.cadMergeData = args.cadMergeData;

            // The host connection from args replaces any earlier one and is used by the RPC
            // helpers above.
            _appCad = args.AppCad;
            vim.HostApp.Id hostAppId = DorviLin.Converters.HostAppId(_appCad.config.type);

            // Delegates are immutable, so += builds a new multicast delegate: the caller's answer
            // runs first, then any non-Ok status also cancels the host task. The caller's own
            // delegate is left unchanged.
            var answer1 = answer;
            answer1 += (status, _) =>
            {
                if (status != Tabs.OptionsTabs.ExportOptionsStatus.Ok)
                {
                    RequestActiveCadTaskCancel();
                }
            };

            ExportOptionsTab.Show(args, answer1);
            showTab(ExportOptionsTab, ExportOptionsTab.ExportOptions_WindowClosed);
        }

        internal void ShowImportOptions(Tabs.OptionsTabs.ShowImportArgs args, Tabs.OptionsTabs.AnswerDelegate answer)
        {
            Activate();
            Topmost = Debug.Topmost;
            Focus();
            // Unlike export, import adds no host-cancel step to the answer.
            ImportOptionsTab.Show(args, answer);
            showTab(ImportOptionsTab, ImportOptionsTab.ImportOptions_WindowClosed);
        }

        // ---
        internal void show_night(Tabs.NightTab.ShowNightArgs args, Tabs.NightTab.NightAnswerDelegate answer)
        {
            // Same set-up as export: bring the window forward, wire the sheet helper once and
            // store the host connection before showing the tab.
            Activate();
            Topmost = Debug.Topmost;
            Focus();

            NightTab.cadMergeData = args.cadMergeData;
            if (NightTab.RequestSheetsUpdate == null)
            {
                NightTab.RequestSheetsUpdate = RequestSheetsUpdate;
            }

            _appCad = args.appCad;

            NightTab.Show(args, answer);
            showTab(NightTab, NightTab.night_WindowClosed);
        }

        internal static int viewsCompare(vim.ExportWorkset x, vim.ExportWorkset y)
        {
            // Orders worksets by name with the culture-aware string.Compare, null names first; it
            // fits Comparison<ExportWorkset> for List.Sort.
            return string.Compare(x.name, y.name);
        }

        private void OptionExportPointCloud_Checked(object sender, RoutedEventArgs e)
        {
            // One checkbox drives the quality combo on both the export and night tabs; an
            // indeterminate checkbox counts as unchecked.
            if (sender is CheckBox optionsCheckBox)
            {
                ExportOptionsTab.ExportPointCloudQualityComboBox.IsEnabled = optionsCheckBox.IsChecked ?? false;
                NightTab.PointCloudQualityComboBox.IsEnabled = optionsCheckBox.IsChecked ?? false;
            }
        }

        // ---
        public bool error_show = false;

        void OnUpdate(ralveto.ProgressAsyncInterface _progressa)
        {
            // Called for each update from the progress source and queued onto the dispatcher. The
            // work is skipped once progressAsync is null, so updates that arrive after a cancel
            // are ignored.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (this.progressAsync != null)
                {
                    vim.AppOp.ProgressCustomOperation operation;
                    long progress;
                    long total;
                    operation = (vim.AppOp.ProgressCustomOperation)_progressa.GetOperation(out progress, out total);
                    // The bar becomes indeterminate only for the OldAppExit operation and is reset
                    // when the operation changes.
                    if (currentOperation != operation)
                    {
                        currentOperation = operation;
                        progress_progress.IsIndeterminate = (currentOperation ==
                                                             vim.AppOp.ProgressCustomOperation.OldAppExit);
                    }
                    string msg;
                    var value = progressAsync.Get(out msg);
                    // The display refreshes only when the raw value moves by more than 0.01 or the
                    // message changes; progress_prev starts at -1, so the first update always
                    // passes.
                    if (Math.Abs(progress_prev - value) > 0.01 || progress_prev_msg != msg)
                    {
                        progress_prev_msg = msg;
                        progress_prev = value;
                        if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.LogFlags))
                        {
                            SLog.Write($"progress: {value} '{msg}'");
                        }
                        // Clamped to 0..1 and then mapped into the current stage's slice. Example:
                        // offset 0.5, scale 0.5 and raw 0.4 give 0.5 + 0.2 = 0.7, shown as 70 of
                        // 100 on the taskbar and 70 percent in the text.
                        if (value < 0) value = 0;
                        if (value > 1) value = 1;
                        value = progress_offset + (value * progress_scale);
                        progress_progress.Value = value;

                        // The main window handle is looked up once and cached in hwnd for later
                        // taskbar calls.
                        if (hwnd == (IntPtr)0)
                        {
                            using Process currentProcess = Process.GetCurrentProcess();
                            hwnd = currentProcess.MainWindowHandle;
                        }

                        Helpers.TaskbarProgress.SetValue(hwnd, value * 100, 100);

                        progress_info.Text = msg;
                        progress_info_tooltip.Text = msg;
                        // The int cast truncates, so 0.999 shows as 99.
                        int percent = (int)(value * 100);
                        progress_percent.Text = string.Format(PellaTia.Resources.Export_Progress, percent);
                    }
                }
            }));
        }

        /// <summary>
        /// The source whose updates are shown; nulled on cancel so that OnUpdate stops drawing.
        /// </summary>
        DorviLin.RPC.ProgressAsync progressAsync = null;
        /// <summary>
        /// Set through set_progress so one bar can cover several stages; the defaults show the raw
        /// value unchanged.
        /// </summary>
        float progress_offset = 0, progress_scale = 1;
        float progress_prev = -1;
        string progress_prev_msg;
        public void show_progress(DorviLin.RPC.ProgressAsync progressa, bool isImport)
        {
            // Resets the change filter so the first update after showing is drawn.
            progress_prev = -1;
            progress_prev_msg = null;
            // A null argument reuses the current source, so progress can be shown again after
            // another tab.
            if (progressa != null)
            {
                progressAsync = progressa;
            }
            else
            {
                progressa = progressAsync;
            }

            progress_title.Content = isImport ? PellaTia.Resources.ImportInProgress : PellaTia.Resources.ExportInProgress;
            progress_canceled.Text = isImport ? PellaTia.Resources.CancellingImport : PellaTia.Resources.CancellingExport;
            // OnUpdate is attached to the source's update event on each call.
            progressa.update += OnUpdate;
            progress_percent.Visibility = Visibility.Visible;
            progress_canceled.Visibility = Visibility.Collapsed;
            // The closing hook keeps the window open and cancels the operation instead.
            showTab(tab_progress, progress_WindowClosed, progress_WindowClosing);
        }
        IntPtr hwnd = IntPtr.Zero;
        vim.AppOp.ProgressCustomOperation currentOperation = vim.AppOp.ProgressCustomOperation.None;
        public void set_progress(float offset, float scale)
        {
            // Example: two stages of equal length use (0, 0.5) and then (0.5, 0.5).
            progress_offset = offset;
            progress_scale = scale;
        }
        /// <summary>
        /// Requests the cancel, detaches OnUpdate and drops the source, then swaps the percent text
        /// for the cancelling text; a second click does nothing.
        /// </summary>
        void progress_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (progressAsync != null)
            {
                progressAsync.CancelRequest();
                progressAsync.update -= OnUpdate;
                progressAsync = null;

                progress_percent.Visibility = Visibility.Collapsed;
                progress_canceled.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Always returns true, so the user cannot close the window on this tab; the first attempt
        /// cancels the running operation.
        /// </summary>
        bool progress_WindowClosing()
        {
            if (progressAsync != null)
            {
                progress_cancel_Click(null, null);
            }
            return true;
        }
        void progress_WindowClosed()
        {
            // Cancels a still-running operation when the window is closed with close().
            if (progressAsync != null)
            {
                progress_cancel_Click(null, null);
            }
        }
        // ---
        static string regionI18N(string regionKey)
        {
            // Looks the region key up as a resource name. If it is missing, the key is tried with
            // hyphens replaced by underscores, and if that also fails the raw key is shown.
            // Example: neither "a-b" nor "a_b" is found, so "a-b" is displayed.
            string ret = null;
            ret = PellaTia.Resources.ResourceManager.GetString(regionKey);
            if (!string.IsNullOrEmpty(ret))
            {
                return ret;
            }

            amazon.lib.Log.Warning("No region localization key for `" + regionKey + "` was found, fallback to old behaviour");

            ret = regionI18N_old(regionKey);

            if (string.IsNullOrEmpty(ret))
            {
                return regionKey;
            }
            else
            {
                return ret;
            }
        }

        /// <summary>
        /// Second lookup used by regionI18N: the key with each '-' replaced by '_'; it returns null
        /// when no such resource exists.
        /// </summary>
        [Obsolete("It seems there is no demand to normalize hyphens")]
        static string regionI18N_old(string regionKey)
        {
            string key = regionKey.Replace('-', '_');
            var res = PellaTia.Resources.ResourceManager.GetString(key);
            return res;
        }

        Action<bool> region_answer = null;
        /// <summary>
        /// Both texts name the regions through regionI18N. Unlink answers true; OK and closing the
        /// window answer false.
        /// </summary>
        public void show_region(string prjRegion, string loginRegion, Action<bool> answer)
        {
            region_msg1.Text = String.Format(PellaTia.Resources.ExportRegionMismatch1, regionI18N(prjRegion), regionI18N(loginRegion));
            region_msg2.Text = String.Format(PellaTia.Resources.ExportRegionMismatch2, regionI18N(prjRegion));
            region_answer = answer;
            showTab(tab_region, region_WindowClosed);
        }

        public struct ResultShowRegion
        {
            public App.ResultExt resExt;
            public bool renew;
        }
        /// <summary>
        /// renew holds the choice; resExt is set only when the token fires.
        /// </summary>
        public async Task<ResultShowRegion> show_regionAsync(CancellationToken cancellationToken, string prjRegion, string loginRegion)
        {
            var tcs = new TaskCompletionSource<ResultShowRegion>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowRegion()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_region(prjRegion, loginRegion, ans => tcs.TrySetResult(new ResultShowRegion()
            {
                renew = ans
            }));

            return await tcs.Task;
        }

        void region_unlink_Click(object sender, EventArgs e)
        {
            if (region_answer != null)
            {
                var _answer = region_answer;
                region_answer = null;
                _answer(true);
            }
        }
        void region_ok_Click(object sender, EventArgs e)
        {
            if (region_answer != null)
            {
                var _answer = region_answer;
                region_answer = null;
                _answer(false);
            }
        }
        void region_WindowClosed()
        {
            if (region_answer != null)
            {
                var _answer = region_answer;
                region_answer = null;
                _answer(false);
            }
        }
        // ---
        Action<bool> lock_answer = null;
        /// <summary>
        /// The folder and host id saved by show_lock; the lock handler checks these instead of the
        /// event's own arguments.
        /// </summary>
        string lock_folder = null;
        string lockHostId = null;
        void _eventOnLockHost(string _lockHostId, string folder, int peer_id)
        {
            // Any lock event leads to a check of the stored host and folder. Once that host no
            // longer holds the lock, the handler detaches itself and answers true on the main
            // thread, unless the answer was already given.
            if (!App.ShareGUI.appShare.IsLockHost(lockHostId, lock_folder))
            {
                // unlock
                App.ShareGUI.appShare.eventOnLockHost -= eventOnLockHost;
                vim.MainThreadActions.Add(() =>
                {
                    if (lock_answer != null)
                    {
                        var _answer = lock_answer;
                        lock_answer = null;
                        _answer(true);
                    }
                });
            }
        }
        /// <summary>
        /// The stored delegate instance, so that -= removes exactly the handler show_lock added.
        /// </summary>
        Action<string, string, int> eventOnLockHost = null;
        public void show_lock(ralveto.ProjectReference projectReference, string lockHostId, Action<bool> answer)
        {
            // A new lock handler is created and attached on each call; the tab answers true only
            // from the lock event.
            lock_answer = answer;
            lock_folder = App.ShareGUI.projectFolder(projectReference);
            this.lockHostId = lockHostId;
            this.eventOnLockHost = new Action<string, string, int>(_eventOnLockHost);
            App.ShareGUI.appShare.eventOnLockHost += this.eventOnLockHost;
            showTab(tab_lock, lock_WindowClosed);
        }
        public struct ResultShowLock
        {
            public App.ResultExt resExt;
            public bool next;
        }
        public async Task<ResultShowLock> show_lockAsync(CancellationToken cancellationToken, ralveto.ProjectReference projectReference, string lockHostId)
        {
            var tcs = new TaskCompletionSource<ResultShowLock>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowLock()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_lock(projectReference, lockHostId, ans => tcs.TrySetResult(new ResultShowLock()
            {
                next = ans
            }));

            return await tcs.Task;
        }

        /// <summary>
        /// Cancel answers false.
        /// </summary>
        void lock_cancel_Click(object sender, EventArgs e)
        {
            if (lock_answer != null)
            {
                var _answer = lock_answer;
                lock_answer = null;
                _answer(false);
            }
        }
        /// <summary>
        /// Closing the window answers false, the same as Cancel.
        /// </summary>
        void lock_WindowClosed()
        {
            if (lock_answer != null)
            {
                var _answer = lock_answer;
                lock_answer = null;
                _answer(false);
            }
        }
        // ---
        Action<bool, bool> selection_answer = null;
        /// <summary>
        /// The callback gets a pair: Select gives (true, true), All gives (true, false), and
        /// closing the window gives (false, false).
        /// </summary>
        public void show_selection(Action<bool, bool> answer)
        {
            selection_answer = answer;
            showTab(tab_selection, selection_WindowClosed);
        }

        void selection_select_Click(object sender, EventArgs e)
        {
            if (selection_answer != null)
            {
                var _answer = selection_answer;
                selection_answer = null;
                _answer(true, true);
            }
        }
        void selection_all_Click(object sender, EventArgs e)
        {
            if (selection_answer != null)
            {
                var _answer = selection_answer;
                selection_answer = null;
                _answer(true, false);
            }
        }
        void selection_WindowClosed()
        {
            if (selection_answer != null)
            {
                var _answer = selection_answer;
                selection_answer = null;
                _answer(false, false);
            }
        }
        // ---
        Action<bool> renew_answer = null;
        /// <summary>
        /// OK answers true; Cancel and closing the window both answer false.
        /// </summary>
        public void show_renew(string message, Action<bool> answer)
        {
            renew_answer = answer;
            renew_info.Text = message;
            showTab(tab_renew, renew_WindowClosed);
        }

        public struct ResultShowRenew
        {
            public App.ResultExt resExt;
            public bool next;
        }
        /// <summary>
        /// next holds the choice; resExt is set only when the token fires.
        /// </summary>
        public async Task<ResultShowRenew> show_renewAsync(CancellationToken cancellationToken, string message)
        {
            var tcs = new TaskCompletionSource<ResultShowRenew>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowRenew()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_renew(message, ans => tcs.TrySetResult(new ResultShowRenew()
            {
                next = ans
            }));

            return await tcs.Task;
        }

        void renew_ok_Click(object sender, EventArgs e)
        {
            if (renew_answer != null)
            {
                var _answer = renew_answer;
                renew_answer = null;
                _answer(true);
            }
        }
        void renew_cancel_Click(object sender, EventArgs e)
        {
            if (renew_answer != null)
            {
                var _answer = renew_answer;
                renew_answer = null;
                _answer(false);
            }
        }
        void renew_WindowClosed()
        {
            if (renew_answer != null)
            {
                var _answer = renew_answer;
                renew_answer = null;
                _answer(false);
            }
        }

        // ---
        internal enum OutOfMemoryRes
        {
            /// <summary>
            /// Shared by the out-of-memory tab and the retry/cancel tab; closing the window maps to
            /// Cancel in both.
            /// </summary>
            Cancel,
            Retry,
            NoRenderAppearance,
            Back
        }

        /// <summary>
        /// Wraps a license so that controls showing items through ToString display its name.
        /// </summary>
        public class UILicense
        {
            public vim.UserInfo.License license;
            public override string ToString()
            {
                return license.name;
            }
        }

        /// <summary>
        /// Result of show_reauthAsync: next holds the button code, and resExt is set only when the
        /// token fires.
        /// </summary>
        public struct ResultShowReauth
        {
            public App.ResultExt resExt;
            public enum Code
            {
                Auth, ReNew, Cancel
            }
            public Code next;
        }
        Action<ResultShowReauth.Code> reauth_answer = null;
        public void show_reauth(Action<ResultShowReauth.Code> answer)
        {
            // Auth, ReNew and Cancel map to the three buttons; closing the window gives Cancel.
            reauth_answer = answer;
            showTab(tab_reauth, reauth_WindowClosed);
        }

        public async Task<ResultShowReauth> show_reauthAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultShowReauth>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowReauth()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_reauth(ans => tcs.TrySetResult(new ResultShowReauth()
            {
                next = ans
            }));

            return await tcs.Task;
        }


        void reauth_ok_Click(object sender, EventArgs e)
        {
            if (reauth_answer != null)
            {
                var _answer = reauth_answer;
                reauth_answer = null;
                _answer(ResultShowReauth.Code.Auth);
            }
        }
        void reauth_renew_Click(object sender, EventArgs e)
        {
            if (reauth_answer != null)
            {
                var _answer = reauth_answer;
                reauth_answer = null;
                _answer(ResultShowReauth.Code.ReNew);
            }
        }
        void reauth_cancel_Click(object sender, EventArgs e)
        {
            if (reauth_answer != null)
            {
                var _answer = reauth_answer;
                reauth_answer = null;
                _answer(ResultShowReauth.Code.Cancel);
            }
        }
        void reauth_WindowClosed()
        {
            if (reauth_answer != null)
            {
                var _answer = reauth_answer;
                reauth_answer = null;
                _answer(ResultShowReauth.Code.Cancel);
            }
        }

        public struct ResultShowAuth
        {
            public App.ResultExt resExt;
            public bool next;
        }
        Action<bool> auth_answer = null;
        void auth_return_topmost(bool res)
        {
            // Answers, then brings the window forward and reapplies Topmost, but only while an
            // answer is still pending; if another path has already answered, nothing happens.
            if (auth_answer != null)
            {
                var _answer = auth_answer;
                auth_answer = null;
                _answer(res);
            }
            else
            {
                return;
            }

            this.Activate();
            this.Topmost = Debug.Topmost;
            this.Focus();
        }
        public async void show_auth(Action<bool> answer)
        {
            // OK stays disabled until the license sign-in URL has been fetched and opened; a fetch
            // error answers false at once.
            auth_answer = answer;

            auth_error.Visibility = Visibility.Hidden;
            auth_ok.IsEnabled = false;
            // Topmost is cleared so other windows can come in front while the URL is open.
            this.Topmost = false;
            showTab(tab_auth, auth_WindowClosed);

            var (resInfo, redirectUrl) = await vim.AppOp.Exec.App("RequestSsoLicenseInit", ctx => amazon.lib.RevisionControl.RequestSsoLicenseInitAsync(ctx, null), ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), null));
            if (resInfo.IsUserCancel)
            {
                return;
            }

            // After the await the answer may already be gone, for example through Cancel or
            // closing the window; then the URL is not opened.
            if (auth_answer != null)
            {
                if (resInfo.IsOk)
                {
                    ralveto.Utils.ShellExecute(redirectUrl);
                    auth_ok.IsEnabled = true;
                }
                else
                {
                    auth_return_topmost(false);
                }
            }
        }

        public async Task<ResultShowAuth> show_authAsync(CancellationToken cancellationToken)
        {
            // next holds the result; resExt is set only when the token fires.
            var tcs = new TaskCompletionSource<ResultShowAuth>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowAuth()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_auth(ans => tcs.TrySetResult(new ResultShowAuth()
            {
                next = ans
            }));

            return await tcs.Task;
        }


        async void auth_ok_Click(object sender, EventArgs e)
        {
            // Asks the server whether the license sign-in has finished; success answers true,
            // otherwise the error text appears and the tab stays for another try.
            var resInfo = await vim.AppOp.Exec.App("RequestSsoLicenseCheck", ctx => amazon.lib.RevisionControl.RequestSsoLicenseCheckAsync(ctx), amazon.lib.RevisionControl.ProcessAsyncExceptionInfo);
            if (resInfo.IsUserCancel)
            {
                return;
            }

            if (resInfo.IsOk)
            {
                auth_return_topmost(true);
            }
            else
            {
                auth_error.Visibility = Visibility.Visible;
            }
        }

        void auth_cancel_Click(object sender, EventArgs e)
        {
            auth_return_topmost(false);
        }

        void auth_WindowClosed()
        {
            auth_return_topmost(false);
        }

        // --
        Action<bool> empty_scenes_answer = null;
        public void show_empty_scenes(bool enable_back, string message, Action<bool> answer)
        {
            // Back is shown only when enable_back is true; OK answers true, while Cancel and
            // closing the window answer false.
            empty_scenes_answer = answer;
            empty_scenes_back.Visibility = (enable_back) ? Visibility.Visible : Visibility.Collapsed;
            empty_scenes_info1.Text = message;
            showTab(tab_empty_scenes, empty_scenes_WindowClosed);
        }
        void empty_scenes_cancel_Click(object sender, EventArgs e)
        {
            if (empty_scenes_answer != null)
            {
                var _answer = empty_scenes_answer;
                empty_scenes_answer = null;
                _answer(false);
            }
        }
        void empty_scenes_ok_Click(object sender, EventArgs e)
        {
            if (empty_scenes_answer != null)
            {
                var _answer = empty_scenes_answer;
                empty_scenes_answer = null;
                _answer(true);
            }
        }
        void empty_scenes_WindowClosed()
        {
            if (empty_scenes_answer != null)
            {
                var _answer = empty_scenes_answer;
                empty_scenes_answer = null;
                _answer(false);
            }
        }
        // ---
        public void show_error(string message, bool forceMessage = false)
        {
            // Pending answers are dropped before the error tab replaces the current dialog.
            // error_show makes both closing the window and Cancel end the app with -1, and the
            // message text is visible only with forceMessage.
            clear();
            if (hwnd == (IntPtr)0)
            {
                using Process currentProcess = Process.GetCurrentProcess();
                hwnd = currentProcess.MainWindowHandle;
            }

            // The taskbar button switches to its error state, using the same cached handle as the
            // progress bar.
            Helpers.TaskbarProgress.SetState(hwnd, Helpers.TaskbarProgress.TaskbarStates.Error);

            error_show = true;
            error_info.Text = message;
            error_info.Visibility = forceMessage ? Visibility.Visible : Visibility.Collapsed;
            // Re-enabled in case a request left the window disabled when the error arrived.
            this.IsEnabled = true;
            showTab(tab_error, error_WindowClosed);
        }
        public void show_error_without_contact(string message)
        {
            // Hides the contact and "unexpected" texts, then shows the message itself.
            error_please_contact_service.Visibility = Visibility.Collapsed;
            error_unexpected.Visibility = Visibility.Collapsed;
            show_error(message, forceMessage: true);
            // Refreshes the first sign button so it matches the current sign-in state.
            sing0.updateProperties();
        }

        void error_WindowClosed()
        {
            // Exits the app only while error_show is true.
            if (error_show)
            {
                App.OpAppExit(-1);
            }
        }

        void warning_WindowClosed()
        {
            // Exits the app with -1 regardless of error_show.
            App.OpAppExit(-1);
        }

        void error_logs_Click(object sender, RoutedEventArgs e)
        {
            // Opens the folder with the log files.
            App.ShareGUI.ShowFolderLogFiles();
        }
        void error_cancel_Click(object sender, RoutedEventArgs e)
        {
            error_WindowClosed();
        }
        public void show_warning(string message1, string message2, bool temporaryDifficulties = false)
        {
            clear();
            // A normal warning behaves like an error: OK and closing the window both exit. With
            // temporaryDifficulties, error_show is false and OK is hidden, but closing still exits
            // through warning_WindowClosed.
            error_show = !temporaryDifficulties;
            warning_info1.Text = message1;
            warning_info2.Text = message2;
            warning_ok.Visibility = temporaryDifficulties ? Visibility.Hidden : Visibility.Visible;
            Action close_action = error_show ? error_WindowClosed : warning_WindowClosed;
            showTab(tab_warning, close_action);
        }
        void warning_ok_Click(object sender, EventArgs e)
        {
            error_WindowClosed();
        }

        internal void show_link(Tabs.LinkTab.ShowArgs args, Tabs.LinkTab.AnswerDelegate answer)
        {
            // Brings the window forward and reapplies Topmost before the link tab is filled and
            // shown.
            Activate();
            Topmost = Debug.Topmost;
            Focus();

            LinkTab.Show(args, answer);
            showTab(LinkTab, LinkTab.OnWindowClosed);
        }

        /// <summary>
        /// The public constructors fix resExt: the cancel form sets the given result and zeroes the
        /// rest, and the answer form uses Ok.
        /// </summary>
        public readonly struct ResultShowLink
        {
            public readonly App.ResultExt resExt;
            public readonly bool changeLink, changeScene;
            public readonly int selectedPositioningTypeIndex;
            public ResultShowLink(App.ResultExt resExt) : this(resExt, false, false, default)
            { }
            public ResultShowLink(bool changeLink, bool changeScene, int selectedPositioningTypeIndex) : this(new App.ResultExt(amazon.lib.ResultInfo.Ok), changeLink, changeScene, selectedPositioningTypeIndex)
            { }
            ResultShowLink(App.ResultExt resExt, bool changeLink, bool changeScene, int selectedPositioningTypeIndex)
            {
                this.resExt = resExt;
                this.changeLink = changeLink;
                this.changeScene = changeScene;
                this.selectedPositioningTypeIndex = selectedPositioningTypeIndex;
            }
        }
        public async Task<ResultShowLink> show_linkAsync(CancellationToken cancellationToken, Tabs.LinkTab.ShowArgs args)
        {
            var tcs = new TaskCompletionSource<ResultShowLink>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowLink(App.ResultExt.UserCancel)));
            // A cancel from the token gives UserCancel with both flags false and index 0.
            show_link(args, (changeLink, changeScene, selectedPositioningTypeIndex) => tcs.TrySetResult(new ResultShowLink(changeLink, changeScene, selectedPositioningTypeIndex)));
            return await tcs.Task;
        }

        internal void ShowExportPositioningTab(Tabs.ExportPositioningTab.ShowArgs args, Tabs.ExportPositioningTab.AnswerDelegate answer)
        {
            // Brings the window forward and reapplies Topmost before the positioning tab is filled
            // and shown.
            Activate();
            Topmost = Debug.Topmost;
            Focus();

            ExportPositioningTab.Show(args, answer);
            showTab(ExportPositioningTab, ExportPositioningTab.OnWindowClosed);
        }

        /// <summary>
        /// PositioningName is the enum's ToString; the cancel form uses the name of the default
        /// enum value.
        /// </summary>
        public readonly struct ResultShowExportPositioningTab
        {
            public App.ResultExt ResultExt { get; }
            public PositioningType PositioningType { get; }
            public string PositioningName { get; }
            public ResultShowExportPositioningTab(App.ResultExt resultExt) : this(resultExt, default, default(PositioningType).ToString())
            { }

            public ResultShowExportPositioningTab(PositioningType positioningType) : this(new App.ResultExt(amazon.lib.ResultInfo.Ok), positioningType, positioningType.ToString())
            { }

            private ResultShowExportPositioningTab(App.ResultExt resultExt, PositioningType positioningType, string positioningName)
            {
                ResultExt = resultExt;
                PositioningType = positioningType;
                PositioningName = positioningName;
            }
        }

        public async Task<ResultShowExportPositioningTab> ShowExportPositioningTabAsync(CancellationToken cancellationToken, Tabs.ExportPositioningTab.ShowArgs args)
        {
            var tcs = new TaskCompletionSource<ResultShowExportPositioningTab>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowExportPositioningTab(App.ResultExt.UserCancel)));
            // A null positioning from the tab is treated the same as token cancellation and yields
            // UserCancel.
            ShowExportPositioningTab(args, (PositioningType, name) => tcs.TrySetResult(
                PositioningType.HasValue
                ? new ResultShowExportPositioningTab(PositioningType.Value)
                : new ResultShowExportPositioningTab(App.ResultExt.UserCancel)));

            return await tcs.Task;
        }

        internal void ShowModelPositioningTab(Tabs.ModelPositioningTab.ShowArgs args, Tabs.ModelPositioningTab.AnswerDelegate answer)
        {
            // Brings the window forward and reapplies Topmost before the model positioning tab is
            // filled and shown.
            Activate();
            Topmost = Debug.Topmost;
            Focus();

            ModelPositioningTab.Show(args, answer);
            showTab(ModelPositioningTab, ModelPositioningTab.OnWindowClosed);
        }

        /// <summary>
        /// The cancel form sets Mode.None, the single-positioning form fixes
        /// UseThisModelsCoordinates, and the full form takes mode, positioning and liil from the
        /// tab.
        /// </summary>
        public readonly struct ResultShowModelPositioning
        {
            public readonly App.ResultExt resExt;
            public readonly Tabs.ModelPositioningTab.Mode selectedMode;
            public readonly PositioningType positioning;
            public readonly vim.SearchProto.SelectionStorageItemLIIL liil;
            public ResultShowModelPositioning(App.ResultExt resExt) : this(resExt, Tabs.ModelPositioningTab.Mode.None, default, default)
            { }
            public ResultShowModelPositioning(PositioningType positioning) : this(new App.ResultExt(amazon.lib.ResultInfo.Ok), Tabs.ModelPositioningTab.Mode.UseThisModelsCoordinates, positioning, default)
            { }
            public ResultShowModelPositioning(Tabs.ModelPositioningTab.Mode selectedMode, PositioningType positioning, vim.SearchProto.SelectionStorageItemLIIL liil) : this(new App.ResultExt(amazon.lib.ResultInfo.Ok), selectedMode, positioning, liil)
            { }
            ResultShowModelPositioning(App.ResultExt resExt, Tabs.ModelPositioningTab.Mode selectedMode, PositioningType positioning, vim.SearchProto.SelectionStorageItemLIIL liil)
            {
                this.resExt = resExt;
                this.selectedMode = selectedMode;
                this.positioning = positioning;
                this.liil = liil;
            }
        }

        public async Task<ResultShowModelPositioning> ShowModelPositioningTabAsync(CancellationToken cancellationToken, Tabs.ModelPositioningTab.ShowArgs args)
        {
            var tcs = new TaskCompletionSource<ResultShowModelPositioning>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultShowModelPositioning(App.ResultExt.UserCancel)));
            // The tab's answer always goes through the full constructor, so resExt is Ok unless
            // the token fired first.
            ShowModelPositioningTab(args, (selectedMode, positioning, liil) => tcs.TrySetResult(new ResultShowModelPositioning(selectedMode, positioning, liil)));
            return await tcs.Task;
        }

        // ---
        Action<bool> emptylink_answer = null;
        /// <summary>
        /// Result of show_emptylinkAsync: change holds the answer, and resExt is set only when the
        /// token fires.
        /// </summary>
        public struct ResultEmptyLink
        {
            public App.ResultExt resExt;
            public bool change;
        }
        /// <summary>
        /// OK answers true and closing the window answers false; there is no separate cancel
        /// handler.
        /// </summary>
        public void show_emptylink(Action<bool> answer)
        {
            emptylink_answer = answer;
            showTab(tab_emptylink, emptylink_WindowClosed);
        }

        public async Task<ResultEmptyLink> show_emptylinkAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultEmptyLink>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultEmptyLink()
            {
                resExt = App.ResultExt.UserCancel
            }));

            show_emptylink(change => tcs.TrySetResult(new ResultEmptyLink()
            {
                change = change
            }));

            return await tcs.Task;
        }

        void emptylink_button_ok_Click(object sender, EventArgs e)
        {
            if (emptylink_answer != null)
            {
                var _answer = emptylink_answer;
                emptylink_answer = null;
                _answer(true);
            }
        }
        void emptylink_WindowClosed()
        {
            if (emptylink_answer != null)
            {
                var _answer = emptylink_answer;
                emptylink_answer = null;
                _answer(false);
            }
        }
        // ---
        Action<bool> changes_answer = null;
        /// <summary>
        /// Set before answering: true for save, false for without saving; Cancel and closing the
        /// window leave it unchanged.
        /// </summary>
        public bool isSaveChanges = false;
        /// <summary>
        /// Both save and without-saving answer true; isSaveChanges tells them apart.
        /// </summary>
        public void show_changes(string message, Action<bool> answer)
        {
            changes_answer = answer;
            changes_info.Text = message;
            showTab(tab_changes, changes_WindowClosed);
        }
        void without_saving_Click(object sender, EventArgs e)
        {
            // The flag is written before the callback runs, so the callback can already read it.
            isSaveChanges = false;
            if (changes_answer != null)
            {
                var _answer = changes_answer;
                changes_answer = null;
                _answer(true);
            }
        }

        void changes_ok_Click(object sender, EventArgs e)
        {
            isSaveChanges = true;
            if (changes_answer != null)
            {
                var _answer = changes_answer;
                changes_answer = null;
                _answer(true);
            }
        }
        void changes_cancel_Click(object sender, EventArgs e)
        {
            if (changes_answer != null)
            {
                var _answer = changes_answer;
                changes_answer = null;
                _answer(false);
            }
        }
        void changes_WindowClosed()
        {
            if (changes_answer != null)
            {
                var _answer = changes_answer;
                changes_answer = null;
                _answer(false);
            }
        }

        // ---
        public void show_merge(Tabs.MergeTab.ShowArgs args, Tabs.MergeTab.AnswerDelegate answer)
        {
            // The merge tab is shown without Activate or a Topmost change, unlike most other tabs.
            MergeTab.Show(args, answer);
            showTab(MergeTab, MergeTab.OnWindowClosed);
        }

        public void show_disk_space(string message, Action<bool> answer)
        {
            // Uses changes_answer and changes_WindowClosed, so the disk-space tab and the changes
            // tab share one pending answer slot; opening one replaces the other's pending answer
            // without calling it.
            changes_answer = answer;
            disk_space.Text = message;
            // Justified alignment is set on each call.
            disk_space.TextAlignment = TextAlignment.Justify;
            showTab(tab_disk_space, changes_WindowClosed);
        }

        void disk_space_WindowClosed()
        {
            if (changes_answer != null)
            {
                var _answer = changes_answer;
                changes_answer = null;
                _answer(false);
            }
        }

        Action<OutOfMemoryRes> out_of_memory_answer = null;
        internal void show_out_of_memory(Action<OutOfMemoryRes> answer)
        {
            // Retry, no-render-appearance and Cancel map to the buttons; closing the window gives
            // Cancel.
            out_of_memory_answer = answer;
            showTab(tab_out_of_memory, out_of_memory_WindowClosed);
        }

        void out_of_memory_WindowClosed()
        {
            if (out_of_memory_answer != null)
            {
                var _answer = out_of_memory_answer;
                out_of_memory_answer = null;
                _answer(OutOfMemoryRes.Cancel);
            }
        }

        void out_of_memory_retry_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                var _answer = out_of_memory_answer;
                out_of_memory_answer = null;
                _answer(OutOfMemoryRes.Retry);
            }
        }
        void out_of_memory_norenderapp_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                var _answer = out_of_memory_answer;
                out_of_memory_answer = null;
                _answer(OutOfMemoryRes.NoRenderAppearance);
            }
        }

        void out_of_memory_cancel_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                var _answer = out_of_memory_answer;
                out_of_memory_answer = null;
                _answer(OutOfMemoryRes.Cancel);
            }
        }

        Action<OutOfMemoryRes> retrycancel_answer = null;
        /// <summary>
        /// btnRetryText replaces the retry caption only when it is non-empty; otherwise the button
        /// keeps its current content. Back is shown only when showBack is true.
        /// </summary>
        internal void show_retrycancel(string text, Action<OutOfMemoryRes> answer, string btnRetryText = null, bool showBack = false)
        {
            retrycancel_answer = answer;
            retrycancelLabel.Text = text;
            if (!string.IsNullOrEmpty(btnRetryText))
            {
                retrycancelBtnRetry.Content = btnRetryText;
            }
            retrycancelBtnBack.Visibility = showBack ? Visibility.Visible : Visibility.Collapsed;
            showTab(tab_retrycancel, retrycancel_WindowClosed);
        }

        void retrycancel_WindowClosed()
        {
            if (retrycancel_answer != null)
            {
                var _answer = retrycancel_answer;
                retrycancel_answer = null;
                // Closing the window answers Cancel, the same as the Cancel button.
                _answer(OutOfMemoryRes.Cancel);
            }
        }

        void retrycancel_retry_Click(object sender, EventArgs e)
        {
            if (retrycancel_answer != null)
            {
                var _answer = retrycancel_answer;
                retrycancel_answer = null;
                _answer(OutOfMemoryRes.Retry);
            }
        }

        void retrycancel_cancel_Click(object sender, EventArgs e)
        {
            if (retrycancel_answer != null)
            {
                var _answer = retrycancel_answer;
                retrycancel_answer = null;
                _answer(OutOfMemoryRes.Cancel);
            }
        }

        void retrycancel_back_Click(object sender, EventArgs e)
        {
            if (retrycancel_answer != null)
            {
                var _answer = retrycancel_answer;
                retrycancel_answer = null;
                _answer(OutOfMemoryRes.Back);
            }
        }

        private void MarkersWindow_OnStateChanged(object sender, EventArgs e)
        {
            // Maximizing is undone at once, so the window stays in its normal state.
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
        }
    }
}
