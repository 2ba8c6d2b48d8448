/*
 * Mirror-side share app that turns incoming RPC actions into state on the master. Online messages
 * are raised through eventOnOnline, a clock offset sets ralveto.Utils.LocalClockOffset, and
 * lock-host messages keep a per-host map from lower-cased project folder to process id that can be
 * queried and that raises eventOnLockHost. The map is accessed only under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using vim.AppOp;

namespace DorviLin
{
    // Represents app on mirror side
    public class AppShareMirrorClient : AppMirrorClient
    {
        public Action<MsgOnline> eventOnOnline;
        /// <summary>
        /// Keys are held by lock host id and then by lower-cased folder. Values are never negative,
        /// because a negative pid removes the entry.
        /// </summary>
        private Dictionary<string/*lockHostId*/, Dictionary<string /*project*/, Int32 /*pid*/>> mapLockHost = new Dictionary<string, Dictionary<string, int>>();
        public Action<string, string, Int32> eventOnLockHost;

        /// <summary>
        /// RPC method names used on this channel. Some constant names differ from the method string
        /// they hold, for example OpenViewerAndConnectToIt.
        /// </summary>
        public static class RpcMethods
        {
            public const string rpcRequestLaunchCad = "rpcRequestLaunchCad";
            public const string rpcRequestLaunchCadNew = "rpcRequestLaunchCadNew";
            public const string OpenViewerAndConnectToIt = "rpcRequestLinkViewer";
            public const string OpenLinkSettingsRequest = "rpcRequestProjectLink";
            public const string LockProject = "rpcLockHostProject";
            public const string LaunchViewer = "rpcRequestLaunchViewer";
        }

        public AppShareMirrorClient(Int32 peer_id, AppConfig config) : base(peer_id, config)
        {
        }

        /// <summary>
        /// Raised synchronously on the calling thread. AppMasterClient's handler moves the work
        /// onto the main thread.
        /// </summary>
        public void rpcActionOnline(AppCommon from, byte[] data)
        {
            MsgOnline msg = MsgOnline.Deserialize(data);
            if (eventOnOnline != null) eventOnOnline(msg);
        }

        public void rpcActionClockOffset(AppCommon from, byte[] data)
        {
            MsgClockOffset msg = MsgClockOffset.Deserialize(data);
            ralveto.Utils.LocalClockOffset = msg.offset;
        }

        /// <summary>
        /// Returns -1 when either the host or the folder is unknown. For example, after pid 1234 is
        /// stored for "Projects/A", a lookup of "PROJECTS/A" returns 1234.
        /// </summary>
        public Int32 GetLockHost(string lockHostId, string folder)
        {
            lock (mapLockHost)
            {
                Dictionary<string/*project*/, Int32/*pid*/> map;
                if (!mapLockHost.TryGetValue(lockHostId, out map)) return -1;
                // Lookups lower-case the folder, matching the lower-case keys stored by
                // rpcActionLockHost.
                folder = folder.ToLowerInvariant();
                Int32 pid;
                if (!map.TryGetValue(folder, out pid)) return -1;
                return pid;
            }
        }

        public bool IsLockHost(string lockHostId, string folder)
        {
            // Because stored pids are never negative, this is true exactly when an entry exists.
            return GetLockHost(lockHostId, folder) >= 0;
        }

        public void rpcActionLockHost(AppCommon from, byte[] data)
        {
            MsgArg msg = MsgArg.Deserialize(data);
            // The payload carries the pid as an int and the host id and folder as the first two
            // strings.
            Int32 pid = msg.asInt.val;
            string lockHostId = msg.asStrings.list[0];
            string folder = msg.asStrings.list[1];
            lock (mapLockHost)
            {
                Dictionary<string/*project*/, Int32/*pid*/> map;
                // The inner map for a host is created even when the message only removes an entry.
                if (!mapLockHost.TryGetValue(lockHostId, out map))
                {
                    map = new Dictionary<string, Int32>();
                    mapLockHost.Add(lockHostId, map);
                }
                string key = folder.ToLowerInvariant();
                if (pid >= 0)
                {
                    if (map.ContainsKey(key)) map[key] = pid;
                    else map.Add(key, pid);
                }
                else
                {
                    if (map.ContainsKey(key)) map.Remove(key);
                }
            }
            // Raised outside the lock, with the folder in its original case and the pid as
            // received, including a negative pid for a removal.
            if (eventOnLockHost != null) eventOnLockHost(lockHostId, folder, pid);
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
        }
    }
}
