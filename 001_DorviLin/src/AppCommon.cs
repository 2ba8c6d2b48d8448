// Written from its callers: no file of the tree holds DorviLin.AppCommon. RPC.cs, the app clients
// (015_amazon/src/DorviLin, the per-app copies) and 029's AppServer derive from it.
using System;
using System.Collections.Generic;

namespace DorviLin
{
    /// <summary>
    /// Base of every app connected to the router: the master (this process), the mirrors of the
    /// other apps, and on the hub the server-side peers. It owns the app's RPC endpoint and hands
    /// incoming router messages to it.
    /// </summary>
    public abstract class AppCommon
    {
        public AppConfig config;
        public readonly RPC rpc;

        protected AppCommon(AppConfig config)
        {
            this.config = config;
            rpc = new RPC(this);
        }

        public abstract int PeerID { get; }
        public abstract bool IsConnected { get; }

        /// <summary>
        /// The app of this process that talks to the router on behalf of this one.
        /// </summary>
        public abstract AppCommon AppMaster { get; }

        /// <summary>
        /// Sends a message to the router as this app.
        /// </summary>
        public abstract void Post(Router.Msg msg);

        /// <summary>
        /// Sends a payload to one app (to, or this app when null). Without
        /// include_server_mirror the message is routed to that app alone; with it the router's own
        /// handlers see it too.
        /// </summary>
        public void Post(byte[] buf, byte type = Router.Msg.TYPE_DEFAULT, AppCommon to = null, bool include_server_mirror = false)
        {
            var target = to ?? this;
            byte t = (byte)(type & Router.Msg.TYPE_MASK);
            if (!include_server_mirror)
                t |= Router.Msg.TYPE_ROUTE_BIT;
            Post(new Router.Msg { type = t, buf = buf, dest_peer_id = (byte)target.PeerID });
        }

        /// <summary>
        /// Sends a default-type payload to one app.
        /// </summary>
        public void Post(byte[] buf, AppCommon to) => Post(buf, Router.Msg.TYPE_DEFAULT, to);

        /// <summary>
        /// Sends a payload to every app connected to the router.
        /// </summary>
        public void PostBroadcast(byte[] buf, byte type = Router.Msg.TYPE_DEFAULT)
        {
            Post(new Router.Msg { type = (byte)((type & Router.Msg.TYPE_MASK) | Router.Msg.TYPE_BROADCAST_BIT), buf = buf });
        }

        /// <summary>
        /// A message from the app `from` arrived for this app: RPC messages go to the RPC endpoint;
        /// subclasses handle their own message types.
        /// </summary>
        public virtual void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            switch (msg.type & Router.Msg.TYPE_MASK)
            {
                case Router.Msg.TYPE_RPC:
                    rpc.OnInputMsgRPC(from, msg, MsgRPC.Deserialize(msg.buf));
                    break;
                case Router.Msg.TYPE_RPCT:
                    rpc.OnInputMsgRPCT(from, msg, MsgRPCT.Deserialize(msg.buf));
                    break;
            }
        }

        /// <summary>
        /// Gives the log files of this app; an app without log files gives an empty list.
        /// </summary>
        public virtual void RequestLogFiles(Action<List<string>> answer)
        {
            answer(new List<string>());
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Brings the window of another app (its hwnd as the apps send it) to the front; where there
        /// is no window system it does nothing.
        /// </summary>
        public static bool Windows_SetForegroundWindow(ulong hwnd)
        {
            if (hwnd == 0 || Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            return SetForegroundWindow(new IntPtr((long)hwnd));
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// As Windows_SetForegroundWindow, but a minimised window is restored first (the CAD master
        /// brings its own host window up for a switchback).
        /// </summary>
        public static bool Windows_ForceSetForegroundWindow(ulong hwnd)
        {
            if (hwnd == 0 || Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            var h = new IntPtr((long)hwnd);
            if (IsIconic(h))
                ShowWindow(h, 9); // SW_RESTORE
            return SetForegroundWindow(h);
        }

        public override string ToString() => $"{config?.type} {config?.custom_id} #{PeerID}";
    }
}
