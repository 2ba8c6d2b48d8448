/*
 * Master-side app that tracks the connected share mirror and routes online sign-in traffic through
 * it. OnConnected and OnDisconnected keep appShare set only while an AppShareMirrorClient is
 * connected, and they pass every app on to the optional callbacks. webShareFullOnlineOnConnected
 * does nothing until appShare is set. After that it installs delegates on Web and RevisionControl
 * that turn proxy, login, two-factor, SSO, logout and login-finish calls into RPC requests to the
 * share app, then subscribes to its online events. Each reply is handled through
 * MainThreadActions, and a failed RPC becomes Result.RpcFailed.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using amazon.lib;
using static DorviLin.RPC;
using ralveto;
using vim;
using vim.AppOp;
using Web = amazon.lib.Web;

namespace DorviLin
{
    // Represents app on master side
    public class AppMasterClient : AppClient
    {
        /// <summary>
        /// Set by OnConnected and cleared by OnDisconnected. The installed delegates read it with
        /// ?. only when they run, so each call goes to whichever share app is connected at that
        /// moment.
        /// </summary>
        public AppShareMirrorClient appShare;

        /// <summary>
        /// Connection state comes from the shared router of the service singleton, not from this
        /// client.
        /// </summary>
        public override bool IsConnected => ServiceClient.Singleton.router.IsConnected;

        public Action<AppClient> ActionOnConnected;
        public Action<AppClient> ActionOnDisconnected;

        /// <summary>
        /// Any connected app reaches ActionOnConnected, but only an AppShareMirrorClient replaces
        /// appShare.
        /// </summary>
        public virtual void OnConnected(AppClient app)
        {
            if (app is AppShareMirrorClient) appShare = app as AppShareMirrorClient;
            if (ActionOnConnected != null) ActionOnConnected(app);
        }

        public override void OnDisconnected(AppClient app)
        {
            // Base handling runs first, so appShare is still set while the base class processes
            // the disconnect.
            base.OnDisconnected(app);
            if (app is AppShareMirrorClient) appShare = null;
            if (ActionOnDisconnected != null) ActionOnDisconnected(app);
        }

        /// <summary>
        /// Passes -1 where mirror clients pass their peer id. The app type's name is then given to
        /// ExceptionSubmit.InitSentry.
        /// </summary>
        public AppMasterClient(AppConfig config) : base(-1, config)
        {
            string appType = config.type.ToString();
            ExceptionSubmit.InitSentry(appType);
        }

        public override void RequestLogFiles(Action<List<string>> answer)
        {
            ralveto.Utils.LogHelper.RequestLogFiles(answer);
        }

        #region WebShare

        /// <summary>
        /// Polls the share app until Web.IsConnected becomes non-null, waiting one second between
        /// rounds. Returns true once the state is known, or false as soon as any request fails.
        /// </summary>
        public async Task<bool> webShareOnlineRequestStateAsync()
        {
            while (true)
            {
                RpcResponse res = await appShare.rpc.requestAsync("rpcRequestOnlineState", null);
                if (res.status == RPC.Result.Ok)
                {
                    MsgOnline msgOnline = MsgOnline.Deserialize(res.data);
                    // Awaits the UI context before calling Web. The callback version gets the same
                    // effect through MainThreadActions.
                    await AsyncUtil.SynchronizationContextUI;
                    amazon.lib.Web.OnSharedOnlineState(msgOnline);

                    if (amazon.lib.Web.IsConnected != null) return true;

                    await Task.Delay(new TimeSpan(0, 0, 1));
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Callback version of the same poll. The answer runs on the main thread once the state is
        /// known or after a failed request. When the state is still unknown, the whole request is
        /// queued again through MainThreadActions.Add with a first argument of 1.
        /// </summary>
        public void webShareOnlineRequestState(Action answer)
        {
            appShare.rpc.request("rpcRequestOnlineState", null, (res, data) =>
            {
                MainThreadActions.Add(() =>
                {
                    if (res == RPC.Result.Ok)
                    {
                        MsgOnline msgOnline = MsgOnline.Deserialize(data);
                        Web.OnSharedOnlineState(msgOnline);

                        if (Web.IsConnected != null) answer();
                        else MainThreadActions.Add(1, () => webShareOnlineRequestState(answer));
                    }
                    else answer();
                });
            });
        }

        protected void webShareFullOnlineOnConnected()
        {
            if (appShare == null) return;

            // The proxy request sends the current online message from Web and maps the reply's res
            // code straight onto amazon.lib.Result.
            Web.sharedOnlineProxyDelegate = (answer) =>
            {
                var msg = Web.ShareOnlineGetMsg(false);
                appShare?.rpc.request("rpcRequestOnlineProxy", MsgOnline.SerializeToBytes(msg), (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (rpcRes != RPC.Result.Ok) answer(amazon.lib.Result.RpcFailed);
                        else
                        {
                            var msgResp = MsgOnline.Deserialize(data);
                            answer((amazon.lib.Result)msgResp.res);
                        }
                    });
                });
            };

            RevisionControl.sharedOnlineLogin2faDelegate = (userName, password, region, rememberMy, answer) =>
            {
                var msg = new MsgOnline();
                msg.email = userName;
                // Builds a string from the password characters so it can be carried in the
                // message.
                msg.pwd = new string(password);
                msg.remember_me = rememberMy;
                // The region travels as JSON text and is left unset when null. The reply's region
                // is parsed back into a ServerNode below.
                if (region != null) msg.region = LitJson.JsonMapper.ToJson(region);

                appShare?.rpc.request("rpcRequestOnlineLogin2fa", MsgOnline.SerializeToBytes(msg), (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        // On RPC failure the caller gets back the region it sent, a null key and
                        // method, and the RPC result's name as the detail.
                        if (rpcRes != RPC.Result.Ok) answer(region, null, null, new ResultInfo(amazon.lib.Result.RpcFailed, rpcRes.ToString(), null));
                        else
                        {
                            var msgResp = MsgOnline.Deserialize(data);
                            ServerNode regionResp = msgResp.region != null ? LitJson.JsonMapper.ToObject<ServerNode>(msgResp.region) : null;
                            var res = new ResultInfo((amazon.lib.Result)msgResp.res, msgResp.res_info, null);
                            answer(regionResp, msgResp.key, msgResp.method, res);
                        }
                    });
                });
            };

            // Second step of two-factor sign-in: sends the key and method returned by the login
            // step together with the user's code.
            RevisionControl.sharedOnline2faDelegate = (userName, region, rememberMy, key, code, method, answer) =>
            {
                var msg = new MsgOnline();
                msg.email = userName;
                msg.remember_me = rememberMy;
                if (region != null) msg.region = LitJson.JsonMapper.ToJson(region);
                msg.key = key;
                msg.code = code;
                msg.method = method;
                appShare?.rpc.request("rpcRequestOnline2fa", MsgOnline.SerializeToBytes(msg), (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (rpcRes != RPC.Result.Ok) answer(new ResultInfo(amazon.lib.Result.RpcFailed, rpcRes.ToString(), null));
                        else
                        {
                            var msgResp = MsgOnline.Deserialize(data);
                            var res = new ResultInfo((amazon.lib.Result)msgResp.res, msgResp.res_info, null);
                            answer(res);
                        }
                    });
                });
            };

            // Logout and login-finish both send the current online message from Web and return
            // only the result and its info text.
            RevisionControl.sharedOnlineLogoutDelegate = (answer) =>
            {
                var msg = Web.ShareOnlineGetMsg(false);
                appShare?.rpc.request("rpcRequestOnlineLogout", MsgOnline.SerializeToBytes(msg), (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (rpcRes != RPC.Result.Ok) answer(new ResultInfo(amazon.lib.Result.RpcFailed, rpcRes.ToString(), null));
                        else
                        {
                            var msgResp = MsgOnline.Deserialize(data);
                            answer(new ResultInfo((amazon.lib.Result)msgResp.res, msgResp.res_info, null));
                        }
                    });
                });
            };

            RevisionControl.sharedOnlineSSODelegate = (region, email, ticket, answer) =>
            {
                var msg = new MsgOnline();
                msg.email = email;
                if (region != null) msg.region = LitJson.JsonMapper.ToJson(region);
                // The ticket's value and temporary flag are copied into separate message fields.
                msg.ticket = ticket.Value;
                msg.ticket_temporary = ticket.Temporary;
                appShare?.rpc.request("rpcRequestOnlineSSO", MsgOnline.SerializeToBytes(msg), (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (rpcRes != RPC.Result.Ok) answer(new ResultInfo(amazon.lib.Result.RpcFailed, rpcRes.ToString(), null));
                        else
                        {
                            var msgResp = MsgOnline.Deserialize(data);
                            var res = new ResultInfo((amazon.lib.Result)msgResp.res, msgResp.res_info, null);
                            answer(res);
                        }
                    });
                });
            };

            RevisionControl.sharedOnlineLoginFinishDelegate = (answer) =>
            {
                var msg = Web.ShareOnlineGetMsg(false);
                appShare?.rpc.request("rpcRequestOnlineLoginFinish", MsgOnline.SerializeToBytes(msg), (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (rpcRes != RPC.Result.Ok) answer(new ResultInfo(amazon.lib.Result.RpcFailed, rpcRes.ToString(), null));
                        else
                        {
                            var msgResp = MsgOnline.Deserialize(data);
                            answer(new ResultInfo((amazon.lib.Result)msgResp.res, msgResp.res_info, null));
                        }
                    });
                });
            };

            // Also hooks the online event and the force-check and force-update actions, which have
            // their own guard for a missing share app.
            webShareOnlineOnConnected();
        }

        /// <summary>
        /// Has the hub check the connection again: the online state it then sends every app (the
        /// viewers show it in their status bar) carries the user signed in meanwhile.
        /// </summary>
        public static Task doViewerUpdateStatusBarInfo()
        {
            Web.sharedOnlineForceUpdateDelegate?.Invoke();
            // Only triggers the action; the returned task is already complete and does not wait
            // for the new state to arrive.
            return Task.CompletedTask;
        }

        protected void webShareOnlineOnConnected()
        {
            if (appShare == null) return;

            // Online messages from the share app arrive through its rpcActionOnline. Each one is
            // applied to Web on the main thread.
            appShare.eventOnOnline += (msgOnline) =>
            {
                MainThreadActions.Add(() =>
                {
                    Web.OnSharedOnlineState(msgOnline);
                });
            };

            Web.sharedOnlineForceCheckTicketDelegate = () =>
            {
                // Both force delegates send fire-and-forget actions with no payload, so nothing
                // reports back.
                appShare?.rpc.action("rpcActionOnlineForceCheckTicket", null, appShare, false);
            };

            Web.sharedOnlineForceUpdateDelegate = () =>
            {
                appShare?.rpc.action("rpcActionOnlineForceUpdate", null, appShare, false);
            };
        }

        #endregion
    }
}
